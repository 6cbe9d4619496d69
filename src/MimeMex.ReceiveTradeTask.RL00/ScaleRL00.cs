/*
 * Turns one fixed-layout RL00 scale packet into a trade with a single detail line and a matching
 * total, and builds the 22-byte reply that echoes the record's flow number back to the scale.
 * ProcessData checks the scale info and the reported length, then hands the buffer to
 * ProcessFlowData. GetSendData is called separately, with the packet header and the parsed result.
 * Failures come back as false with a ReceiveTradeException instead of being thrown.
 */
using System;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using MT.Common.AgentParams;
using System.ComponentModel.Composition;
using MimeMex.ReceiveTradeTask.Interface;
using MimeMex.ReceiveTradeTask.Interface.ScaleComponent;
using MTStdDataExchange.Entity;

namespace MimeMex.ReceiveTradeTask.RL00
{
    [ExportMetadata("ModuleName", "Scale RL00")]
    [ExportMetadata("ModuleType", "RL00_X600,RL00_X650,RL00_X610,RL00_X680,RL00_X690,RL00_X660")]
    [ExportMetadata("ModuleID", "76910359-15AA-4AC8-B95D-3543090E0765")]
    [Export(typeof(IScaleComponent))]
    public class ScaleRL00 : AbstractScaleComponent
    {
        public ScaleRL00() : base()
        { }

        public override bool ProcessData(ScaleHeader head, byte[] bytData, int len, MTStdScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data,
            out ReceiveTradeException exception)
        {
            exception = null;
            data = new MT_CMD_A046();
            if (scale == null)
            {
                exception = new ReceiveTradeException(ScaleType[0] + " Scale Null Error", ErrorCodeEnum.SCALEINFO_ERROR);
                return false;
            }
            // The parser reads DecimalDigits, so the scale must be a ScaleInfo; any other
            // MTStdScaleInfo fails with the same error as a null one.
            var scaleinfo = scale as ScaleInfo;
            if (scaleinfo == null)
            {
                exception = new ReceiveTradeException(ScaleType[0] + " Scale Null Error", ErrorCodeEnum.SCALEINFO_ERROR);
                return false;
            }
            try
            {
                // The fixed fields end at offset 82 (StoreType), so 83 bytes is the shortest
                // record that can be parsed.
                if (len < 83)
                {
                    exception = new ReceiveTradeException(ScaleType[0] + " Data Length Error = " + len.ToString(), ErrorCodeEnum.ERROR_PROCDATA);
                    return false;
                }
                return ProcessFlowData(bytData, len, scaleinfo, scalePoint, out data, out exception);
            }
            catch (System.Exception ex)
            {
                exception = new ReceiveTradeException(ScaleType[0] + " Process Data Error", ErrorCodeEnum.ERROR_PROCDATA, ex);
                return false;
            }
        }

        public override bool GetSendData(ScaleHeader head, MT_CMD_A046 data, out byte[] senddata, out ReceiveTradeException exception)
        {
            exception = null;
            // Layout is a 15-byte header, the 4-byte flow number at 15..18, the value 6 at 19, and
            // the CRC at 20..21; byte 14 ends the header.
            senddata = new byte[22];
            try
            {
                //头
                senddata[0] = head.START;         //头开始	1
                // 21 is the packet size minus the start byte.
                BitConverter.GetBytes((short)21).CopyTo(senddata, 1);  //数据长度	2
                BitConverter.GetBytes(head.PageNum).CopyTo(senddata, 3);    //分包计数  2
                BitConverter.GetBytes(head.Pagelength).CopyTo(senddata, 5);//数据长度	2
                senddata[7] = head.Cmdrsp;    //命令/响应	1	CMD
                BitConverter.GetBytes(head.Command).CopyTo(senddata, 8);    //命令编号	2
                BitConverter.GetBytes(head.Control).CopyTo(senddata, 10);   //控制字	2
                BitConverter.GetBytes(head.DepartNo).CopyTo(senddata, 12);  //收银机编号	2	秤编号
                senddata[14] = head.DeviceNo;     //设备编号	1	时间功能开为：0；时间功能关为：1。

                BitConverter.GetBytes(data.FlowNo).CopyTo(senddata, 15);
                senddata[19] = 6;
                //数据CRC
                var pCRC = Common.CalcCRC16(senddata, 1, senddata.Length - 3);
                // The CRC covers bytes 1 to 19 (start 1, count 22-3), skipping the start byte and
                // its own slot; its two bytes are written in the reverse of BitConverter's order.
                var bCRC = BitConverter.GetBytes(pCRC);
                senddata[senddata.Length - 2] = bCRC[1];
                senddata[senddata.Length - 1] = bCRC[0];

                return true;
            }
            catch (System.Exception ex)
            {
                exception = new ReceiveTradeException(ScaleType[0] + " Get Send Data Error", ErrorCodeEnum.SCALEINFO_ERROR, ex);
                return false;
            }
        }

        /// <summary>
        /// 数据加载
        /// </summary>
        /// <param name="bytData">数据</param>
        /// <param name="len">s数据长度</param>
        /// <param name="scale">秤信息</param>
        /// <param name="scalePoint">目标地址的IP和端口</param>
        /// <param name="data">发送数据</param>
        /// <param name="exception">返回异常信息</param>
        /// <returns>数据解析成功或失败（true:数据解析成功, false:数据解析失败）</returns>
        public bool ProcessFlowData(byte[] bytData, int len, ScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            exception = null;
            data = new MT_CMD_A046();
            try
            {
                // The flow number read from the first four bytes is both the ticket number and the
                // value echoed back by GetSendData.
                data.FlowNo = BitConverter.ToUInt32(bytData, 0);
                // Prices are stored as integers scaled by 10^DecimalDigits, so a raw 1250 with
                // DecimalDigits 2 becomes 12.50. Weight stays unscaled. The date fields are passed
                // from bytes 70, 69 and 68 in that order, then 71 to 73.
                var dt = new TradeDetail
                {
                    TicketNo = (int)data.FlowNo,
                    SubNo = 1,
                    PluNo = BitConverter.ToInt32(bytData, 4),
                    IPPoint = scalePoint.ToString(),
                    ArticleNo = Encoding.Default.GetString(bytData, 8, 13).Trim('\0'),
                    PluName = Encoding.Default.GetString(bytData, 21, 28).Trim('\0'),
                    OldPrice = (decimal)(BitConverter.ToInt32(bytData, 50) / Math.Pow(10, scale.DecimalDigits)),
                    UnitPrice = (decimal)(BitConverter.ToInt32(bytData, 54) / Math.Pow(10, scale.DecimalDigits)),
                    Weight = BitConverter.ToInt32(bytData, 58),
                    TotalPrice = (decimal)(BitConverter.ToInt32(bytData, 62) / Math.Pow(10, scale.DecimalDigits)),
                    Quantity = BitConverter.ToInt16(bytData, 66),//不为0就是数量
                    TradeTime = Common.GetDateTime(bytData[70], bytData[69], bytData[68], bytData[71], bytData[72], bytData[73]),
                    OperatorNo = BitConverter.ToUInt16(bytData, 74),
                    ScaleNo = BitConverter.ToUInt16(bytData, 76),
                    SellType = BitConverter.ToUInt16(bytData, 78),
                    PluType = bytData[80],
                    PaperType = bytData[81],
                    StoreType = bytData[82],
                    Payment = 0
                };
                // This tests the real buffer size, not len, so a long enough buffer fills
                // TraceCode whatever length was reported.
                if (bytData.Length >= 102)
                {
                    dt.TraceCode = Encoding.Default.GetString(bytData, 82, 20).Trim('\0');
                }
                // The detail uses SubNo 1 and Payment 0, and the total uses SubNo 2 and Payment 1,
                // so the two sequence numbers differ even though they share scale, time and
                // ticket.
                dt.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(dt.ScaleNo, dt.TradeTime, dt.TicketNo, dt.SubNo, 0, dt.Payment);
                data.Details = new TradeDetail[] { dt };

                //数据小计
                data.Total = new TradeTotal();
                // Flow numbers above int.MaxValue turn negative here under C#'s default unchecked
                // conversion, the same as the detail's TicketNo.
                data.Total.TicketNo = (int)data.FlowNo;
                data.Total.IPPoint = dt.IPPoint;
                data.Total.SubNo = dt.SubNo + 1;
                // With only one detail line, the ticket's real sum is that line's total price.
                data.Total.RealSum = dt.TotalPrice;
                data.Total.TradeTime = dt.TradeTime;//订货时间
                data.Total.OperatorNo = dt.OperatorNo;
                data.Total.ScaleNo = dt.ScaleNo;
                data.Total.SellType = dt.SellType;
                data.Total.Payment = 1;
                data.Total.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(data.Total.ScaleNo, data.Total.TradeTime, data.Total.TicketNo, data.Total.SubNo, 0, data.Total.Payment);
                data.TicketNo = dt.TicketNo;
                data.ScaleNo = dt.ScaleNo;
                data.Payment = dt.Payment;
                return true;
            }
            catch (System.Exception ex)
            {
                // Out-of-range offsets or a null scalePoint end up here and are reported as a
                // processing error.
                exception = new ReceiveTradeException(ScaleType[0] + " Process Data Error", ErrorCodeEnum.ERROR_PROCDATA, ex);
                return false;
            }
        }
    }
}
