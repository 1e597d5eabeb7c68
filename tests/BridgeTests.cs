/*
 * Drives one bridge against a fake encoder socket and a loopback TCP listener. The tests check
 * reconnection after the server restarts, leaving USB after an unplug, and that both proxies
 * report failures through OnError. The listener starts before the bridge so the proxy can be given
 * its port.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EVVETIA.UsbEncoderBridge.Service;
using usblib.HID;
using Xunit;

namespace EVVETIA.UsbEncoderBridge.Tests
{
    /// <summary>
    /// One bridge joined as ServiceManager joins it, to a stand-in encoder of a vendor that no
    /// filter matches.
    /// </summary>
    public class BridgeTests
    {
        /// <summary>
        /// The encoder's socket file must already exist; Single throws when no device, or more than
        /// one, has that serial number.
        /// </summary>
        private static SymelorUsbEncoderBridge StartBridge(string serialNumber, TcpListener server)
        {
            var bridge = new SymelorUsbEncoderBridge()
            {
                ServerProxy = new TcpServerProxy("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port),
                HidProxy = new SymelorUsbEncoderProxy(HIDManager.GetInfoSets(0, 0).Single(h => h.SerialNumber == serialNumber))
            };
            bridge.Start();
            return bridge;
        }

        [Fact]
        public void BridgeReconnectsWhenServerComesBack()
        {
            // Port 0 lets the system pick a free port; it is kept so the restarted listener reuses
            // it.
            var server = Wire.Listen(0);
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            using (var encoder = new FakeEncoder("2_2_ENC-R"))
            {
                var bridge = StartBridge("ENC-R", server);
                encoder.Identify("ID-R");
                Wire.AcceptBridge(server, "ID-R").Dispose();
                server.Stop();

                // The test passes only if the bridge connects to the new listener within
                // AcceptBridge's 15 seconds and again opens with ID-R.
                server = Wire.Listen(port);
                using (Wire.AcceptBridge(server, "ID-R"))
                {
                    bridge.Dispose();
                }
                server.Stop();
            }
        }

        [Fact]
        public void UnpluggedEncoderRaisesErrorAndBridgeLeavesUsb()
        {
            var server = Wire.Listen(0);
            using (var encoder = new FakeEncoder("2_2_ENC-U"))
            {
                var bridge = StartBridge("ENC-U", server);
                string error = null;
                bridge.HidProxy.OnError += (sender, e) => error = e;
                encoder.Identify("ID-U");
                using (Wire.AcceptBridge(server, "ID-U"))
                {
                    // Closing the fake encoder makes the proxy's read fail, which raises OnError
                    // and closes the device; the test waits up to 10 seconds for that.
                    encoder.Dispose();
                    Assert.True(SpinWait.SpinUntil(() => !bridge.IsConnectedToUsb, 10000));
                    Assert.NotNull(error);
                    bridge.Dispose();
                }
            }
            server.Stop();
        }

        [Fact]
        public void ProxiesRaiseOnErrorInsteadOfThrowing()
        {
            var server = Wire.Listen(0);
            var serverProxy = new TcpServerProxy("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            // Stopping the listener at once leaves a port nothing listens on, so Connect is
            // refused.
            server.Stop();
            var errors = 0;
            serverProxy.OnError += (sender, e) => errors++;
            serverProxy.SendData(new byte[] { 1 });
            serverProxy.Connect();
            // One error is "Not connected" from SendData and one is the refused Connect.
            Assert.Equal(2, errors);
            Assert.False(serverProxy.IsConnected);

            // No socket file has this name, so Open fails and closes the device (error 3), and
            // SendData on the closed device gives error 4.
            var hidProxy = new SymelorUsbEncoderProxy(new HIDInfoSet() { DevicePath = Path.Combine(Wire.Folder, "2_2_GONE") });
            hidProxy.OnError += (sender, e) => errors++;
            hidProxy.Open(true);
            hidProxy.SendData(new byte[] { 1 });
            Assert.Equal(4, errors);
            Assert.False(hidProxy.IsOpen);

            // A bridge disposed before it has started, and again after that, throws nothing.
            var bridge = new SymelorUsbEncoderBridge() { ServerProxy = serverProxy, HidProxy = hidProxy };
            bridge.Dispose();
            bridge.Dispose();
        }
    }
}
