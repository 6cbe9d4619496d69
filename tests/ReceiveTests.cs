/*
 * Drives the Receive Trade Task end to end over loopback UDP. A shared fixture initialises and
 * starts one task instance from a fresh settings file. Each test sends built trade frames, checks
 * the acknowledgement bytes and the info event, and reads the SQLite store back through a second
 * database component opened on the same settings. xUnit hands one fixture to every test in the
 * class, so the task, its event queue and its database are shared, and each test uses its own flow
 * number (101, 202, 303, 404) or device ID to find its rows. The last two tests call Execute
 * directly and read the task's output XML files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MimeMex.ReceiveTradeTask.SQLite;
using MT.Common.AgentParams;
using MTStdDataExchange;
using MTStdDataExchange.DataInput;
using MTStdDataExchange.DataOutput;
using MTStdDataExchange.Entity;
using ScaleSim;
using Xunit;

namespace CommonAgent.Tests
{
    /// <summary>The Receive Trade Task as the host starts it, listening on loopback with its database plug-in.</summary>
    public sealed class ReceiveTaskFixture : IDisposable
    {
        public readonly MimeMex.ReceiveTradeTask.ReceiveTradeTask Task = new MimeMex.ReceiveTradeTask.ReceiveTradeTask();
        /// <summary>
        /// Filled by the OnInfo handler; Send takes exactly one item for each frame it sends.
        /// </summary>
        public readonly BlockingCollection<CommonAgentRunParams> Infos = new BlockingCollection<CommonAgentRunParams>();
        /// <summary>
        /// WriteSettings makes a new directory with the database file inside it, so each fixture
        /// starts on an empty store.
        /// </summary>
        public readonly string SettingsFile = Path.Combine(TestAgent.WriteSettings(), "ReceiveTradeTask.xml");

        public ReceiveTaskFixture()
        {
            // Hooked before Init and Start, so every info the task raises from then on lands in
            // Infos.
            this.Task.OnInfo += (s, e) => this.Infos.Add(e);
            this.Task.Init(this.SettingsFile);
            this.Task.Start();
            // Start can return before the UDP port is bound; without this wait the first Send
            // could reach a port nobody listens on yet.
            TestAgent.WaitUntilBound(TestAgent.TradeUdpPort);
        }

        /// <summary>Sends the frame from a new UDP port; returns the acknowledgement (null: none) and the info it raised.</summary>
        public Tuple<byte[], CommonAgentRunParams> Send(byte[] frame)
        {
            // Port 0 gives each call its own ephemeral port, so an acknowledgement can only come
            // back to this call's socket.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // An acknowledgement gets 1.5 s after the info; past that Receive throws
                // SocketException and the result carries null.
                udp.Client.ReceiveTimeout = 1500;
                udp.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, TestAgent.TradeUdpPort));
                CommonAgentRunParams info;
                // The info is awaited first, for up to 10 s, and then the reply, which waits in
                // the socket buffer meanwhile.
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

        /// <summary>
        /// Reads every trade stored for the device through a separate SQLiteDBComponent initialised
        /// from the same settings file, and so on the same database file; the assert fails if
        /// OutputData reports failure.
        /// </summary>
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
            // Kind rl00, scale 1, flow 101; the trade is then looked up under device ID RL00-1.
            var result = this._receive.Send(TradeFrame.Build("rl00", 1, 101));

            Assert.True(result.Item1 != null, string.Join(" / ", result.Item2.EventInfo) + result.Item2.ErrorMessage);
            // Same offsets as ScaleParseTests reads: the flow number is the UInt32 at 15, and byte
            // 19, right after it, is expected to be 6.
            Assert.Equal(6, result.Item1[19]);
            Assert.Equal(101u, BitConverter.ToUInt32(result.Item1, 15));
            Assert.Equal(ErrorCodeEnum.None, result.Item2.ErrorCode);
            Assert.Equal("00-000001-261211-102030-000101000001-000000 -- ", result.Item2.EventInfo[1]);

            // Single fails if flow 101 is missing or stored twice.
            var stored = this._receive.Stored("RL00-1").Single(o => o.FlowNo == 101);
            Assert.Equal("APPLES", stored.Details[0].PluName);
            Assert.Equal(15.00m, stored.Total.RealSum);
            // The backup is read from the test run's base directory, not from the settings
            // directory.
            var backup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup", "ReceiveTrade", "1.txt");
            Assert.Contains("000101000001", File.ReadAllText(backup));
        }

        [Fact]
        public void SameFrameTwiceIsSavedOnceAcknowledgedTwiceAndMarkedRepeat()
        {
            var frame = TradeFrame.Build("calteria-flow", 3, 202);
            var first = this._receive.Send(frame);
            // The same bytes again, flow 202 included: both sends must be acknowledged, the second
            // info must end in Repeat, and the store must keep one row.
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
            // Flipping every bit of the last byte breaks the checksum while the rest of the frame
            // stays as built.
            frame[frame.Length - 1] ^= 0xFF;
            var result = this._receive.Send(frame);

            // No acknowledgement means Send hit its 1.5 s receive timeout.
            Assert.Null(result.Item1);
            Assert.Equal(ErrorCodeEnum.UdpCRCError, result.Item2.ErrorCode);
            Assert.DoesNotContain(this._receive.Stored("RL00-1"), o => o.FlowNo == 303);
        }
    
        [Fact]
        public void ReadTaskWritesOutTheSavedTradesAndDeleteTaskRemovesThem()
        {
            // Stores flow 404 for device I15-2 first, so the read task has at least this trade to
            // write out.
            Assert.NotNull(this._receive.Send(TradeFrame.Build("i15-new-flow", 2, 404)).Item1);
            var completed = new List<CommonAgentTaskParams>();
            // Handlers added to the shared task are never removed; this list only sees tasks that
            // complete after this line.
            this._receive.Task.OnTaskComplete += (s, e) => completed.Add(e);

            var read = Path.Combine(TestAgent.NewDir(), "Out", "Task.xml");
            // Task type 1 with Load command C1 for I15-2; the asserts below read the output at
            // once, so they rely on Execute having finished when it returns.
            this._receive.Task.Execute(new CommonAgentIOParams { TaskID = "R1", TaskType = 1, OutputFilePath = read,
                InputFilePath = TestAgent.WriteTask(TestAgent.NewDir(), "R1", "I15-2", TestAgent.ReadCommand()) });

            var outDir = Path.GetDirectoryName(read);
            // Scales_result.xml lands beside the output task file; its single result names,
            // through MTDataGuid, the XML file that holds the trades.
            var result = MTCommonDataInput.ResultInput(Path.Combine(outDir, "Scales_result.xml")).Items.Single().Result.Single();
            var trades = MTStdDataInput.DataInput<MT_CMD_A046>(Path.Combine(outDir, result.MTDataGuid + ".xml")).Items;
            Assert.Contains(trades, o => o.FlowNo == 404);
            Assert.Equal(trades.Length, result.Total);
            Assert.Equal(trades.Length, result.Succeed);
            Assert.Equal("R1", MTCommonDataInput.TaskInput(read).Items.Single().TaskID);

            var deleteDir = TestAgent.NewDir();
            // Sends back exactly the trades just read, written as trades.xml beside the task file
            // and linked by MTDataGuid; afterwards the test expects no trade left for I15-2.
            var delete = new MTStdCommand { CommandID = "C2", CommandText = "MT_CMD_A046", Control = ControlTypeEnum.Add, MTDataGuid = "trades" };
            MTStdDataOutput.DataOutput(Path.Combine(deleteDir, "trades.xml"), new MT_CMD_Data<MT_CMD_A046> { Items = trades });
            this._receive.Task.Execute(new CommonAgentIOParams { TaskID = "D1", TaskType = 1, OutputFilePath = Path.Combine(deleteDir, "Out", "Task.xml"),
                InputFilePath = TestAgent.WriteTask(deleteDir, "D1", "I15-2", delete) });

            // Both tasks must complete once each, in this order.
            Assert.Equal(new[] { "R1", "D1" }, completed.Select(o => o.TaskID));
            Assert.Empty(this._receive.Stored("I15-2"));
        }

        [Fact]
        public void TwoReadCommandsOfOneKindForAScaleAreReadOnce()
        {
            var completed = new List<CommonAgentTaskParams>();
            this._receive.Task.OnTaskComplete += (s, e) => completed.Add(e);
            var dir = TestAgent.NewDir();
            // A null command makes WriteTask write no command file, so the one below, with C1 and
            // C2 both loading MT_CMD_A046, is the only one.
            var task = TestAgent.WriteTask(dir, "R2", "RL00-1", null);
            var second = new MTStdCommand { CommandID = "C2", CommandText = "MT_CMD_A046", Control = ControlTypeEnum.Load };
            MTCommonDataOutput.CommandDataOutput(Path.Combine(dir, "RL00-1.xml"), new MT_CMD_ALL { Items = new[] { TestAgent.ReadCommand(), second } });

            var read = Path.Combine(dir, "Out", "Task.xml");
            this._receive.Task.Execute(new CommonAgentIOParams { TaskID = "R2", TaskType = 1, OutputFilePath = read, InputFilePath = task });

            Assert.Equal(new[] { "R2" }, completed.Select(o => o.TaskID));
            // Only C1 gets a result: a second command of the same kind for the same scale is not
            // read again.
            Assert.Equal("C1", MTCommonDataInput.ResultInput(Path.Combine(dir, "Out", "Scales_result.xml")).Items.Single().Result.Single().CommandID);
        }
    }
}
