// Stand-in for the maker's MTStdDataExchange.Entity: the standard entities the agent reads and writes.
using System;
using System.Linq;
using System.Xml.Serialization;

namespace MTStdDataExchange
{
    /// <summary>What a command asks of a scale.</summary>
    public enum ControlTypeEnum
    {
        Add, ReplywithDel, Del, RealPara, DayFreeze, MonthFreeze, MonthUsed, Load
    }
}

namespace MTStdDataExchange.Entity
{
    public interface IMTStdData
    {
    }

    /// <summary>Base of every data entity (InputParams lists its subclasses as WCF known types).</summary>
    public abstract class MTStdData : IMTStdData
    {
    }

    public enum ScaleTypeEnum
    {
        OTHER = 0,
        I15 = 15,
        RL00_X600 = 600,
        RL00_X610 = 610,
        RL00_X650 = 650,
        RL00_X660 = 660,
        RL00_X680 = 680,
        RL00_X690 = 690,
        RL00_F610 = 1610
    }

    [XmlRoot("MT_CMD_DATA")]
    public class MT_CMD_Data<T>
    {
        private T[] _items;

        /// <summary>
        /// Always a T[], also when handed an array of a subtype (Mono's DataContractSerializer casts to the exact array type).
        /// </summary>
        [XmlElement("MTDATA")]
        public T[] Items
        {
            get { return this._items; }
            set { this._items = value == null ? null : value.ToArray(); }
        }
    }

    /// <summary>One trade of a scale: flow records, payments and the subtotal.</summary>
    public class MT_CMD_A046 : MTStdData
    {
        public uint FlowNo { get; set; }
        public int TicketNo { get; set; }
        public int ScaleNo { get; set; }
        public int Payment { get; set; }
        public TradeDetail[] Details { get; set; }
        public NoCashDetail[] NoCashDetails { get; set; }
        public TradeTotal Total { get; set; }
    }

    public abstract class TradeRecord
    {
        public string FlowNo { get; set; }
        public int TicketNo { get; set; }
        public int SubNo { get; set; }
        public string IPPoint { get; set; }
        public DateTime TradeTime { get; set; }
        public int OperatorNo { get; set; }
        public int ScaleNo { get; set; }
        public int SellType { get; set; }
        public int Discount { get; set; }
        public int Payment { get; set; }
    }

    public class TradeDetail : TradeRecord
    {
        public int PluNo { get; set; }
        public string ArticleNo { get; set; }
        public string PluName { get; set; }
        public decimal OldPrice { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Weight { get; set; }
        public decimal TotalPrice { get; set; }
        public int Quantity { get; set; }
        public int PluType { get; set; }
        public int PaperType { get; set; }
        public int StoreType { get; set; }
        public string TraceCode { get; set; }
        public string SubShopNo { get; set; }
        public decimal GrossWeight { get; set; }
        public decimal NumberBak1 { get; set; }
        public decimal Tare { get; set; }
        public int TareType { get; set; }
        public DateTime PrintTime { get; set; }
        public int PriceFlag { get; set; }
    }

    public class NoCashDetail : TradeRecord
    {
        public string CardNo { get; set; }
        public decimal PayMoney { get; set; }
        public decimal RemainMoney { get; set; }
        public int SeqNo { get; set; }
        public string PayTypeNo { get; set; }
        public int PluType { get; set; }
        public int PaperType { get; set; }
    }

    public class TradeTotal : TradeRecord
    {
        public decimal RealSum { get; set; }
        public decimal ActualPay { get; set; }
        public decimal DiscountPay { get; set; }
        public string CardNo { get; set; }
        public decimal TotalDiscountSum { get; set; }
        public decimal NoCashSum { get; set; }
        public decimal CashSum { get; set; }
        public decimal TotalSum { get; set; }
        public decimal TotalRoundSum { get; set; }
        public int VipNo { get; set; }
        public int VipTotalDot { get; set; }
        public int VipVoidDot { get; set; }
    }

    /// <summary>A scale registered on the relay.</summary>
    public class MT_CMD_A050 : MTStdData
    {
        public int ScaleNo { get; set; }
        public ScaleTypeEnum ScaleType { get; set; }
        public string ScaleIP { get; set; }
        public int ScalePort { get; set; }
        public int MappingPort { get; set; }
        public string MacAddress { get; set; }
        public int SystemID { get; set; }
        public int NetworkType { get; set; }
        public string ServerIP { get; set; }
        public int ServerPort { get; set; }
        public DateTime LastTime { get; set; }
        public string OtherInfo { get; set; }
    }

    public class MT_CMD_A050_XinDaLu : MTStdData
    {
        public string SellerID { get; set; }
    }

    [XmlRoot("MTSCALEINFO")]
    public class MTStdScaleInfo
    {
        [XmlElement("DEVICEID")]
        public string DeviceID { get; set; }
        [XmlElement("SCALEID")]
        public int ScaleID { get; set; }
        [XmlElement("SCALETYPE")]
        public ScaleTypeEnum ScaleType { get; set; }
    }

    [XmlRoot("MT_SCALE_ALL")]
    public class MT_SCALE_ALL<T> where T : MTStdScaleInfo
    {
        [XmlElement("MTSCALEINFO")]
        public T[] Items { get; set; }
    }

    [XmlRoot("MT_SCALE_ALL")]
    public class MT_SCALE_ALL : MT_SCALE_ALL<MTStdScaleInfo>
    {
    }

    [XmlRoot("MTTASK")]
    public class MTStdTask
    {
        [XmlElement("TASKID")]
        public string TaskID { get; set; }
        [XmlElement("TASKTYPE")]
        public int TaskType { get; set; }
        [XmlElement("DATAFILE")]
        public string DataFile { get; set; }
        [XmlElement("TASKTIME")]
        public DateTime TaskTime { get; set; }
    }

    [XmlRoot("MT_TASK_ALL")]
    public class MT_TASK_ALL
    {
        [XmlElement("MTTASK")]
        public MTStdTask[] Items { get; set; }
    }

    [XmlRoot("MTCOMMAND")]
    public class MTStdCommand
    {
        [XmlElement("COMMANDID")]
        public string CommandID { get; set; }
        [XmlElement("COMMANDTEXT")]
        public string CommandText { get; set; }
        [XmlElement("CONTROL")]
        public ControlTypeEnum Control { get; set; }
        [XmlElement("MTDATAGUID")]
        public string MTDataGuid { get; set; }
    }

    [XmlRoot("MT_CMD_ALL")]
    public class MT_CMD_ALL
    {
        [XmlElement("MTCOMMAND")]
        public MTStdCommand[] Items { get; set; }
    }

    public class MTStdCommandResult
    {
        [XmlElement("COMMANDID")]
        public string CommandID { get; set; }
        [XmlElement("COMMANDTEXT")]
        public string CommandText { get; set; }
        [XmlElement("CONTROL")]
        public ControlTypeEnum Control { get; set; }
        [XmlElement("MTDATAGUID")]
        public string MTDataGuid { get; set; }
        [XmlElement("TOTAL")]
        public int Total { get; set; }
        [XmlElement("SUCCEED")]
        public int Succeed { get; set; }
        [XmlElement("FAILED")]
        public int Failed { get; set; }
        [XmlElement("ERRORMESSAGE")]
        public string ErrorMessage { get; set; }
        [XmlElement("OTHERMESSAGE")]
        public string OtherMessage { get; set; }
        [XmlElement("STARTTIME")]
        public DateTime StartTime { get; set; }
        [XmlElement("ENDTIME")]
        public DateTime EndTime { get; set; }
    }

    [XmlRoot("MTRESULT")]
    public class MTStdExecuteResult
    {
        [XmlElement("DEVICEID")]
        public string DeviceID { get; set; }
        [XmlElement("ERRORMESSAGE")]
        public string ErrorMessage { get; set; }
        [XmlElement("STARTTIME")]
        public DateTime StartTime { get; set; }
        [XmlElement("ENDTIME")]
        public DateTime EndTime { get; set; }
        [XmlElement("MTCOMMANDRESULT")]
        public MTStdCommandResult[] Result { get; set; }
    }

    [XmlRoot("MT_RESULT_ALL")]
    public class MT_RESULT_ALL
    {
        [XmlElement("MTRESULT")]
        public MTStdExecuteResult[] Items { get; set; }
    }
}
