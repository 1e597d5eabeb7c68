using System;
using System.Threading;
using usblib.HID;

namespace EVVETIA.UsbEncoderBridge.Service
{
    /// <summary>
    /// One bridge's link to its encoder, a HID device. Nothing is opened until Open is called.
    /// </summary>
    public class SymelorUsbEncoderProxy : IDisposable
    {
        private readonly object sync = new object();

        private readonly HIDInfoSet infoSet;

        private HIDDevice device;

        private HIDDevice listening;

        public event EventHandler<byte[]> OnDataReceived;

        public event EventHandler<byte[]> OnEncoderIdentified;

        public event EventHandler<string> OnError;

        public SymelorUsbEncoderProxy(HIDInfoSet infoSet)
        {
            this.infoSet = infoSet;
        }

        public string SerialNumber
        {
            get
            {
                return this.infoSet.SerialNumber;
            }
        }

        public bool IsOpen
        {
            get
            {
                return this.device != null;
            }
        }

        /// <summary>
        /// Opens the device; with identify, then waits for the encoder's first report, its identify
        /// request, and raises OnEncoderIdentified with it.
        /// </summary>
        public void Open(bool identify)
        {
            var hid = new HIDDevice(this.infoSet.DevicePath);
            byte[] requestIdentify = null;
            try
            {
                hid.Open();
                this.device = hid;
                if (identify)
                    requestIdentify = hid.Read();
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, ex.Message);
                Close();
                return;
            }
            if (identify)
                OnEncoderIdentified?.Invoke(this, requestIdentify);
        }

        /// <summary>
        /// Reads the device on a background thread; a read that fails while the device is still
        /// open means the encoder is gone, so it is reported and the device closed.
        /// </summary>
        public void StartListenToEncoder()
        {
            HIDDevice hid;
            lock (this.sync)
            {
                if (this.device == null || this.listening == this.device)
                    return;
                hid = this.listening = this.device;
            }
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var report = hid.Read();
                        OnDataReceived?.Invoke(this, report);
                    }
                }
                catch (Exception ex)
                {
                    if (this.device == hid)
                    {
                        OnError?.Invoke(this, ex.Message);
                        Close();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void SendData(byte[] message)
        {
            var hid = this.device;
            if (hid == null)
            {
                OnError?.Invoke(this, "Encoder is not open");
                return;
            }
            try
            {
                hid.Write(message);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, ex.Message);
            }
        }

        public void Close()
        {
            HIDDevice hid;
            lock (this.sync)
            {
                hid = this.device;
                this.device = null;
            }
            if (hid != null)
                hid.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
