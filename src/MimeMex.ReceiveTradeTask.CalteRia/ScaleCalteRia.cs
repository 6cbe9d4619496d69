/*
 * Parses trade records that a scale sends over the network and builds the reply frame for each
 * one. ProcessData checks the scale info and record length, then uses byte 83 to pick a parser:
 * ProcessFlowData turns an item record into one TradeDetail, and ProcessSubTotalData turns a
 * subtotal record into a TradeTotal. Both parsers read the flow number, trade time, operator,
 * scale number and sell type from the same offsets, and both split the flow number into ticket and
 * sub numbers. GetSendData builds a 22-byte acknowledgement from the header and the parsed flow
 * number, closed by a CRC16.
 */
using System;
using System.ComponentModel.Composition;
using System.Text;
using System.Net;
using MTStdDataExchange.Entity;
using MimeMex.ReceiveTradeTask.Interface;
using MimeMex.ReceiveTradeTask.Interface.ScaleComponent;
using MT.Common.AgentParams;

namespace MimeMex.ReceiveTradeTask.CalteRia {
    /// <summary>
    /// Exported through MEF as an IScaleComponent, so the host finds it by this metadata and not by
    /// direct reference.
    /// </summary>
    [Export(typeof(IScaleComponent))]
    [ExportMetadata("ModuleName", "Scale CalteRia")]
    [ExportMetadata("ModuleType", "RL00_F610")]
    [ExportMetadata("ModuleID", "07CFAA1E-AEFF-42E1-B26F-73E59CE2C6E9")]
    public class ScaleCalteRia : AbstractScaleComponent {

        #region 方法
        /// <summary>
        /// 构造函数
        /// </summary>
        public ScaleCalteRia() {
        }

        /// <summary>
        /// Sets exception and returns false for a null scale, a scale that is not a ScaleInfo, or a
        /// short record. An unknown record type also returns false, but leaves exception null.
        /// </summary>
        public override bool ProcessData(ScaleHeader head, byte[] bytData, int len, MTStdScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception) {
            exception = null;
            data = new MT_CMD_A046();
            if (scale == null) {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Scale Null Error", ErrorCodeEnum.Exception);
                return false;
            }
            ScaleInfo scaleInfo = scale as ScaleInfo;
            if (scaleInfo == null) {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Scale Null Error", ErrorCodeEnum.Exception);
                return false;
            }

            try {
                // 102 bytes covers every offset either parser reads, the highest being byte 92 for
                // gross weight.
                if (len < 102) {
                    exception = new ReceiveTradeException(this.ScaleType[0] + " Data Length Error = " + len.ToString(), ErrorCodeEnum.DataErr);
                    return false;
                }
                // Byte 83 is the record type: 0 is an item line and 1 is a subtotal.
                if (bytData[83] == 0) {
                    return this.ProcessFlowData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                }
                else if (bytData[83] == 1) {
                    return this.ProcessSubTotalData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                }
                else {
                    return false;
                }
            }
            catch (Exception ex) {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Process Data Error", ErrorCodeEnum.DataErr, ex);
                return false;
            }
        }

        public override bool GetSendData(ScaleHeader head, MT_CMD_A046 data, out byte[] senddata, out ReceiveTradeException exception) {
            exception = null;
            // Layout is header in bytes 0 to 14, flow number in 15 to 18, function byte 19, and
            // CRC in 20 and 21.
            senddata = new byte[22];
            try {
                senddata[0] = head.START;
                // The length field is 21, which is the frame size without the start byte.
                BitConverter.GetBytes((short)21).CopyTo(senddata, 1);
                BitConverter.GetBytes(head.PageNum).CopyTo(senddata, 3);
                BitConverter.GetBytes(head.Pagelength).CopyTo(senddata, 5);
                senddata[7] = head.Cmdrsp;
                BitConverter.GetBytes(head.Command).CopyTo(senddata, 8);
                BitConverter.GetBytes(head.Control).CopyTo(senddata, 10);
                BitConverter.GetBytes(head.DepartNo).CopyTo(senddata, 12);
                senddata[14] = head.DeviceNo;
                BitConverter.GetBytes(data.FlowNo).CopyTo(senddata, 15);
                senddata[19] = 6; // 功能选择

                // The CRC covers 19 bytes from offset 1, so it skips the start byte and the two
                // CRC bytes.
                UInt16 crc = Common.CalcCRC16(senddata, 1, senddata.Length - 3);
                byte[] bCrc = BitConverter.GetBytes(crc);
                // The CRC is written high byte first; on a little-endian host bCrc[1] holds the
                // high byte.
                senddata[senddata.Length - 2] = bCrc[1];
                senddata[senddata.Length - 1] = bCrc[0];
                return true;
            }
            catch (Exception ex) {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Get Send Data Error", ErrorCodeEnum.Exception, ex);
                return false;
            }
        }

        /// <summary>
        /// Does no length check of its own, so a short array throws, and the catch reports it as
        /// DataErr.
        /// </summary>
        public bool ProcessFlowData(byte[] bytData, int len, ScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception) {
            exception = null;
            data = new MT_CMD_A046();
            try {
                data.FlowNo = BitConverter.ToUInt32(bytData, 0);
                TradeDetail detail = new TradeDetail();
                // The ticket number is the flow number shifted right by 15 bits, and the sub
                // number is its low 9 bits. For example, 0x18005 gives ticket 3 and sub 5.
                detail.TicketNo = (int)(data.FlowNo >> 15);
                detail.SubNo = (int)data.FlowNo & 0x1FF;
                detail.PluNo = BitConverter.ToInt32(bytData, 4);
                detail.IPPoint = scalePoint.ToString();
                detail.ArticleNo = Encoding.Default.GetString(bytData, 8, 13).Trim('\x00');
                detail.PluName = Encoding.Default.GetString(bytData, 21, 28).Trim('\x00');
                // Raw prices are divided by 10 to the power of DecimalDigits, so a raw 1234 with 2
                // digits becomes 12.34. The division is done in double and then cast to decimal.
                detail.OldPrice = (Decimal)(BitConverter.ToInt32(bytData, 50) / Math.Pow(10, scale.DecimalDigits));
                detail.UnitPrice = (Decimal)(BitConverter.ToInt32(bytData, 54) / Math.Pow(10, scale.DecimalDigits));
                // Weight is kept raw and unscaled, unlike GrossWeight below.
                detail.Weight = BitConverter.ToInt32(bytData, 58);
                detail.TotalPrice = (Decimal)(BitConverter.ToInt32(bytData, 62) / Math.Pow(10, scale.DecimalDigits));
                detail.Quantity = BitConverter.ToInt16(bytData, 66);
                // Bytes 68 to 70 are passed in reverse order, followed by bytes 71 to 73.
                detail.TradeTime = Common.GetDateTime(bytData[70], bytData[69], bytData[68], bytData[71], bytData[72], bytData[73]);
                detail.OperatorNo = BitConverter.ToUInt16(bytData, 74);
                detail.ScaleNo = BitConverter.ToUInt16(bytData, 76);
                detail.SellType = BitConverter.ToUInt16(bytData, 78);
                detail.PluType = bytData[80];
                detail.PaperType = bytData[81];
                detail.StoreType = bytData[82];
                // Payment 0 marks an item record, where subtotal records use 1, and the value
                // feeds the sequence number.
                detail.Payment = 0;
                detail.SubShopNo = BitConverter.ToInt32(bytData, 84).ToString();
                detail.GrossWeight = (Decimal)(BitConverter.ToInt32(bytData, 88) / Math.Pow(10, scale.DecimalDigits));
                detail.NumberBak1 = bytData[92];
                detail.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(detail.ScaleNo, detail.TradeTime, detail.TicketNo, detail.SubNo,
                            0, detail.Payment);
                // Each item message carries exactly one detail.
                data.Details = new TradeDetail[] { detail };
                data.TicketNo = detail.TicketNo;
                // The ticket number, scale number and payment are copied to the message level so
                // that callers need not open the detail.
                data.ScaleNo = detail.ScaleNo;// 合计小票中，方便班次支付使用。
                data.Payment = detail.Payment;
                return true;
            }
            catch (Exception ex) {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Process Data Error", ErrorCodeEnum.DataErr, ex);
                return false;
            }
        }

        /// <summary>
        /// Reads only offsets up to 79, and like ProcessFlowData it relies on the caller's length
        /// check.
        /// </summary>
        public bool ProcessSubTotalData(byte[] bytData, int len, ScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception) {
            exception = null;
            data = new MT_CMD_A046();
            try {
                data.FlowNo = BitConverter.ToUInt32(bytData, 0);
                data.Total = new TradeTotal();
                data.Total.TicketNo = (int)(data.FlowNo >> 15);
                data.Total.SubNo = (int)data.FlowNo & 0x1FF;
                data.Total.IPPoint = scalePoint.ToString();
                data.Total.OperatorNo = BitConverter.ToUInt16(bytData, 74);
                data.Total.TradeTime = Common.GetDateTime(bytData[70], bytData[69], bytData[68], bytData[71], bytData[72], bytData[73]);
                data.Total.ScaleNo = BitConverter.ToUInt16(bytData, 76);
                data.Total.SellType = BitConverter.ToUInt16(bytData, 78);
                // Payment 1 marks a subtotal record, and it is passed into GenerateSequenceNumber
                // below.
                data.Total.Payment = 1;

                data.Total.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(data.Total.ScaleNo,
                            data.Total.TradeTime, data.Total.TicketNo, data.Total.SubNo, 0, data.Total.Payment);
                // These values mirror the total at the message level, the same way ProcessFlowData
                // mirrors its detail.
                data.TicketNo = data.Total.TicketNo;
                data.ScaleNo = data.Total.ScaleNo;
                data.Payment = data.Total.Payment;
                return true;
            }
            catch (Exception ex) {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Process Data Error", ErrorCodeEnum.DataErr, ex);
                return false;
            }
        }
        #endregion
    }
}
