using System;

namespace EVVETIA.UsbEncoderBridge.Contracts
{
    /// <summary>
    /// A bridge between one encoder, reached through THid, and its server, reached through TServer.
    /// </summary>
    public interface IUsbEncoderBridge<TServer, THid>
    {
        Guid Id { get; set; }

        TServer ServerProxy { get; set; }

        THid HidProxy { get; set; }

        void Start();

        void Stop();

        bool IsConnectedToServer { get; }

        bool IsConnectedToUsb { get; }
    }
}
