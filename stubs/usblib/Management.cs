// Stand-in for WMI's device events (System.Management), which reach WMI only on Windows. While
// started, a watcher looks at the HID devices of usblib.HID every WITHIN seconds of its query and
// raises EventArrived when a look finds a device added (__InstanceCreationEvent) or gone
// (__InstanceDeletionEvent).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using usblib.HID;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// These arguments are empty in this stub, unlike System.Management, whose
    /// EventArrivedEventArgs carries the event object in NewEvent.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string query)
        {
            this.QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;

        private CancellationTokenSource running;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.query = query;
        }

        public void Start()
        {
            var within = Regex.Match(this.query.QueryString, @"WITHIN\s+(\d+)", RegexOptions.IgnoreCase);
            var interval = TimeSpan.FromSeconds(within.Success ? int.Parse(within.Groups[1].Value) : 1);
            var creation = this.query.QueryString.Contains("__InstanceCreationEvent");
            var token = (this.running = new CancellationTokenSource()).Token;
            var last = DevicePaths();
            new Thread(() => Watch(interval, creation, last, token)) { IsBackground = true }.Start();
        }

        private void Watch(TimeSpan interval, bool creation, List<string> last, CancellationToken token)
        {
            while (!token.WaitHandle.WaitOne(interval))
            {
                var now = DevicePaths();
                var changed = creation ? now.Except(last).Any() : last.Except(now).Any();
                last = now;
                // One event is raised per look however many devices changed, where WMI raises one
                // per created or deleted instance.
                if (changed && EventArrived != null)
                    EventArrived(this, new EventArrivedEventArgs());
            }
        }

        private static List<string> DevicePaths()
        {
            return HIDManager.GetInfoSets(0, 0).Select(i => i.DevicePath).ToList();
        }

        public void Stop()
        {
            if (this.running != null)
                this.running.Cancel();
        }
    }
}
