/*
 * Keeps one TCP connection to Address:Port, passes received bytes out as OnDataReceived and writes
 * outgoing bytes, reporting failures through OnError instead of throwing. Connect opens the
 * client, StartListening reads it on a background thread, and the private Close lets only the
 * first closer of a given client clear it and raise OnDisconnected. Separately, StartServerCheck
 * opens a throwaway connection every interval to track whether the server is reachable. The
 * listening thread resets serverStatus to 0 when the server drops, so the next successful probe
 * reports the server back.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace EVVETIA.UsbEncoderBridge.Service
{
    /// <summary>
    /// One bridge's link to its encoder's TCP server. Nothing is opened until Connect or
    /// StartServerCheck is called.
    /// </summary>
    public class TcpServerProxy : IDisposable
    {
        /// <summary>
        /// Milliseconds; used as the WaitOne timeout, so a cancelled check ends the wait at once.
        /// </summary>
        private const int ServerCheckInterval = 2000;

        /// <summary>
        /// Guards client and listening, so Connect, StartListening and Close see one consistent
        /// client.
        /// </summary>
        private readonly object sync = new object();

        private TcpClient client;

        /// <summary>
        /// The client a reader thread already serves; a second StartListening for that client
        /// starts no second reader, but a new client after reconnecting gets one.
        /// </summary>
        private TcpClient listening;

        /// <summary>
        /// Null until StartServerCheck runs, which is why Dispose checks it.
        /// </summary>
        private CancellationTokenSource serverCheck;

        /// <summary>
        /// Last probe result, 1 or 0; written by the probe thread and by a listening thread.
        /// </summary>
        private int serverStatus;

        public event EventHandler OnConnected;

        public event EventHandler OnDisconnected;

        public event EventHandler<string> OnError;

        public event EventHandler<byte[]> OnDataReceived;

        public event EventHandler<int> OnServerStatusChanged;

        public TcpServerProxy(string address, int port)
        {
            this.Address = address;
            this.Port = port;
        }

        public string Address { get; private set; }

        public int Port { get; private set; }

        public bool IsConnected
        {
            get
            {
                // Non-null means Connect succeeded and no Close has cleared it yet; it does not
                // mean the server still answers.
                return this.client != null;
            }
        }

        public void Connect()
        {
            lock (this.sync)
            {
                // Connecting while already connected does nothing and raises no event.
                if (this.client != null)
                    return;
                try
                {
                    this.client = new TcpClient(this.Address, this.Port);
                }
                catch (SocketException ex)
                {
                    // A refused connection leaves client null and raises OnError instead of
                    // OnConnected.
                    OnError?.Invoke(this, ex.Message);
                    return;
                }
            }
            OnConnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the connection on a background thread; when the server closes it, this side closes
        /// too and the server status turns 0, so the next probe that reaches the server reports 1.
        /// </summary>
        public void StartListening()
        {
            TcpClient connection;
            lock (this.sync)
            {
                if (this.client == null || this.listening == this.client)
                    return;
                connection = this.listening = this.client;
            }
            new Thread(() =>
            {
                try
                {
                    var buffer = new byte[4096];
                    int count;
                    // Read returns 0 when the server closes its side, ending the loop; a socket
                    // closed here by Disconnect throws instead and ends in the catch.
                    while ((count = connection.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The buffer is reused, so each event gets its own copy of just the bytes
                        // read: a 6-byte read gives a 6-byte array.
                        OnDataReceived?.Invoke(this, buffer.Take(count).ToArray());
                    }
                }
                catch (Exception)
                {
                    // A connection closed by Disconnect ends here as well as one the server reset.
                }
                // Close returns true only if this connection was still current, so a Disconnect
                // leaves the status alone. When the server drops: status becomes 0, the next probe
                // returns 1, and 1 differs from 0, so OnServerStatusChanged(1) fires.
                if (Close(connection))
                    this.serverStatus = 0;
            }) { IsBackground = true }.Start();
        }

        public void SendData(byte[] data)
        {
            // Read once, so a concurrent Close that nulls the field cannot cause a null
            // dereference; a socket already closed ends in the catch.
            var connection = this.client;
            if (connection == null)
            {
                OnError?.Invoke(this, "Not connected");
                return;
            }
            try
            {
                connection.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, ex.Message);
            }
        }

        public void Disconnect()
        {
            // Close ignores null or a replaced client, so repeated calls raise OnDisconnected at
            // most once per connection.
            Close(this.client);
        }

        private bool Close(TcpClient connection)
        {
            lock (this.sync)
            {
                if (connection == null || this.client != connection)
                    return false;
                this.client = null;
            }
            // Closed outside the lock; the reader blocked on this socket then throws, and its own
            // Close call returns false.
            connection.Close();
            OnDisconnected?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Probes the server every 2 seconds and raises OnServerStatusChanged with 1 (reachable) or
        /// 0 (not) when the status differs from the last; the first probe raises nothing.
        /// </summary>
        public void StartServerCheck()
        {
            // The first probe runs on the caller's thread and only sets the baseline.
            this.serverStatus = ProbeServer();
            var token = (this.serverCheck = new CancellationTokenSource()).Token;
            new Thread(() =>
            {
                // WaitOne returns true when cancelled, ending the loop, and false after the
                // interval, which runs a probe.
                while (!token.WaitHandle.WaitOne(ServerCheckInterval))
                {
                    var status = ProbeServer();
                    // Checked after the probe, which can block, so Dispose during a probe raises
                    // no later event.
                    if (status != this.serverStatus && !token.IsCancellationRequested)
                    {
                        this.serverStatus = status;
                        OnServerStatusChanged?.Invoke(this, status);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private int ProbeServer()
        {
            try
            {
                // Connects and closes at once; the server sees an empty connection each time.
                using (new TcpClient(this.Address, this.Port))
                {
                    return 1;
                }
            }
            catch (SocketException)
            {
                return 0;
            }
        }

        public void Dispose()
        {
            if (this.serverCheck != null)
                this.serverCheck.Cancel();
            Disconnect();
        }
    }
}
