/*
 * Runs the service as a console process: log4net gets its basic console setup, the manager starts,
 * the main thread blocks until Ctrl+C, and then the manager is stopped.
 */
using System;
using System.Threading;
using log4net.Config;

namespace EVVETIA.UsbEncoderBridge.Service
{
    public static class Program
    {
        /// <summary>
        /// Runs the service in the console until Ctrl+C.
        /// </summary>
        public static void Main()
        {
            BasicConfigurator.Configure();
            ServiceManager.Instance.Start();

            var stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            stopRequested.WaitOne();

            ServiceManager.Instance.Stop();
        }
    }
}
