/*
 * Relays data both ways between one HID encoder and one TCP server. Start runs a background worker
 * that creates a log named after the device serial, subscribes to both proxies' events and opens
 * the device. When the device reports its identification, the bridge starts the server check and
 * connects. On connection it listens on both sides and sends the stored identification bytes to
 * the server. From then on, device data goes to the server, non-empty server data goes to the
 * device, and server status values 1 and 0 trigger connect and disconnect.
 */
using System;
using System.ComponentModel;
using log4net;
using EVVETIA.UsbEncoderBridge.Contracts;
using usblib.HID;

namespace EVVETIA.UsbEncoderBridge.Service
{
    public class SymelorUsbEncoderBridge : IUsbEncoderBridge<TcpServerProxy, SymelorUsbEncoderProxy>, IDisposable
    {
        private ILog log;
        /// <summary>
        /// Set when the encoder identifies itself and sent again every time OnConnected fires while
        /// the device is open.
        /// </summary>
        private Byte[] requestIdentify;

        public Guid Id { get; set; }

        public TcpServerProxy ServerProxy { get; set; }

    	public SymelorUsbEncoderProxy HidProxy { get; set; }

        private readonly BackgroundWorker worker;

        public SymelorUsbEncoderBridge()
        {
            this.Id = Guid.NewGuid();
            // Start calls RunWorkerAsync, so calling Start again while the worker is still busy
            // throws InvalidOperationException.
            this.worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            this.worker.DoWork += WorkerOnDoWork;
        }

        private void WorkerOnDoWork(Object sender, DoWorkEventArgs doWorkEventArgs)
        {
            // The log is created on the worker, so a Stop before the worker has run finds no log and
            // logs nothing.
            log = BridgeLogger.AddNamedLogger(HidProxy.SerialNumber);
            log.Info("Bridge Started....");
			
            // All handlers are attached before Open(true), so events raised while the device opens
            // already reach them.
            HidProxy.OnDataReceived += HidProxy_OnDataReceived;
            HidProxy.OnEncoderIdentified += HidProxy_OnEncoderIdentified;
            HidProxy.OnError += HidProxy_OnError;

            ServerProxy.OnError += ServerProxy_OnError;
            ServerProxy.OnConnected += ServerProxy_OnConnected;
            ServerProxy.OnDataReceived += ServerProxy_OnDataReceived;
            ServerProxy.OnDisconnected += ServerProxy_OnDisconnected;
            ServerProxy.OnServerStatusChanged += ServerProxy_OnServerStatusChanged;

			HidProxy.Open(true);
        }

        private void ServerProxy_OnServerStatusChanged(object sender, int e)
        {
            log.InfoFormat("Server Status Changed to {0}", e);
            
            // Acts only when the reported status disagrees with the connection: 1 while
            // disconnected connects, 0 while connected disconnects. Other values are only logged.
            if ( e == 1 && ! ServerProxy.IsConnected)
            {
                ServerProxy.Connect();
            }
            else if ( e == 0 && ServerProxy.IsConnected)
            {
                ServerProxy.Disconnect();
            }
        }

        public void Stop()
        {
            // The null-conditional calls let Stop run before the worker has started and after
            // Dispose has cleared the proxies.
            log?.Info("Bridge Stopped....");
            ServerProxy?.Disconnect();
            HidProxy?.Close();
        }

        public void Start()
        {
            worker.RunWorkerAsync();
        }

        private void HidProxy_OnEncoderIdentified(object sender, Byte[] reqIdentify)
        {
			log.InfoFormat("Bridge successfully identified.");
            requestIdentify = reqIdentify;
			// The server is only checked and contacted once the device has identified itself.
			ServerProxy.StartServerCheck();
			ServerProxy.Connect();    		
        }

        private void HidProxy_OnError(object sender, string error)
        {
        	log.ErrorFormat("On HID Error:{0} ", error);
        }

		private void HidProxy_OnDataReceived(object sender, Byte[] message)
		{
			ServerProxy.SendData(message);
		}

        private void ServerProxy_OnConnected(object sender, EventArgs e)
        {
            HidProxy.StartListenToEncoder();
            ServerProxy.StartListening();
            log.InfoFormat("Connected to server [{0}:{1}]", ServerProxy.Address, ServerProxy.Port);
            // Listening starts on both sides first, and the identification bytes are replayed only
            // while the device is still open.
            if (HidProxy.IsOpen)
            {
                ServerProxy.SendData(requestIdentify);		
            }
        }

        private void ServerProxy_OnDataReceived(object sender, byte[] message)
        {
			// Empty messages from the server are dropped rather than written to the device.
			if(message.Length > 0)
                HidProxy.SendData(message);
        }

        private void ServerProxy_OnDisconnected(object sender, EventArgs e)
        {
        	log.InfoFormat("Disconnected from server [{0}:{1}]", ServerProxy.Address, ServerProxy.Port);
        }

        private void ServerProxy_OnError(object sender, string error)
        {
			log.ErrorFormat("Server Error [{0}:{1}]:{2} ", ServerProxy.Address, ServerProxy.Port, error);
        }


        public bool IsConnectedToServer
        {
            get
            {
                return this.ServerProxy != null && this.ServerProxy.IsConnected;
            }
        }

        public bool IsConnectedToUsb
        {
            get
            {
                return this.HidProxy != null && this.HidProxy.IsOpen;
            }
        }

        public void Dispose()
        {
            // Stops first, then disposes and clears each proxy, so a later Stop or Dispose leaves
            // the proxies alone.
            Stop();
            if (this.ServerProxy != null)
            {
                this.ServerProxy.Dispose();
                this.ServerProxy = null;
            }
            if (this.HidProxy != null)
            {
                this.HidProxy.Dispose();
                this.HidProxy = null;
            }
        }
    }
}
