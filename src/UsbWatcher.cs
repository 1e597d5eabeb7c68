/*
 * Runs two WMI event watchers on the worker's thread, one for USB hubs appearing and one for hubs
 * going away, and forwards each arrival to the matching event. RunWorkerAsync starts it and
 * CancelAsync stops both watchers.
 */
using System.ComponentModel;
using System.Management;
using System.Threading;

namespace EVVETIA.UsbEncoderBridge.Service
{
    /// <summary>
    /// Raises OnUsbPluggedIn and OnUsbPluggedOut from WMI's USB hub events until it is cancelled.
    /// </summary>
    public class UsbWatcher : BackgroundWorker
    {
        /// <summary>
        /// {0} takes the event class; WITHIN 2 lets WMI poll every 2 seconds, so an event can
        /// arrive up to that late.
        /// </summary>
        private const string UsbHubQuery = "SELECT * FROM {0} WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'";

        public event EventArrivedEventHandler OnUsbPluggedIn;

        public event EventArrivedEventHandler OnUsbPluggedOut;

        public UsbWatcher()
        {
            this.WorkerSupportsCancellation = true;
            this.DoWork += WorkerOnDoWork;
        }

        private void WorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            var pluggedIn = new ManagementEventWatcher(new WqlEventQuery(string.Format(UsbHubQuery, "__InstanceCreationEvent")));
            var pluggedOut = new ManagementEventWatcher(new WqlEventQuery(string.Format(UsbHubQuery, "__InstanceDeletionEvent")));
            pluggedIn.EventArrived += (s, e) => OnUsbPluggedIn?.Invoke(s, e);
            pluggedOut.EventArrived += (s, e) => OnUsbPluggedOut?.Invoke(s, e);
            pluggedIn.Start();
            pluggedOut.Start();

            while (!this.CancellationPending)
            {
                Thread.Sleep(100);
            }

            pluggedIn.Stop();
            pluggedOut.Stop();
        }
    }
}
