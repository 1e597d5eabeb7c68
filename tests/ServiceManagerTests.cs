/*
 * Runs the real ServiceManager once for the whole class through the RunningService fixture. In
 * declaration order, the tests check bridging in both directions, the serial-number filter,
 * plug-in and unplug, and a forced removal and rebuild. The tests share state: ConnectionA is set
 * by the first test and used by the third and fourth, so they rely on DeclarationOrderer. Field
 * initializers run before the constructor, so both listeners and both encoders exist when the
 * manager starts.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using EVVETIA.UsbEncoderBridge.Service;
using EVVETIA.UsbEncoderBridge.Service.Config;
using Xunit;

namespace EVVETIA.UsbEncoderBridge.Tests
{
    /// <summary>
    /// The service as Program runs it, started once with two encoders present: ENC-A matched by
    /// vendor and product (DefaultPort 47101), SN-B matched by serial number (its own port 47102).
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Fixed ports, so 47101 and 47102 must be free on the machine running the tests.
        /// </summary>
        public readonly TcpListener DefaultServer = Wire.Listen(47101);

        public readonly TcpListener SerialServer = Wire.Listen(47102);

        public readonly FakeEncoder EncoderA = new FakeEncoder("1155_22352_ENC-A");

        public readonly FakeEncoder EncoderB = new FakeEncoder("7_7_SN-B");

        /// <summary>
        /// Set by the first test; the third test sends through it and the fourth test reads from
        /// it.
        /// </summary>
        public Socket ConnectionA;

        public RunningService()
        {
            // The bridges' workers hold pool threads while they wait for identify requests; enough
            // threads and a pause let the watcher take its first look before a test plugs an encoder in.
            ThreadPool.SetMinThreads(16, 16);
            ServiceManager.Instance.Start();
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            ServiceManager.Instance.Stop();
            this.EncoderA.Dispose();
            this.EncoderB.Dispose();
            this.DefaultServer.Stop();
            this.SerialServer.Stop();
        }
    }

    /// <summary>
    /// The orderer is named by type and assembly name, as xUnit requires.
    /// </summary>
    [TestCaseOrderer("EVVETIA.UsbEncoderBridge.Tests.DeclarationOrderer", "EVVETIA.UsbEncoderBridge.Tests")]
    public class ServiceManagerTests : IClassFixture<RunningService>
    {
        private readonly RunningService service;

        public ServiceManagerTests(RunningService service)
        {
            this.service = service;
        }

        [Fact]
        public void StartBridgesMatchingEncoderBothWays()
        {
            this.service.EncoderA.Identify("ID-A");
            this.service.ConnectionA = Wire.AcceptBridge(this.service.DefaultServer, "ID-A");

            // Bytes written by the encoder must reach the server side, and the next step checks
            // the reverse direction.
            Wire.Send(this.service.EncoderA.Connection, "report");
            Assert.Equal("report", Wire.Receive(this.service.ConnectionA));
            Wire.Send(this.service.ConnectionA, "command");
            Assert.Equal("command", Wire.Receive(this.service.EncoderA.Connection));

            var logFile = Path.Combine(AppContext.BaseDirectory, "logs\\ENC-A.log");
            // Opened with FileShare.ReadWrite because the running logger may still hold the file
            // for writing.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("Bridge Started....", reader.ReadToEnd());
            }
        }

        [Fact]
        public void SerialNumberFilterBridgesToItsOwnPortAndOtherFetchModesAreIgnored()
        {
            var hidInfos = ServiceManager.Instance.GetHidInfos();
            Assert.Equal(2, hidInfos.Count);
            Assert.DoesNotContain(hidInfos, h => h.VendorId == 7);
            Assert.Equal(80, new UsbBridgeServiceConfigurationSection().DefaultPort);

            this.service.EncoderB.Identify("ID-B");
            Wire.AcceptBridge(this.service.SerialServer, "ID-B").Dispose();
        }

        [Fact]
        public void EncoderPluggedInIsBridgedAndRemovedWhenUnplugged()
        {
            // This encoder is created after the manager started, so it can be bridged only after
            // the watcher's next look, within 2 seconds in the stub.
            var encoderC = new FakeEncoder("1155_22352_ENC-C");
            encoderC.Identify("ID-C");
            using (var connectionC = Wire.AcceptBridge(this.service.DefaultServer, "ID-C"))
            {
                encoderC.Dispose();
                // An empty string means Receive returned 0: the bridge closed its server
                // connection after the unplug.
                Assert.Equal("", Wire.Receive(connectionC));
            }

            // Unplugging ENC-C must leave ENC-A's bridge working.
            Wire.Send(this.service.EncoderA.Connection, "still there");
            Assert.Equal("still there", Wire.Receive(this.service.ConnectionA));
        }

        [Fact]
        public void ConfigChangeRemovesPresentEncodersAndPlugInBridgesThemAgain()
        {
            // The handlers are called directly with null arguments; the test expects ENC-A's
            // existing connection to be closed.
            ServiceManager.Instance.usbWatcher_OnUsbPluggedOut(null, null);
            Assert.Equal("", Wire.Receive(this.service.ConnectionA));

            ServiceManager.Instance.usbWatcher_OnUsbPluggedIn(null, null);
            // Identify accepts the new bridge connection and replaces Connection, so each encoder
            // must send its identify request again.
            this.service.EncoderA.Identify("ID-A");
            Wire.AcceptBridge(this.service.DefaultServer, "ID-A").Dispose();
            this.service.EncoderB.Identify("ID-B");
            Wire.AcceptBridge(this.service.SerialServer, "ID-B").Dispose();
        }
    }
}
