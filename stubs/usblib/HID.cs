// Stand-in for the encoder's HID library (usblib.HID), which no registry serves. Its USB bus is a
// folder, named by the environment variable USBLIB_HID_DIR: each device is a Unix domain socket
// file there named "<VendorId>_<ProductId>_<SerialNumber>", and each report is one socket message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace usblib.HID
{
    public class HIDInfoSet
    {
        public int VenderID { get; set; }

        public int ProductID { get; set; }

        public string SerialNumber { get; set; }

        public string DevicePath { get; set; }
    }

    public static class HIDManager
    {
        /// <summary>
        /// The devices present whose ids match; 0 matches any id.
        /// </summary>
        public static List<HIDInfoSet> GetInfoSets(int vendorId, int productId)
        {
            var infoSets = new List<HIDInfoSet>();
            var folder = Environment.GetEnvironmentVariable("USBLIB_HID_DIR");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return infoSets;

            foreach (var path in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal))
            {
                var parts = Path.GetFileName(path).Split('_', 3);
                int vendor, product;
                if (parts.Length != 3 || !int.TryParse(parts[0], out vendor) || !int.TryParse(parts[1], out product))
                    continue;
                if ((vendorId == 0 || vendorId == vendor) && (productId == 0 || productId == product))
                {
                    infoSets.Add(new HIDInfoSet()
                    {
                        VenderID = vendor,
                        ProductID = product,
                        SerialNumber = parts[2],
                        DevicePath = path
                    });
                }
            }
            return infoSets;
        }
    }

    public class HIDDevice
    {
        private const int ReportSize = 64;

        private readonly string devicePath;

        private Socket socket;

        public HIDDevice(string devicePath)
        {
            this.devicePath = devicePath;
        }

        public void Open()
        {
            var connection = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            connection.Connect(new UnixDomainSocketEndPoint(this.devicePath));
            this.socket = connection;
        }

        public void Write(byte[] report)
        {
            this.socket.Send(report);
        }

        /// <summary>
        /// Waits for the next report; throws IOException once the device is gone.
        /// </summary>
        public byte[] Read()
        {
            var buffer = new byte[ReportSize];
            int count;
            try
            {
                count = this.socket.Receive(buffer);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                throw new IOException("Device " + this.devicePath + " is gone", ex);
            }
            if (count == 0)
                throw new IOException("Device " + this.devicePath + " is gone");
            return buffer.Take(count).ToArray();
        }

        public void Close()
        {
            if (this.socket != null)
                this.socket.Close();
        }
    }
}
