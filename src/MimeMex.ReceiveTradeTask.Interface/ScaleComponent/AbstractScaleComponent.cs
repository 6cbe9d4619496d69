/*
 * Base class for scale protocol components. The constructor splits the "ModuleType" export
 * metadata into a list of lowercased scale model names. Init stores the configuration file path.
 * ProcessData turns a header and a received byte buffer into an MT_CMD_A046 record, and
 * GetSendData turns a header and a record into bytes to send. Both default to returning false with
 * a not-implemented ReceiveTradeException, so each subclass overrides only what its protocol
 * needs.
 */
using System;
using System.Collections.Generic;

using MT.Common.AgentParams;

using MTStdDataExchange.Entity;

namespace MimeMex.ReceiveTradeTask.Interface.ScaleComponent
{
    /// <summary>
    /// 电子秤接口类。
    /// </summary>
    public abstract class AbstractScaleComponent : IScaleComponent
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        public AbstractScaleComponent()
        {
            // The list is created before the metadata scan, so ScaleType is empty rather than null
            // when the class has no "ModuleType" entry.
            this.ScaleType = new List<string>();
            var type = this.GetType();
            var attributes = type.GetCustomAttributes(typeof(System.ComponentModel.Composition.ExportMetadataAttribute), true)
                as System.ComponentModel.Composition.ExportMetadataAttribute[];

            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    if (attribute.Name == "ModuleType")
                    {
                        // Example: " LOT-1, C-Lot " is lowercased and trimmed to "lot-1, c-lot",
                        // split on commas, and each part is trimmed, giving "lot-1" and "c-lot".
                        // "a,,b" adds an empty entry, and several "ModuleType" entries all append
                        // to the same list.
                        string[] lstTypes = attribute.Value.ToString().ToLower().Trim().Split(',');
                        foreach (string sType in lstTypes)
                        {
                            this.ScaleType.Add(sType.Trim());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 电子秤型号数组。
        /// </summary>
        public List<string> ScaleType { get; private set; }

        /// <summary>
        /// 保存配置文件。
        /// </summary>
        public string ConfigFile { get; private set; }

        /// <summary>
        /// 初始化界面操作。
        /// </summary>
        public virtual void Init(string file)
        {
            // ConfigFile has a private setter, so this method is the only way it gets set, and
            // overrides must call base to keep it.
            this.ConfigFile = file;
        }

        /// <summary>
        /// 处理数据。
        /// 库存单元数据。
        /// </summary>
        public virtual bool ProcessData(ScaleHeader head, byte[] bytData, int len, MTStdScaleInfo scale, System.Net.EndPoint scalePoint
            , out MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            // On failure data is null, and callers must rely on the returned bool, not on the out
            // value.
            data = null;
            exception = new ReceiveTradeException("Not Implemented", ErrorCodeEnum.Ex_General, new NotImplementedException());
            return false;
        }

        /// <summary>
        /// 获取发送数据。
        /// </summary>
        public virtual bool GetSendData(ScaleHeader head, MT_CMD_A046 data, out byte[] senddata, out ReceiveTradeException exception)
        {
            // Same default as ProcessData: no bytes, a false result, and an Ex_General error
            // wrapping NotImplementedException.
            senddata = null;
            exception = new ReceiveTradeException("Not Implemented", ErrorCodeEnum.Ex_General, new NotImplementedException());
            return false;
        }
    }
}
