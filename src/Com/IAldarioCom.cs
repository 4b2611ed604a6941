using System.Collections.Generic;
using System.Linq;

namespace Aldario.Com
{
    /// <summary>
    /// Receives raw frames from a line and returns how many leading bytes it used; ComSerial drops
    /// those from its buffer, ComUDP ignores the value.
    /// </summary>
    public delegate int CallbackHandler(Services.CallbackResult cr);
    public interface IAldarioComChannel
    {
        CallbackHandler CallbackFunction { get; set; }
        bool Open(string server, int param);
        bool Open();
        void Close();
        int SendBytes(byte[] data, int len);

        /// <summary>
        /// Host name or IP Address or COMxx Name if serial
        /// </summary>
        string Server { get; set; }

        /// <summary>
        /// Port number or baudrate
        /// </summary>
        int Param { get; set; }

        int InUseCount { get; set; }
        long TimeoutTicks { get; }
        bool Busy { get; set; }
        int LockedFrom { get; set; }

        int TransmittedCount { get; set; }
        int ReceivedCount { get; set; }

        PendingObject Queue { get; }
        ReqEntry PendRsp { get; set; }

        void ClearRx();
        bool IsOpened { get; }
    }

    /// <summary>
    /// must implement this interface for callback from line
    /// </summary>
    public interface IServicesCallback
    {
        /// <summary>
        /// Called once per request with its final result; rsp.result is 0 on success. The text and
        /// data are filled only for decoded reads; data may be null.
        /// </summary>
        void ServiceResponse(ReqEntry rsp, string text, params int[] data);
    }
}
