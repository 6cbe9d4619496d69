/*
 * Declares the callback signatures the relay's UDP and TCP handlers use for errors, messages,
 * scale data and scale registrations.
 */
namespace MimeMex.CommRelayTask
{
    public class EventHandler
    {
        public delegate void ErrorEvent(System.Exception ex);

        public delegate void InfoEvent(string msg);

        public delegate void ReceivedDataEvent(int scaleNo, byte[] recvData);

        public delegate void RegisterScale(
            MTStdDataExchange.Entity.MT_CMD_A050 scaleinfo);
    }
}
