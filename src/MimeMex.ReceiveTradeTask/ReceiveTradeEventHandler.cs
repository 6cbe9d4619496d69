/*
 * Declares delegate signatures for the receive-trade task's start, stop, data, error and task
 * notifications.
 */
using MimeMex.ReceiveTradeTask.Interface;

namespace MimeMex.ReceiveTradeTask
{
    class ReceiveTradeEventHandler
    {

        public delegate void StartEvent();
        public delegate void StopEvent();
        /// <summary>
        /// The other five delegates share one signature, so a method taking ReceiveTradeRunParams
        /// fits any of them.
        /// </summary>
        public delegate void DataCompleteEvent(ReceiveTradeRunParams e);
        public delegate void DataErrorEvent(ReceiveTradeRunParams e);
        public delegate void ErrorEvent(ReceiveTradeRunParams e);
        public delegate void TaskExecutingEvent(ReceiveTradeRunParams e);
        public delegate void TaskErrorEvent(ReceiveTradeRunParams e);
    }
}
