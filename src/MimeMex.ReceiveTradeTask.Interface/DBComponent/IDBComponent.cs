using System.Collections.Generic;

using MT.Common.AgentParams;

using MTStdDataExchange.Entity;

namespace MimeMex.ReceiveTradeTask.Interface.DBComponent
{
    /// <summary>
    /// 数据库接口。
    /// </summary>
    public interface IDBComponent : IBaseComponent
    {
        /// <summary>
        /// 类型识别。
        /// </summary>
        string DBType { get; }

        /// <summary>
        /// 是否使用数据库操作组件。
        /// </summary>
        bool Used { get; }

        /// <summary>
        /// 保存数据。
        /// </summary>
        /// <param name="scale">数据来源电子秤。</param>
        /// <param name="data">要保存的数据。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        bool SaveData(MTStdScaleInfo scale, MT_CMD_A046 data, out ReceiveTradeException exception);

        /// <summary>
        /// 导出交易信息。
        /// </summary>
        /// <param name="scale">数据来源电子秤。</param>
        /// <param name="trades">交易信息。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        bool OutputData(MTStdScaleInfo scale, out MT_CMD_Data<MT_CMD_A046> trades, out ReceiveTradeException exception);

        /// <summary>
        /// 删除已上传数据。
        /// </summary>
        /// <param name="scale">数据来源电子秤。</param>
        /// <param name="trades">交易信息。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        bool DeleteData(MTStdScaleInfo scale, MT_CMD_Data<MT_CMD_A046> trades, out ReceiveTradeException exception);

        /// <summary>
        /// 导出交易信息。
        /// </summary>
        /// <param name="scales">电子秤列表。</param>
        /// <param name="trades">交易信息。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        bool OutputData(List<MTStdScaleInfo> scales, out Dictionary<string, MT_CMD_Data<MT_CMD_A046>> trades, out ReceiveTradeException exception);

        /// <summary>
        /// 删除已上传数据。
        /// </summary>
        /// <param name="trades">交易信息。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        [System.Obsolete("考虑到某些COD上需要根据电子秤COD号来删除数据，此方法暂时不使用。")]
        bool DeleteData(List<MT_CMD_Data<MT_CMD_A046>> trades, out ReceiveTradeException exception);
    }
}
