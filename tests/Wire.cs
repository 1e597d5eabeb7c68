using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The stand-in USB bus is one folder for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVVETIA.UsbEncoderBridge.Tests
{
    /// <summary>
    /// Socket helpers for the tests; every wait is bounded, so a broken job fails instead of hanging.
    /// </summary>
    internal static class Wire
    {
        public static readonly string Folder = Directory.CreateTempSubdirectory("usblib-hid-").FullName;

        static Wire()
        {
            Environment.SetEnvironmentVariable("USBLIB_HID_DIR", Folder);
        }

        public static TcpListener Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        public static Socket Accept(Socket listener)
        {
            Assert.True(listener.Poll(10000000, SelectMode.SelectRead), "nothing connected");
            var connection = listener.Accept();
            connection.ReceiveTimeout = 10000;
            return connection;
        }

        public static void Send(Socket connection, string text)
        {
            connection.Send(Encoding.ASCII.GetBytes(text));
        }

        public static string Receive(Socket connection)
        {
            var buffer = new byte[256];
            return Encoding.ASCII.GetString(buffer, 0, connection.Receive(buffer));
        }

        /// <summary>
        /// Accepts a bridge's connection, passing over the server check's probes, and checks that it
        /// opens with the encoder's identify request.
        /// </summary>
        public static Socket AcceptBridge(TcpListener server, string identify)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                var connection = Accept(server.Server);
                var received = "";
                try
                {
                    received = Receive(connection);
                }
                catch (SocketException)
                {
                }
                if (received.Length > 0)
                {
                    Assert.Equal(identify, received);
                    return connection;
                }
                connection.Dispose();
            }
            throw new TimeoutException("No bridge connected");
        }
    }

    /// <summary>
    /// A stand-in encoder: a Unix socket listener in the stand-in USB folder.
    /// </summary>
    public sealed class FakeEncoder : IDisposable
    {
        private readonly string path;

        private readonly Socket listener;

        public FakeEncoder(string fileName)
        {
            this.path = Path.Combine(Wire.Folder, fileName);
            this.listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            this.listener.Bind(new UnixDomainSocketEndPoint(this.path));
            this.listener.Listen();
        }

        public Socket Connection { get; private set; }

        /// <summary>
        /// Accepts the bridge's connection and sends the identify request as the first report.
        /// </summary>
        public void Identify(string request)
        {
            this.Connection = Wire.Accept(this.listener);
            Wire.Send(this.Connection, request);
        }

        public void Dispose()
        {
            if (this.Connection != null)
                this.Connection.Dispose();
            this.listener.Dispose();
            File.Delete(this.path);
        }
    }

    /// <summary>
    /// Runs a class's tests in the order they are declared.
    /// </summary>
    public class DeclarationOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }
}
