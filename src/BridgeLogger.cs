/*
 * Builds log4net loggers in code rather than from a configuration file. The static constructor
 * marks the default repository as configured and prepares a shared layout. Each AddNamedLogger
 * call then attaches a size-rolling file appender to the named logger, writing to
 * "<LogFolder>\<name>.log", where LogFolder comes from appSettings.
 */
using log4net;
using log4net.Layout;
using System;
using System.Configuration;

namespace EVVETIA.UsbEncoderBridge.Service
{
    public static class BridgeLogger
    {
        /// <summary>
        /// Timestamp, thread in brackets, level padded to five characters, message, then a newline.
        /// </summary>
        private const string LOG_PATTERN = "%d [%t] %-5p %m%n";
        private static PatternLayout _layout;

        public static string DefaultPattern
        {
            get
            {
                return LOG_PATTERN;
            }
        }

        static BridgeLogger()
        {
            _layout = new PatternLayout();
            _layout.ConversionPattern = DefaultPattern;
            _layout.ActivateOptions();

            // No XML configuration is applied, so the hierarchy is flagged as configured by hand
            // before loggers get appenders.
            var currentHierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
            currentHierarchy.Configured = true;         
        }

        public static PatternLayout DefaultLayout
        {
            get
            {
                return _layout;
            }
        }

        public static ILog AddNamedLogger(string name)
        {
            var currentHierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
            var logger = currentHierarchy.GetLogger(name) as log4net.Repository.Hierarchy.Logger;
            // Each named logger gets its own layout instance with the same pattern, not the shared
            // DefaultLayout.
            var layout = new PatternLayout();
            layout.ConversionPattern = LOG_PATTERN;
            layout.ActivateOptions();
            var rollingFileAppender = new log4net.Appender.RollingFileAppender();
            rollingFileAppender.Layout = layout;
            rollingFileAppender.AppendToFile = true;
            // At 25MB the file rolls over and at most five backups are kept, so one name uses at
            // most six files of about 25MB each.
            rollingFileAppender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
            rollingFileAppender.MaxSizeRollBackups = 5;
            rollingFileAppender.MaximumFileSize = "25MB";
            rollingFileAppender.StaticLogFileName = true;
            // If LogFolder is missing, the null formats as empty and the path becomes
            // "\<name>.log".
            rollingFileAppender.File = String.Format("{0}\\{1}.log", ConfigurationManager.AppSettings["LogFolder"], name);
            rollingFileAppender.ActivateOptions();
            rollingFileAppender.ClearFilters();
            // If the repository returns anything other than a hierarchy Logger, no appender is
            // attached, but an ILog is still returned.
            if (logger != null)
            {
                logger.AddAppender(rollingFileAppender);
            }
            return LogManager.GetLogger(name);
        }
    }
}
