using System;
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using MimeMex.XmlWCFIO.Core;
using MT.Common.AgentParams;
using MTStdDataExchange;
using MTStdDataExchange.DataOutput;
using MTStdDataExchange.Entity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommonAgent.Tests
{
    /// <summary>
    /// Settings, task files and a WCF client for the tests; ports 3810-3813 on loopback.
    /// </summary>
    public static class TestAgent
    {
        public const int RelayUdpPort = 3810, RelayTcpPort = 3811, TradeUdpPort = 3812;

        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "CommonAgentTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>One settings file per component, named as the host names them.</summary>
        public static string WriteSettings()
        {
            var dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "CommRelayTask.xml"), "<GeneralSettings><Used>true</Used><UDPPort>" + RelayUdpPort
                + "</UDPPort><TCPPort>" + RelayTcpPort + "</TCPPort><TCPMaxConn>20</TCPMaxConn></GeneralSettings>");
            File.WriteAllText(Path.Combine(dir, "ReceiveTradeTask.xml"), "<Settings><GeneralSettings><Used>true</Used><UDPPort>" + TradeUdpPort
                + "</UDPPort></GeneralSettings></Settings>");
            File.WriteAllText(Path.Combine(dir, "XmlWCFIO.xml"), "<GeneralSettings><Used>true</Used></GeneralSettings>");
            return dir;
        }

        public static string ComponentsDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Components"); }
        }

        /// <summary>A task file, its scale list and one command file per given command (null: no command file).</summary>
        public static string WriteTask(string dir, string taskID, string deviceID, MTStdCommand command)
        {
            MTCommonDataOutput.ScaleInfoOutput(Path.Combine(dir, "Scales.xml"), new MT_SCALE_ALL { Items = new[] { new MTStdScaleInfo { DeviceID = deviceID } } });
            if (command != null)
            {
                MTCommonDataOutput.CommandDataOutput(Path.Combine(dir, deviceID + ".xml"), new MT_CMD_ALL { Items = new[] { command } });
            }
            var file = Path.Combine(dir, "Task.xml");
            MTCommonDataOutput.TaskOutput(file, new MT_TASK_ALL { Items = new[] { new MTStdTask { TaskID = taskID, TaskType = 1, DataFile = "Scales" } } });
            return file;
        }

        public static MTStdCommand ReadCommand()
        {
            return new MTStdCommand { CommandID = "C1", CommandText = "MT_CMD_A046", Control = ControlTypeEnum.Load };
        }

        public static IXmlWCFIOServer Connect(Callback callback)
        {
            var factory = new DuplexChannelFactory<IXmlWCFIOServer>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://localhost:3813/XmlWCFIO"));
            var server = factory.CreateChannel();
            server.Connect();
            return server;
        }
    }

    /// <summary>Records each callback as "Kind" with its params.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Callback : AbstractXmlWCFIOCallback
    {
        public readonly BlockingCollection<Tuple<string, CommonAgentTaskParams>> Events = new BlockingCollection<Tuple<string, CommonAgentTaskParams>>();

        public override void StartTask(CommonAgentTaskParams e) { this.Events.Add(Tuple.Create("Start", e)); }

        public override void ExecutingTask(CommonAgentTaskParams e) { this.Events.Add(Tuple.Create("Executing", e)); }

        public override void CompleteTask(CommonAgentTaskParams e) { this.Events.Add(Tuple.Create("Complete", e)); }

        public override void ErrorTask(CommonAgentTaskParams e) { this.Events.Add(Tuple.Create("Error", e)); }

        /// <summary>The next event of that kind, skipping others; fails after 20 s.</summary>
        public CommonAgentTaskParams Next(string kind)
        {
            Tuple<string, CommonAgentTaskParams> item;
            while (this.Events.TryTake(out item, 20000))
            {
                if (item.Item1 == kind) return item.Item2;
            }
            throw new TimeoutException("no " + kind + " callback");
        }
    }
}
