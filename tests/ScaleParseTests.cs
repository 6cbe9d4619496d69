/*
 * Feeds each scale plug-in (RL00, I15, CalteRia) the data part of frames built by TradeFrame and
 * checks the fields it parses. A further test checks that each plug-in's acknowledgement puts the
 * header fields back at the byte offsets frames are read from. Parse rebuilds just enough of the
 * header for ProcessData: the start byte and the UInt16 command at offset 8.
 */
using System;
using System.Linq;
using System.Net;
using MimeMex.ReceiveTradeTask.Interface;
using MimeMex.ReceiveTradeTask.Interface.ScaleComponent;
using MTStdDataExchange.Entity;
using ScaleSim;
using Xunit;

namespace CommonAgent.Tests
{
    /// <summary>Each plug-in branch that reads the scale's bytes its own way, on the data part of a stand-in frame.</summary>
    public class ScaleParseTests
    {
        private static MT_CMD_A046 Parse(IScaleComponent scale, string kind)
        {
            // Scale 5 and flow 0x00030002, which is 196610; CalteRia's ticket number below is
            // derived from this value.
            var frame = TradeFrame.Build(kind, 5, 0x00030002);
            var head = new ScaleHeader { START = 2, Command = BitConverter.ToUInt16(frame, 8) };
            // Drops the 15 bytes before the data and the last 2 after it: for a 40-byte frame the
            // data is bytes 15 to 37, 23 bytes.
            var data = frame.Skip(15).Take(frame.Length - 17).ToArray();
            MT_CMD_A046 trade;
            ReceiveTradeException ex;
            // ScaleID 5 in ScaleInfo must come out as the trade's ScaleNo.
            Assert.True(scale.ProcessData(head, data, data.Length, new ScaleInfo { ScaleID = 5 }, new IPEndPoint(IPAddress.Loopback, 9), out trade, out ex));
            Assert.Equal(5, trade.ScaleNo);
            return trade;
        }

        [Fact]
        public void RL00FlowRecordCarriesItsSubtotal()
        {
            var trade = Parse(new MimeMex.ReceiveTradeTask.RL00.ScaleRL00(), "rl00");
            var detail = trade.Details.Single();
            Assert.Equal("APPLES", detail.PluName);
            Assert.Equal(10.00m, detail.UnitPrice);
            Assert.Equal(15.00m, detail.TotalPrice);
            Assert.Equal(new DateTime(2026, 12, 11, 10, 20, 30), detail.TradeTime);
            Assert.Equal(15.00m, trade.Total.RealSum);
            Assert.Equal(1, trade.Total.Payment);
        }

        [Fact]
        public void I15OldAndNewLabelMachinesReadFlowSubtotalAndNoCashRecords()
        {
            var i15 = new MimeMex.ReceiveTradeTask.I15.ScaleI15();

            foreach (var kind in new[] { "i15-old-flow", "i15-new-flow" })
            {
                // The old and new label-machine flow records must parse to the same detail.
                var detail = Parse(i15, kind).Details.Single();
                Assert.Equal(3, detail.TicketNo);
                Assert.Equal(2, detail.SubNo);
                Assert.Equal(20m, detail.Tare);
                Assert.Equal(new DateTime(2026, 12, 11, 10, 20, 31), detail.PrintTime);
                Assert.Equal("SHOP1", detail.SubShopNo);
            }

            var oldTotal = Parse(i15, "i15-old-subtotal");
            Assert.Equal(15.00m, oldTotal.Total.RealSum);
            Assert.Equal(0.02m, oldTotal.Total.TotalRoundSum);
            Assert.Equal(new[] { 10.00m, 5.00m, 3.00m }, oldTotal.NoCashDetails.Select(o => o.PayMoney));
            Assert.Equal(new[] { "1", "3", "5" }, oldTotal.NoCashDetails.Select(o => o.PayTypeNo));
            // Each of the three non-cash payments gets a flow number of its own.
            Assert.Equal(3, oldTotal.NoCashDetails.Select(o => o.FlowNo).Distinct().Count());

            var newTotal = Parse(i15, "i15-new-subtotal");
            Assert.Equal(15.00m, newTotal.Total.TotalSum);
            // The new subtotal layout yields no non-cash list at all: null rather than empty.
            Assert.Null(newTotal.NoCashDetails);

            var noCash = Parse(i15, "i15-nocash").NoCashDetails.Single();
            Assert.Equal("CARD0001", noCash.CardNo);
            Assert.Equal(15.00m, noCash.PayMoney);
            Assert.Equal(85.00m, noCash.RemainMoney);
            Assert.Equal("2", noCash.PayTypeNo);
        }

        [Fact]
        public void AcknowledgementsCarryTheHeaderInTheLayoutFramesAreReadIn()
        {
            // DepartNo 300 needs two bytes, so its check reads a UInt16 at offset 12, while
            // DeviceNo 7 fits the single byte at 14.
            var head = new ScaleHeader { START = 2, PageNum = 1, Pagelength = 102, Cmdrsp = 1, Command = 0x46, DepartNo = 300, DeviceNo = 7 };
            foreach (var scale in new IScaleComponent[] { new MimeMex.ReceiveTradeTask.RL00.ScaleRL00(), new MimeMex.ReceiveTradeTask.I15.ScaleI15(), new MimeMex.ReceiveTradeTask.CalteRia.ScaleCalteRia() })
            {
                byte[] reply;
                ReceiveTradeException ex;
                // Only FlowNo is set on the trade; everything else the checks read from the reply
                // comes from the header.
                Assert.True(scale.GetSendData(head, new MT_CMD_A046 { FlowNo = 5 }, out reply, out ex));
                Assert.Equal(0x46, BitConverter.ToUInt16(reply, 8));
                Assert.Equal(300, BitConverter.ToUInt16(reply, 12));
                Assert.Equal(7, reply[14]);
                // These are the offsets frames are read at: command at 8, DepartNo at 12, DeviceNo
                // at 14 and flow number at 15.
                Assert.Equal(5u, BitConverter.ToUInt32(reply, 15));
            }
        }

        [Fact]
        public void CalteRiaReadsFlowAndSubtotalRecords()
        {
            var calteRia = new MimeMex.ReceiveTradeTask.CalteRia.ScaleCalteRia();

            var detail = Parse(calteRia, "calteria-flow").Details.Single();
            // 0x00030002 is 196610; shifted right by 15 it is 6, since 6 × 32768 = 196608.
            Assert.Equal(0x00030002 >> 15, detail.TicketNo);
            Assert.Equal("42", detail.SubShopNo);
            Assert.Equal(15.20m, detail.GrossWeight);

            var total = Parse(calteRia, "calteria-subtotal");
            // A subtotal record gives no detail list, null rather than empty, yet still a payment
            // in the total.
            Assert.Null(total.Details);
            Assert.Equal(1, total.Total.Payment);
        }
    }
}
