/*
 * Exception that carries an ErrorCodeEnum alongside its message. A second constructor also keeps
 * an inner exception, which the component base classes use to wrap NotImplementedException.
 */
using System;

namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 01任务自身异常。
    /// </summary>
    [Serializable]
    public class ReceiveTradeException : Exception
    {
        public ReceiveTradeException(string message, MT.Common.AgentParams.ErrorCodeEnum errorCode) : base(message)
        {
            this.ErrorCode = errorCode;
        }

        public ReceiveTradeException(string message, MT.Common.AgentParams.ErrorCodeEnum errorCode,
            Exception inner)
            : base(message, inner)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Set here only by the constructors. The protected setter lets a subclass change the code
        /// after construction.
        /// </summary>
        public MT.Common.AgentParams.ErrorCodeEnum ErrorCode { get; protected set; }
    }
}
