using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MimeMex.ReceiveTradeTask.SQLite;
using MT.Common.AgentParams;
using MTStdDataExchange.Entity;
using ScaleSim;
using Xunit;

namespace CommonAgent.Tests
{
    /// <summary>The Receive Trade Task as the host starts it, listening on loopback with its database plug-in.</summary>
    public sealed class ReceiveTaskFixture : IDisposable
    {
        public readonly MimeMex.ReceiveTradeTask.ReceiveTradeTask Task = new MimeMex.ReceiveTradeTask.ReceiveTradeTask();
        public readonly BlockingCollection<CommonAgentRunParams> Infos = new BlockingCollection<CommonAgentRunParams>();
        public readonly string SettingsFile = Path.Combine(TestAgent.WriteSettings(), "ReceiveTradeTask.xml");

        public ReceiveTaskFixture()
        {
            this.Task.OnInfo += (s, e) => this.Infos.Add(e);
            this.Task.Init(this.SettingsFile);
            this.Task.Start();
        }

        /// <summary>Sends the frame from a new UDP port; returns the acknowledgement (null: none) and the info it raised.</summary>
        public Tuple<byte[], CommonAgentRunParams> Send(byte[] frame)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 1500;
                udp.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, TestAgent.TradeUdpPort));
                CommonAgentRunParams info;
                Assert.True(this.Infos.TryTake(out info, 10000), "no info event");
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    return Tuple.Create(udp.Receive(ref remote), info);
                }
                catch (SocketException)
                {
                    return Tuple.Create((byte[])null, info);
                }
            }
        }

        public MT_CMD_A046[] Stored(string deviceID)
        {
            var db = new SQLiteDBComponent();
            db.Init(this.SettingsFile);
            MT_CMD_Data<MT_CMD_A046> trades;
            MimeMex.ReceiveTradeTask.Interface.ReceiveTradeException ex;
            Assert.True(db.OutputData(new MTStdScaleInfo { DeviceID = deviceID }, out trades, out ex));
            return trades.Items;
        }

        public void Dispose()
        {
            this.Task.Stop();
        }
    }

    public class ReceiveTests : IClassFixture<ReceiveTaskFixture>
    {
        private readonly ReceiveTaskFixture _receive;

        public ReceiveTests(ReceiveTaskFixture receive)
        {
            this._receive = receive;
        }

        [Fact]
        public void TradeFromAScaleIsParsedBackedUpSavedAndAcknowledged()
        {
            var result = this._receive.Send(TradeFrame.Build("rl00", 1, 101));

            Assert.True(result.Item1 != null, string.Join(" / ", result.Item2.EventInfo) + result.Item2.ErrorMessage);
            Assert.Equal(6, result.Item1[19]);
            Assert.Equal(101u, BitConverter.ToUInt32(result.Item1, 15));
            Assert.Equal(ErrorCodeEnum.None, result.Item2.ErrorCode);
            Assert.Equal("00-000001-261211-102030-000101000001-000000 -- ", result.Item2.EventInfo[1]);

            var stored = this._receive.Stored("RL00-1").Single(o => o.FlowNo == 101);
            Assert.Equal("APPLES", stored.Details[0].PluName);
            Assert.Equal(15.00m, stored.Total.RealSum);
            var backup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup", "ReceiveTrade", "1.txt");
            Assert.Contains("000101000001", File.ReadAllText(backup));
        }

        [Fact]
        public void SameFrameTwiceIsSavedOnceAcknowledgedTwiceAndMarkedRepeat()
        {
            var frame = TradeFrame.Build("calteria-flow", 3, 202);
            var first = this._receive.Send(frame);
            var second = this._receive.Send(frame);

            Assert.NotNull(first.Item1);
            Assert.NotNull(second.Item1);
            Assert.DoesNotContain("Repeat", first.Item2.EventInfo[1]);
            Assert.EndsWith("Repeat", second.Item2.EventInfo[1]);
            Assert.Single(this._receive.Stored("CalteRia-3"), o => o.FlowNo == 202);
        }

        [Fact]
        public void FrameWithAWrongCrcIsReportedAndNeitherSavedNorAcknowledged()
        {
            var frame = TradeFrame.Build("rl00", 1, 303);
            frame[frame.Length - 1] ^= 0xFF;
            var result = this._receive.Send(frame);

            Assert.Null(result.Item1);
            Assert.Equal(ErrorCodeEnum.UdpCRCError, result.Item2.ErrorCode);
            Assert.DoesNotContain(this._receive.Stored("RL00-1"), o => o.FlowNo == 303);
        }
    }
}
