using System.Net;

using MT.Common.AgentParams;

using MTStdDataExchange.Entity;

namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 01任务当前运行状况数据。
    /// </summary>
    public class ReceiveTradeRunParams
    {
        /// <summary>
        /// 当前执行任务的电子秤信息。
        /// </summary>
        public MTStdScaleInfo Scale { get; set; }

        /// <summary>
        /// 当前处理的命令。
        /// </summary>
        public MTStdCommand Command { get; set; }

        /// <summary>
        /// 当前处理数据的电子秤对应的网络端点。
        /// </summary>
        public EndPoint ScalePoint { get; set; }

        /// <summary>
        /// 流水号。
        /// </summary>
        public string FlowNo { get; set; }

        /// <summary>
        /// 交易成功数。
        /// </summary>
        public int Succeed { get; set; }

        /// <summary>
        /// 交易失败数。
        /// </summary>
        public int Failed { get; set; }

        /// <summary>
        /// 交易总个数。
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// 当前运行状态。
        /// </summary>
        public StatusEnum Status { get; set; }

        /// <summary>
        /// 01任务自身异常。
        /// </summary>
        public ReceiveTradeException ErrorException { get; set; }
    }
}
