namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 交换协议头。
    /// </summary>
    public struct ScaleHeader
    {
        /// <summary>
        /// 开始符。
        /// </summary>
        public byte START;

        /// <summary>
        /// 数据总长度。
        /// </summary>
        public ushort TotalLength;

        /// <summary>
        /// 数据包序号。
        /// </summary>
        public ushort PageNum;

        /// <summary>
        /// 数据分包长度。
        /// </summary>
        public ushort Pagelength;

        /// <summary>
        /// 本信息类别。
        /// </summary>
        public byte Cmdrsp;

        /// <summary>
        /// 命令号。
        /// </summary>
        public ushort Command;

        /// <summary>
        /// 控制标志。
        /// </summary>
        public ushort Control;

        /// <summary>
        /// 部门号。
        /// </summary>
        public ushort DepartNo;

        /// <summary>
        /// 单元号。C-lot时，为device；LOT-1时为LOT-1号
        /// </summary>
        public byte DeviceNo;

        /// <summary>
        /// 备注。
        /// </summary>
        public string Remarks;
    }
}
