/*
 * Decodes binary trade records from I15 label scales into MT_CMD_A046 objects and builds the reply
 * frame sent back for each record. ProcessData checks the scale and the length, then reads the
 * payment byte at offset 83. It hands the same buffer to ScaleI15_Old or ScaleI15_New, chosen by
 * the header command, and each parser fills either one TradeDetail, a TradeTotal, or NoCashDetail
 * entries. Money fields are raw integers divided by 10 to the power of the scale's DecimalDigits.
 * GetSendData then echoes the parsed flow number in a CRC-protected frame built from the request
 * header.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Net;
using MT.Common.AgentParams;
using MimeMex.ReceiveTradeTask.Interface;
using MimeMex.ReceiveTradeTask.Interface.ScaleComponent;
using MTStdDataExchange.Entity;

namespace MimeMex.ReceiveTradeTask.I15
{
    /// <summary>
    /// The Export and ExportMetadata attributes let a MEF container discover this class as an
    /// IScaleComponent, and a host can select it by the module ID, name or type "I15" given here.
    /// </summary>
    [Export(typeof(IScaleComponent))]
    [ExportMetadata("ModuleID", "875EC208-D77F-4F30-B9C6-65FFD4BD96FB")]
    [ExportMetadata("ModuleName", "Scale I15")]
    [ExportMetadata("ModuleType", "I15")]
    public class ScaleI15 : AbstractScaleComponent
    {
        /// <summary>
        /// Returns true with data filled, or false with exception set. Validation failures return
        /// early and anything thrown while routing is caught below, so this method does not throw.
        /// The parsers assume a buffer of at least 102 bytes and pick their record shape from the
        /// payment byte, so both checks must stay ahead of the dispatch.
        /// </summary>
        public override bool ProcessData(ScaleHeader head, byte[] bytData, int len, MTStdScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            // Both out parameters are assigned first, so every early return leaves data as an
            // empty object rather than null.
            exception = null;
            data = new MT_CMD_A046();

            if (scale == null)
            {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Scale Null Error", ErrorCodeEnum.OtherError);
                return false;
            }

            // The parsers take a ScaleInfo, so a scale that is only an MTStdScaleInfo is rejected
            // with the same message as a null scale.
            ScaleInfo scaleInfo = scale as ScaleInfo;
            if (scaleInfo == null)
            {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Scale Null Error", ErrorCodeEnum.OtherError);
                return false;
            }

            try
            {
                // 0x66 is 102. The furthest reads in the parsers are the Int32 at offset 98 (bytes
                // 98–101) in the old subtotal parser and the 6-byte text at 96 (bytes 96–101), so
                // 102 is the smallest length they fit in.
                if (len < 0x66)
                {
                    exception = new ReceiveTradeException(this.ScaleType[0] + " Data Length Error = " + len.ToString(), ErrorCodeEnum.UnformattedData);
                    return false;
                }

                // The byte at offset 83 selects the record shape, and every parser also stores it
                // as Payment.
                int payWay = bytData[83];
                // Command 0x164 routes to the older layout; every other command value goes to the
                // newer one.
                if (head.Command == 0x164)
                {   //标签机
                    ScaleI15_Old scaleAL = new ScaleI15_Old();
                    // Routing for the old layout: 1 goes to subtotal, and 0 and 2–49 go to flow.
                    // From 50 upward the choice alternates by parity, so 51 is a subtotal and 52 a
                    // flow record. There is no no-cash branch here, so 6 is parsed as a flow
                    // record.
                    if (payWay == 1)
                    {
                        return scaleAL.ProcessSubTotalData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                    }
                    else if (payWay < 50)
                    {
                        return scaleAL.ProcessFlowData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                    }
                    else
                    {
                        if (payWay % 2 != 0)
                        {
                            return scaleAL.ProcessSubTotalData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                        }
                        else
                        {
                            return scaleAL.ProcessFlowData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                        }
                    }
                }
                else
                {   //新标签机
                    ScaleI15_New scaleAL = new ScaleI15_New();
                    // Same routing as the old branch, except that 6 goes to ProcessNoCashData.
                    // That test must stay before the "< 50" test, or 6 would be parsed as a flow
                    // record.
                    if (payWay == 1)
                    {
                        return scaleAL.ProcessSubTotalData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                    }
                    else if (payWay == 6)
                    {
                        return scaleAL.ProcessNoCashData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                    }
                    else if (payWay < 50)
                    {
                        return scaleAL.ProcessFlowData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                    }
                    else
                    {
                        if (payWay % 2 != 0)
                        {
                            return scaleAL.ProcessSubTotalData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                        }
                        else
                        {
                            return scaleAL.ProcessFlowData(bytData, len, scaleInfo, scalePoint, out data, out exception);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The parsers catch their own exceptions and return false, so this handler covers
                // the routing steps, such as the read at offset 83.
                exception = new ReceiveTradeException(this.ScaleType[0] + " Process Data Error", ErrorCodeEnum.UnformattedData, ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the reply for one parsed record. When head.Remarks is "I15_16" the frame is 24
        /// bytes, with the flow number at 16 and the constant 6 at 21. Otherwise it is 23 bytes
        /// with both shifted down by one, to 15 and 20. Bytes not written stay zero.
        /// </summary>
        public override bool GetSendData(ScaleHeader head, MT_CMD_A046 data, out byte[] senddata, out ReceiveTradeException exception)
        {
            exception = null;
            // An empty array is assigned first, so a failure still returns a non-null, zero-length
            // buffer.
            senddata = new byte[0];

            try
            {
                if (head.Remarks == "I15_16")
                {
                    senddata = new byte[24];
                    BitConverter.GetBytes(data.FlowNo).CopyTo(senddata, 16);
                    senddata[21] = 6;
                }
                else
                {
                    senddata = new byte[23];
                    BitConverter.GetBytes(data.FlowNo).CopyTo(senddata, 15);
                    senddata[20] = 6;
                }

                // Header fields go to fixed offsets 0–14 in both layouts, so the body offsets
                // above must stay clear of them. The length word at 1 is the constant 21 whatever
                // the layout.
                senddata[0] = head.START;
                BitConverter.GetBytes((short)21).CopyTo(senddata, 1);
                BitConverter.GetBytes(head.PageNum).CopyTo(senddata, 3);
                BitConverter.GetBytes(head.Pagelength).CopyTo(senddata, 5);
                senddata[7] = head.Cmdrsp;
                BitConverter.GetBytes(head.Command).CopyTo(senddata, 8);
                BitConverter.GetBytes(head.Control).CopyTo(senddata, 10);
                BitConverter.GetBytes(head.DepartNo).CopyTo(senddata, 12);
                senddata[14] = head.DeviceNo;
                // The CRC must be computed after every other byte is in place. It is called with
                // start 1 and count Length - 3: 1 and 21 for the 24-byte frame, 1 and 20 for the
                // 23-byte one. The START byte is left out, and the result fills the final two
                // bytes.
                ushort crc = Common.CalcCRC16(senddata, 1, senddata.Length - 3);
                byte[] byt = BitConverter.GetBytes(crc);
                // byt[1] is written before byt[0]. BitConverter uses host byte order, so on a
                // little-endian machine a CRC of 0x1A2B is sent as 0x1A then 0x2B.
                senddata[senddata.Length - 2] = byt[1];
                senddata[senddata.Length - 1] = byt[0];
                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException(this.ScaleType[0] + " Get Send Data Error", ErrorCodeEnum.OtherError, ex);
                return false;
            }
        }

    }

    /// <summary>
    /// 企业标签机(04排数据结构)
    /// </summary>
    class ScaleI15_New
    {
        #region   IScale 成员

        /// <summary>
        /// 流水数据
        /// </summary>
        /// <param name="bytData">数据</param>
        /// <param name="len">数据长度</param>
        /// <param name="scale">电子秤信息</param>
        /// <param name="scalePoint">IP地址</param>
        /// <param name="data">处理后的数据</param>
        /// <param name="exception">异常信息</param>
        /// <returns></returns>
        public bool ProcessFlowData(byte[] bytData, int len, ScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            exception = null;
            data = new MT_CMD_A046();

            try
            {
                // The first four bytes hold the flow number. The upper 16 bits become the ticket
                // number and the lower 16 the sub number, so 0x00030002 gives ticket 3, sub 2.
                data.FlowNo = BitConverter.ToUInt32(bytData, 0);
                TradeDetail detail = new TradeDetail();
                detail.TicketNo = (int)(data.FlowNo >> 16);
                detail.SubNo = (int)(0xFFFF & data.FlowNo);
                detail.PluNo = BitConverter.ToInt32(bytData, 4);
                // scalePoint is dereferenced directly; a null endpoint throws here and the catch
                // turns it into a false result.
                detail.IPPoint = scalePoint.ToString();
                // Fixed-width text is decoded with the platform's default encoding and trailing
                // NUL padding is trimmed: 13 bytes at 8 give the article number and 28 bytes at 21
                // give the name. Byte 49 is not read.
                detail.ArticleNo = System.Text.Encoding.Default.GetString(bytData, 8, 13).Trim('\0');
                detail.PluName = System.Text.Encoding.Default.GetString(bytData, 21, 28).Trim('\0');
                
                // Prices are scaled integers. With DecimalDigits 2, power is 100 and a raw 1250
                // becomes 12.50. Weight and Quantity below are stored unscaled.
                decimal power = (decimal)Math.Pow(10, scale.DecimalDigits);
                detail.OldPrice = BitConverter.ToInt32(bytData, 50) / power;
                detail.UnitPrice = BitConverter.ToInt32(bytData, 54) / power;
                detail.Weight = BitConverter.ToInt32(bytData, 58);
                detail.TotalPrice = BitConverter.ToInt32(bytData, 62) / power;
                detail.Quantity = BitConverter.ToInt16(bytData, 66);
                // The first three time bytes are passed to GetDateTime in reverse order (70, 69,
                // 68) and the next three in order. The print time at 89–94 follows the same
                // pattern.
                detail.TradeTime = Common.GetDateTime(bytData[70], bytData[69], bytData[68], 
                    bytData[71], bytData[72], bytData[73]);
                detail.OperatorNo = BitConverter.ToUInt16(bytData, 74);
                detail.ScaleNo = BitConverter.ToUInt16(bytData, 76);
                detail.SellType = BitConverter.ToUInt16(bytData, 78);
                detail.PluType = bytData[80];
                detail.PaperType = bytData[81];
                detail.Discount = bytData[82];
                detail.Payment = bytData[83];

                // For SellType 9, bytes 84–101 are not read, so Tare, TareType, PrintTime,
                // PriceFlag and SubShopNo keep their defaults.
                if (detail.SellType != 9)
                {
                    detail.Tare = BitConverter.ToInt32(bytData, 84);
                    detail.TareType = bytData[88];
                    detail.PrintTime = Common.GetDateTime(bytData[91], bytData[90], bytData[89],
                        bytData[92], bytData[93], bytData[94]);
                    detail.PriceFlag = bytData[95];
                    detail.SubShopNo = System.Text.Encoding.Default.GetString(bytData, 96, 6).Trim('\0');
                }

                // The detail's FlowNo comes from GenerateSequenceNumber with 0 as the sequence
                // argument, since a flow record carries one line. data.FlowNo keeps the raw
                // four-byte number that GetSendData echoes back.
                detail.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(detail.ScaleNo, detail.TradeTime, detail.TicketNo,
                    detail.SubNo, 0, detail.Payment);

                // The result's header fields are copied from the single detail, which is the only
                // entry in Details.
                data.TicketNo = detail.TicketNo;
                data.ScaleNo = detail.ScaleNo;
                data.Payment = detail.Payment;
                data.Details = new TradeDetail[] { detail };
                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException("I15 Process Data Error", ErrorCodeEnum.UnformattedData, ex);
                return false;
            }
        }

        /// <summary>
        /// 无现金数据
        /// </summary>
        /// <param name="bytData">数据</param>
        /// <param name="len">数据长度</param>
        /// <param name="scale">电子秤信息</param>
        /// <param name="scalePoint">IP地址</param>
        /// <param name="data">处理后的数据</param>
        /// <param name="exception">异常信息</param>
        /// <returns></returns>
        public bool ProcessNoCashData(byte[] bytData, int len, ScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            exception = null;
            data = new MT_CMD_A046();

            try
            {
                //0---3          总流水号(3位票据号+1位子号)
                //4---23         卡号(16数据,8文本)
                //24---27        支付金额
                //28---31        剩余卡内金额
                //32	           序号
                //33	           卡类型
                //34---35        支付类型 0:现金 1:会员卡 2:建行卡 3:农行 4:交行卡 5:卡唐通 6:百联卡 7:工商卡
                //               8:通卡 9:银行卡 a:支付宝 b:财付通 c:保留 d:大新卡 e:系统饭卡 f:系统充值卡 
                data.FlowNo = BitConverter.ToUInt32(bytData, 0);
                // Byte 65 is the card-type byte of the second 32-byte slot (33 + 32). A zero there
                // yields one payment entry; any other value yields two.
                if (bytData[65] == 0)
                {
                    data.NoCashDetails = new NoCashDetail[1];
                }
                else
                {
                    data.NoCashDetails = new NoCashDetail[2];
                }

                // Slot i starts at 4 + 32 * i, holding the card number at +0 (20 bytes), paid
                // amount at +20, remaining amount at +24, sequence at +28, card type at +29 and
                // pay type at +30 (2 bytes). Slot 1 therefore spans bytes 36–67.
                for (int i = 0; i < data.NoCashDetails.Length; i++)
                {
                    NoCashDetail detailNoCash = new NoCashDetail();
                    detailNoCash.TicketNo = (int)(data.FlowNo >> 16);
                    detailNoCash.SubNo = (int)(0xFFFF & data.FlowNo);
                    detailNoCash.IPPoint = scalePoint.ToString();

                    // Card type 0 means a text card number; any other value means an Int32 at the
                    // slot start. Slot 1 is reached only when byte 65 is non-zero, so its card
                    // number is always read as an integer.
                    if (bytData[33 + 32 * i] == 0)
                    {
                        detailNoCash.CardNo = System.Text.Encoding.Default.GetString(bytData, 4 + 32 * i, 20).Trim('\0');
                    }
                    else
                    {
                        detailNoCash.CardNo = BitConverter.ToInt32(bytData, 4 + 32 * i).ToString();
                    }

                    decimal power = (decimal)Math.Pow(10, scale.DecimalDigits);
                    detailNoCash.PayMoney = BitConverter.ToInt32(bytData, 24 + 32 * i) / power;
                    detailNoCash.RemainMoney = BitConverter.ToInt32(bytData, 28 + 32 * i) / power;

                    detailNoCash.SeqNo = bytData[32 + 32 * i];
                    int payType = BitConverter.ToInt16(bytData, 34 + 32 * i);
                    // Pay types below 10 keep their decimal text. From 10 up they map to letters
                    // starting at 'a', so 10 gives "a", 11 gives "b" and 15 gives "f".
                    if (payType < 10)
                    {
                        detailNoCash.PayTypeNo = payType.ToString();
                    }
                    else
                    {
                        detailNoCash.PayTypeNo = Convert.ToChar(Convert.ToChar("a") + payType - 10).ToString();
                    }

                    // Time, operator, scale, sell type and payment come from the shared bytes
                    // 68–83, so both entries carry the same values. Only card, amounts, sequence
                    // and pay type differ per slot.
                    detailNoCash.TradeTime = Common.GetDateTime(bytData[70], bytData[69], bytData[68],
                        bytData[71], bytData[72], bytData[73]);
                    detailNoCash.OperatorNo = BitConverter.ToUInt16(bytData, 74);
                    detailNoCash.ScaleNo = BitConverter.ToUInt16(bytData, 76);
                    detailNoCash.SellType = BitConverter.ToUInt16(bytData, 78);
                    detailNoCash.PluType = bytData[80];
                    detailNoCash.PaperType = bytData[81];
                    detailNoCash.Discount = bytData[82];
                    detailNoCash.Payment = bytData[83];

                    // Each slot passes its own SeqNo to GenerateSequenceNumber, so two entries of
                    // one record get distinct flow numbers when their sequence bytes differ.
                    detailNoCash.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(detailNoCash.ScaleNo, detailNoCash.TradeTime, detailNoCash.TicketNo,
                        detailNoCash.SubNo, detailNoCash.SeqNo, detailNoCash.Payment);

                    // These are assigned on every pass. With two entries the second overwrites the
                    // first, but both come from the same bytes, so the result is unchanged.
                    data.TicketNo = detailNoCash.TicketNo;
                    data.ScaleNo = detailNoCash.ScaleNo;
                    data.Payment = detailNoCash.Payment;
                    data.NoCashDetails[i] = detailNoCash;
                }
                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException("I15 Process Data Error", ErrorCodeEnum.UnformattedData, ex);
                return false;
            }
        }

        /// <summary>
        /// 小计数据
        /// </summary>
        /// <param name="bytData">数据</param>
        /// <param name="len">数据长度</param>
        /// <param name="scale">电子秤信息</param>
        /// <param name="scalePoint">IP地址</param>
        /// <param name="data">处理后的数据</param>
        /// <param name="exception">异常信息</param>
        /// <returns></returns>
        public bool ProcessSubTotalData(byte[] bytData, int len, ScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            exception = null;
            data = new MT_CMD_A046();

            try
            {
                // Only data.Total is filled; Details and NoCashDetails stay as the new MT_CMD_A046
                // leaves them.
                data.FlowNo = BitConverter.ToUInt32(bytData, 0);
                data.Total = new TradeTotal();
                data.Total.TicketNo = (int)(data.FlowNo >> 16);
                data.Total.SubNo = (int)(0xFFFF & data.FlowNo);
                data.Total.IPPoint = scalePoint.ToString();
                decimal power = (decimal)Math.Pow(10, scale.DecimalDigits);
                // The amounts at 4, 8, 12 and 50–62 are Int32 values divided by power.
                data.Total.RealSum = BitConverter.ToInt32(bytData, 4) / power;
                data.Total.ActualPay = BitConverter.ToInt32(bytData, 8) / power;
                data.Total.DiscountPay = BitConverter.ToInt32(bytData, 12) / power;
                // The card text takes bytes 16–35; bytes 36–49 are not read in this layout.
                data.Total.CardNo = System.Text.Encoding.Default.GetString(bytData, 16, 20).Trim('\0');
                data.Total.TotalDiscountSum = BitConverter.ToInt32(bytData, 50) / power;
                data.Total.NoCashSum = BitConverter.ToInt32(bytData, 54) / power;
                data.Total.CashSum = BitConverter.ToInt32(bytData, 58) / power;
                data.Total.TotalSum = BitConverter.ToInt32(bytData, 62) / power;
                // The round sum is only 16 bits but is scaled like the others, so a raw -3 with
                // two digits becomes -0.03.
                data.Total.TotalRoundSum = BitConverter.ToInt16(bytData, 66) / power;
                data.Total.TradeTime = Common.GetDateTime(bytData[70], bytData[69], bytData[68],
                    bytData[71], bytData[72], bytData[73]);
                data.Total.OperatorNo = BitConverter.ToUInt16(bytData, 74);
                data.Total.ScaleNo = BitConverter.ToUInt16(bytData, 76);
                data.Total.SellType = BitConverter.ToUInt16(bytData, 78);
                // Bytes 80 and 81 are not used by the total; 82 and 83 hold discount and payment
                // as in the flow record.
                data.Total.Discount = bytData[82];
                data.Total.Payment = bytData[83];
                // The three VIP values at 84, 88 and 92 are stored unscaled.
                data.Total.VipNo = BitConverter.ToInt32(bytData, 84);
                data.Total.VipTotalDot = BitConverter.ToInt32(bytData, 88);
                data.Total.VipVoidDot = BitConverter.ToInt32(bytData, 92);
                // Sequence 0 is used, as for a flow record, since the total is a single entry.
                data.Total.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(data.Total.ScaleNo, data.Total.TradeTime, data.Total.TicketNo,
                    data.Total.SubNo, 0, data.Total.Payment);

                data.TicketNo = data.Total.TicketNo;
                data.ScaleNo = data.Total.ScaleNo;
                data.Payment = data.Total.Payment;
                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException("I15 Process Data Error", ErrorCodeEnum.UnformattedData, ex);
                return false;
            }
        }
        #endregion
    }

    /// <summary>
    /// 老标签机I15算法
    /// </summary>
    class ScaleI15_Old
    {
        #region   IScale 成员

        /// <summary>
        /// 流水数据
        /// </summary>
        /// <param name="bytData">数据</param>
        /// <param name="len">数据长度</param>
        /// <param name="scale">电子秤信息</param>
        /// <param name="scalePoint">IP地址</param>
        /// <param name="data">处理后的数据</param>
        /// <param name="exception">异常信息</param>
        /// <returns></returns>
        public bool ProcessFlowData(byte[] bytData, int len, ScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            exception = null;
            data = new MT_CMD_A046();

            try
            {
                // Reads the same offsets, with the same SellType 9 rule, as the newer flow parser.
                // A change to the flow layout must be made in both classes.
                data.FlowNo = BitConverter.ToUInt32(bytData, 0);
                TradeDetail detail = new TradeDetail();
                detail.TicketNo = (int)(data.FlowNo >> 16);
                detail.SubNo = (int)(0xFFFF & data.FlowNo);
                detail.PluNo = BitConverter.ToInt32(bytData, 4);
                detail.IPPoint = scalePoint.ToString();
                detail.ArticleNo = System.Text.Encoding.Default.GetString(bytData, 8, 13).Trim('\0');
                detail.PluName = System.Text.Encoding.Default.GetString(bytData, 21, 28).Trim('\0');
                
                // With DecimalDigits 3, power is 1000, so a raw unit price of 4500 becomes 4.500.
                decimal power = (decimal)Math.Pow(10, scale.DecimalDigits);
                detail.OldPrice = BitConverter.ToInt32(bytData, 50) / power;
                detail.UnitPrice = BitConverter.ToInt32(bytData, 54) / power;
                detail.Weight = BitConverter.ToInt32(bytData, 58);
                detail.TotalPrice = BitConverter.ToInt32(bytData, 62) / power;
                detail.Quantity = BitConverter.ToInt16(bytData, 66);
                detail.TradeTime = Common.GetDateTime(bytData[70], bytData[69], bytData[68],
                    bytData[71], bytData[72], bytData[73]);
                detail.OperatorNo = BitConverter.ToUInt16(bytData, 74);
                detail.ScaleNo = BitConverter.ToUInt16(bytData, 76);
                detail.SellType = BitConverter.ToUInt16(bytData, 78);
                detail.PluType = bytData[80];
                detail.PaperType = bytData[81];
                detail.Discount = bytData[82];
                detail.Payment = bytData[83];

                if (detail.SellType != 9)
                {
                    detail.Tare = BitConverter.ToInt32(bytData, 84);
                    detail.TareType = bytData[88];
                    detail.PrintTime = Common.GetDateTime(bytData[91], bytData[90], bytData[89],
                        bytData[92], bytData[93], bytData[94]);
                    detail.PriceFlag = bytData[95];
                    detail.SubShopNo = System.Text.Encoding.Default.GetString(bytData, 96, 6).Trim('\0');
                }

                // As in the newer parser, sequence 0 is passed, and data.FlowNo keeps the raw
                // number for the reply frame.
                detail.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(detail.ScaleNo, detail.TradeTime, detail.TicketNo,
                    detail.SubNo, 0, detail.Payment);

                data.TicketNo = detail.TicketNo;
                data.ScaleNo = detail.ScaleNo;
                data.Payment = detail.Payment;
                data.Details = new TradeDetail[] { detail };
                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException("I15 Process Data Error", ErrorCodeEnum.UnformattedData, ex);
                return false;
            }
        }

        /// <summary>
        /// 小计数据
        /// </summary>
        /// <param name="bytData">数据</param>
        /// <param name="len">数据长度</param>
        /// <param name="scale">电子秤信息</param>
        /// <param name="scalePoint">IP地址</param>
        /// <param name="data">处理后的数据</param>
        /// <param name="exception">异常信息</param>
        /// <returns></returns>
        public bool ProcessSubTotalData(byte[] bytData, int len, ScaleInfo scale, EndPoint scalePoint, out MT_CMD_A046 data, out ReceiveTradeException exception)
        {
            exception = null;
            data = new MT_CMD_A046();

            try
            {
                // Fills the total exactly as the newer subtotal parser does, then adds payment
                // entries that the old layout carries inside the same record.
                data.FlowNo = BitConverter.ToUInt32(bytData, 0);
                data.Total = new TradeTotal();
                data.Total.TicketNo = (int)(data.FlowNo >> 16);
                data.Total.SubNo = (int)(0xFFFF & data.FlowNo);
                data.Total.IPPoint = scalePoint.ToString();
                decimal power = (decimal)Math.Pow(10, scale.DecimalDigits);
                data.Total.RealSum = BitConverter.ToInt32(bytData, 4) / power;
                data.Total.ActualPay = BitConverter.ToInt32(bytData, 8) / power;
                data.Total.DiscountPay = BitConverter.ToInt32(bytData, 12) / power;
                data.Total.CardNo = System.Text.Encoding.Default.GetString(bytData, 16, 20).Trim('\0');
                data.Total.TotalDiscountSum = BitConverter.ToInt32(bytData, 50) / power;
                data.Total.NoCashSum = BitConverter.ToInt32(bytData, 54) / power;
                data.Total.CashSum = BitConverter.ToInt32(bytData, 58) / power;
                data.Total.TotalSum = BitConverter.ToInt32(bytData, 62) / power;
                data.Total.TotalRoundSum = BitConverter.ToInt16(bytData, 66) / power;
                data.Total.TradeTime = Common.GetDateTime(bytData[70], bytData[69], bytData[68],
                    bytData[71], bytData[72], bytData[73]);
                data.Total.OperatorNo = BitConverter.ToUInt16(bytData, 74);
                data.Total.ScaleNo = BitConverter.ToUInt16(bytData, 76);
                data.Total.SellType = BitConverter.ToUInt16(bytData, 78);
                data.Total.Discount = bytData[82];
                data.Total.Payment = bytData[83];
                data.Total.VipNo = BitConverter.ToInt32(bytData, 84);
                data.Total.VipTotalDot = BitConverter.ToInt32(bytData, 88);
                data.Total.VipVoidDot = BitConverter.ToInt32(bytData, 92);
                data.Total.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(data.Total.ScaleNo, data.Total.TradeTime, data.Total.TicketNo,
                    data.Total.SubNo, 0, data.Total.Payment);

                data.TicketNo = data.Total.TicketNo;
                data.ScaleNo = data.Total.ScaleNo;
                data.Payment = data.Total.Payment;

                // Up to five payment amounts follow as Int32 values at 18, 22, 26, 30 and 34. Each
                // amount greater than zero becomes a NoCashDetail with pay type "1" to "5" in that
                // order, and zero or negative amounts are skipped.
                int payIndex = 0;
                List<NoCashDetail> dt = new List<NoCashDetail>();
                if (BitConverter.ToInt32(bytData, 18) > 0)
                {
                    #region  现金
                    // SeqNo counts only the entries actually added. If only the amounts at 22 and
                    // 34 are positive, they get SeqNo 1 and 2, not 2 and 5.
                    payIndex++;
                    NoCashDetail dNoCash = GetNoCashDetail(data.Total);
                    dNoCash.PayMoney = BitConverter.ToInt32(bytData, 18) / power;
                    dNoCash.SeqNo = payIndex;
                    dNoCash.PayTypeNo = "1";
                    dt.Add(dNoCash);
                    #endregion
                }

                if (BitConverter.ToInt32(bytData, 22) > 0)
                {
                    #region 会员卡
                    payIndex++;
                    NoCashDetail dNoCash = GetNoCashDetail(data.Total);
                    // This entry's card number is the 10-byte text at offset 8.
                    dNoCash.CardNo = System.Text.Encoding.Default.GetString(bytData, 8, 10).Trim('\0');
                    dNoCash.PayMoney = BitConverter.ToInt32(bytData, 22) / power;
                    dNoCash.SeqNo = payIndex;
                    dNoCash.PayTypeNo = "2";
                    dt.Add(dNoCash);
                    #endregion
                }

                if (BitConverter.ToInt32(bytData, 26) > 0)
                {
                    #region 建行卡
                    payIndex++;
                    NoCashDetail dNoCash = GetNoCashDetail(data.Total);
                    dNoCash.PayMoney = BitConverter.ToInt32(bytData, 26) / power;
                    dNoCash.SeqNo = payIndex;
                    dNoCash.PayTypeNo = "3";
                    dt.Add(dNoCash);
                    #endregion
                }

                if (BitConverter.ToInt32(bytData, 30) > 0)
                {
                    #region  农行卡，饭卡消费
                    payIndex++;
                    NoCashDetail dNoCash = GetNoCashDetail(data.Total);
                    // The card number here is an Int32 at 38 shown as decimal text, and the
                    // remaining balance is read from 46.
                    dNoCash.CardNo = BitConverter.ToInt32(bytData, 38).ToString();
                    dNoCash.PayMoney = BitConverter.ToInt32(bytData, 30) / power;
                    dNoCash.RemainMoney = BitConverter.ToInt32(bytData, 46) / power;
                    dNoCash.SeqNo = payIndex;
                    dNoCash.PayTypeNo = "4";
                    dt.Add(dNoCash);
                    #endregion
                }

                if (BitConverter.ToInt32(bytData, 34) > 0)
                {
                    #region  交行卡，饭卡充值
                    payIndex++;
                    NoCashDetail dNoCash = GetNoCashDetail(data.Total);
                    dNoCash.CardNo = BitConverter.ToInt32(bytData, 42).ToString();
                    dNoCash.PayMoney = BitConverter.ToInt32(bytData, 34) / power;
                    // The remaining balance at 98 is the furthest read in this class; it is why
                    // ProcessData requires at least 102 bytes.
                    dNoCash.RemainMoney = BitConverter.ToInt32(bytData, 98) / power;
                    dNoCash.SeqNo = payIndex;
                    dNoCash.PayTypeNo = "5";
                    dt.Add(dNoCash);
                    #endregion
                }
                // Flow numbers are generated only after the list is complete, each with its own
                // SeqNo, so entries of one record differ from each other and from the total, which
                // used 0.
                dt.ForEach(o => o.FlowNo = ReceiveTradeCommon.GenerateSequenceNumber(o.ScaleNo, o.TradeTime, o.TicketNo, o.SubNo, o.SeqNo, o.Payment));
                // When no amount is positive, NoCashDetails becomes an empty array rather than
                // null.
                data.NoCashDetails = dt.ToArray();

                return true;
            }
            catch (Exception ex)
            {
                exception = new ReceiveTradeException("I15 Process Data Error", ErrorCodeEnum.UnformattedData, ex);
                return false;
            }
        }
        /// <summary>
        /// 小计其他付款方式
        /// </summary>
        /// <param name="total"></param>
        /// <returns></returns>
        private NoCashDetail GetNoCashDetail(TradeTotal total)
        {
            // Copies the identifying fields of the total so each payment entry can be matched to
            // it. Amount, card number, remaining balance, SeqNo and PayTypeNo are left for the
            // caller, and FlowNo is filled later in one pass.
            NoCashDetail noCash = new NoCashDetail();
            noCash.TicketNo = total.TicketNo;
            noCash.SubNo = total.SubNo;
            noCash.IPPoint = total.IPPoint;
            noCash.TradeTime = total.TradeTime;
            noCash.OperatorNo = total.OperatorNo;
            noCash.ScaleNo = total.ScaleNo;
            noCash.SellType = total.SellType;
            noCash.Discount = total.Discount;
            noCash.Payment = total.Payment;
            return noCash;
        }

        #endregion
    }
}
