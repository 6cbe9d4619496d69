/*
 * Base class for database components. The constructor reads the "ModuleType" export metadata
 * declared on the concrete class and stores it lowercased and trimmed as DBType. Init records the
 * configuration file path. Each data operation has a default that returns false and hands back a
 * ReceiveTradeException wrapping NotImplementedException. A subclass overrides only the operations
 * it supports, and callers check the bool result and read the out exception when it is false.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;

using MT.Common.AgentParams;

using MimeMex.ReceiveTradeTask.Interface.ScaleComponent;

using MTStdDataExchange.Entity;

namespace MimeMex.ReceiveTradeTask.Interface.DBComponent
{
    /// <summary>
    /// 数据库接口类。
    /// </summary>
    public abstract class AbstractDBComponent : IDBComponent
    {
        /// <summary>
        /// 构造函数中获取数据库类型。
        /// </summary>
        public AbstractDBComponent()
        {
            // GetType gives the runtime subclass, so the lookup sees metadata on the derived
            // export, and the inherit flag true also picks up metadata declared on its base
            // classes.
            var type = this.GetType();
            var attributes = type.GetCustomAttributes(typeof(ExportMetadataAttribute), true)
                as ExportMetadataAttribute[];

            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    // If no entry is named "ModuleType", DBType stays null. If several are, the
                    // last one read wins. For example " MySQL " becomes "mysql".
                    if (attribute.Name == "ModuleType")
                    {
                        this.DBType = attribute.Value.ToString().ToLower().Trim();
                    }
                }
            }
        }

        /// <summary>
        /// 数据库类型名称。
        /// </summary>
        public string DBType { get; private set; }

        /// <summary>
        /// 是否使用数据库操作组件。
        /// </summary>
        public bool Used { get; protected set; }

        /// <summary>
        /// 保存配置文件。
        /// </summary>
        public string ConfigFile { get; protected set; }

        /// <summary>
        /// 初始化界面操作。
        /// </summary>
        public virtual void Init(string file)
        {
            // This only stores the path. An override that does not call base leaves ConfigFile
            // null unless it sets it itself.
            this.ConfigFile = file;
        }

        /// <summary>
        /// 保存数据。
        /// 库存单元。
        /// </summary>
        /// <param name="scale">数据来源电子秤。</param>
        /// <param name="data">要保存的数据。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        public virtual bool SaveData(MTStdScaleInfo scale, MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            // Default for subclasses that do not save records: the result is false, and the error
            // code is Ex_General with NotImplementedException as the inner exception.
            exception = new ReceiveTradeException("Not Implemented", ErrorCodeEnum.Ex_General, new System.NotImplementedException());
            return false;
        }

        /// <summary>
        /// 导出交易信息。
        /// </summary>
        /// <param name="scale">数据来源电子秤。</param>
        /// <param name="trades">交易信息。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        public virtual bool OutputData(MTStdScaleInfo scale, out MT_CMD_Data<MT_CMD_A046> trades, out ReceiveTradeException exception)
        {
            // On this default path trades is null, so a caller must not use it when the method
            // returns false.
            trades = null;
            exception = new ReceiveTradeException("Not Implemented", ErrorCodeEnum.Ex_General, new System.NotImplementedException());
            return false;
        }

        /// <summary>
        /// 删除已上传数据。
        /// </summary>
        /// <param name="scale">数据来源电子秤。</param>
        /// <param name="trades">交易信息。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        public virtual bool DeleteData(MTStdScaleInfo scale, MT_CMD_Data<MT_CMD_A046> trades, out ReceiveTradeException exception)
        {
            exception = new ReceiveTradeException("Not Implemented", ErrorCodeEnum.Ex_General, new System.NotImplementedException());
            return false;
        }

        /// <summary>
        /// 导出交易信息。
        /// </summary>
        /// <param name="scales">电子秤列表。</param>
        /// <param name="trades">交易信息。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        public virtual bool OutputData(List<MTStdScaleInfo> scales, out Dictionary<string, MT_CMD_Data<MT_CMD_A046>> trades, out ReceiveTradeException exception)
        {
            // The dictionary out parameter is also null here, not empty, so callers must test the
            // result before reading any keys.
            trades = null;
            exception = new ReceiveTradeException("Not Implemented", ErrorCodeEnum.Ex_General, new System.NotImplementedException());
            return false;
        }

        /// <summary>
        /// 删除已上传数据。
        /// </summary>
        /// <param name="trades">交易信息。</param>
        /// <param name="exception">错误对象。</param>
        /// <returns>操作结果。</returns>
        [System.Obsolete("考虑到某些COD上需要根据电子秤COD号来删除数据，此方法暂时不使用。")]
        public virtual bool DeleteData(List<MT_CMD_Data<MT_CMD_A046>> trades, out ReceiveTradeException exception)
        {
            // The obsolete overload still fails with the same not-implemented exception unless a
            // subclass overrides it.
            exception = new ReceiveTradeException("Not Implemented", ErrorCodeEnum.Ex_General, new System.NotImplementedException());
            return false;
        }
    }
}
