using System.Collections.Generic;

using MT.Common.AgentParams;

using MTStdDataExchange.Entity;

namespace MimeMex.ReceiveTradeTask.Interface.ScaleComponent
{
    /// <summary>
    /// 电子秤接口。
    /// </summary>
    public interface IScaleComponent : IBaseComponent
    {
        /// <summary>
        /// 电子秤型号数组。
        /// </summary>
        List<string> ScaleType { get; }

        /// <summary>
        /// 处理数据。
        /// </summary>
        bool ProcessData(ScaleHeader header, byte[] bytData, int len, MTStdScaleInfo scale, System.Net.EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception);

        /// <summary>
        /// 获取发送数据。
        /// </summary>
        bool GetSendData(ScaleHeader head, MT_CMD_A046 data, out byte[] senddata, out ReceiveTradeException exception);
    }
}
