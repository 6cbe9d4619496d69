namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 运行状况类型。
    /// </summary>
    public enum StatusEnum
        : int
    {
        /// <summary>
        /// 正在接收命令。
        /// </summary>
        ReceiveTrade = 0,

        /// <summary>
        /// 正在导出交易。
        /// </summary>
        OutputData = 1,

        /// <summary>
        /// 正在初始化。
        /// </summary>
        Initialize = 2,

        /// <summary>
        /// 正在传输数据。
        /// </summary>
        Transmitting = 3
    }
}
