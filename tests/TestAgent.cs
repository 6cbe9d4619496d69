/*
 * Shared helpers for the tests: fixed loopback ports, fresh temp directories, and settings files
 * that point every component at those ports and at a SQLite file in its own directory. They also
 * write task and command files in the MTStdDataExchange layout and open a duplex WCF client to the
 * host's XmlWCFIO service on port 3813. Callback collects the service's task callbacks under a
 * lock, so a test thread can block in Next until one of a given kind arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net.NetworkInformation;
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
        /// <summary>
        /// The fixtures bind overlapping fixed ports, which is why the assembly attribute above
        /// stops test classes from running side by side; the WCF endpoint's 3813 is written
        /// straight into Connect's address.
        /// </summary>
        public const int RelayUdpPort = 3810, RelayTcpPort = 3811, TradeUdpPort = 3812;

        /// <summary>Waits until each port is bound (UDP or TCP): the components bind theirs on threads of their own.</summary>
        public static void WaitUntilBound(params int[] ports)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // Polls for up to 10 s; a port counts as bound when it shows as a UDP listener or as a
            // TCP socket in Listen state.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // Mono counts TIME_WAIT sockets among the TCP listeners: only those in Listen state.
                var bound = properties.GetActiveUdpListeners().Select(o => o.Port).Concat(properties.GetActiveTcpConnections()
                    .Where(o => o.State == TcpState.Listen).Select(o => o.LocalEndPoint.Port)).ToList();
                // The wait ends only once every requested port is in the combined list.
                return ports.All(bound.Contains);
            }, 10000), "ports not bound: " + string.Join(", ", ports));
        }

        public static string NewDir()
        {
            // A new GUID per call keeps directories of separate calls and test runs apart.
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
            // The database file sits in the new directory, so each call yields its own empty
            // store.
            File.WriteAllText(Path.Combine(dir, "ReceiveTradeTask.xml"), "<Settings><GeneralSettings><Used>true</Used><UDPPort>" + TradeUdpPort
                + "</UDPPort></GeneralSettings><SQLiteSettings><Used>true</Used><DatabaseFile>" + Path.Combine(dir, "Trade.db")
                + "</DatabaseFile></SQLiteSettings></Settings>");
            File.WriteAllText(Path.Combine(dir, "XmlWCFIO.xml"), "<GeneralSettings><Used>true</Used></GeneralSettings>");
            return dir;
        }

        public static string ComponentsDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Components"); }
        }

        /// <summary>A task file, its scale list and one command file per given command (null: no command file).</summary>
        public static string WriteTask(string dir, string taskID, string deviceID, MTStdCommand command, int taskType = 1)
        {
            // Scales.xml holds the one device even when no command file is written.
            MTCommonDataOutput.ScaleInfoOutput(Path.Combine(dir, "Scales.xml"), new MT_SCALE_ALL { Items = new[] { new MTStdScaleInfo { DeviceID = deviceID } } });
            if (command != null)
            {
                // The command file is named after the device ID, as RL00-1.xml for RL00-1.
                MTCommonDataOutput.CommandDataOutput(Path.Combine(dir, deviceID + ".xml"), new MT_CMD_ALL { Items = new[] { command } });
            }
            var file = Path.Combine(dir, "Task.xml");
            // The task's DataFile is Scales, the name of the scale list written above without its
            // extension; taskType defaults to 1.
            MTCommonDataOutput.TaskOutput(file, new MT_TASK_ALL { Items = new[] { new MTStdTask { TaskID = taskID, TaskType = taskType, DataFile = "Scales" } } });
            return file;
        }

        public static MTStdCommand ReadCommand()
        {
            return new MTStdCommand { CommandID = "C1", CommandText = "MT_CMD_A046", Control = ControlTypeEnum.Load };
        }

        public static IXmlWCFIOServer Connect(Callback callback)
        {
            // 1 << 24 raises the largest accepted message to 16,777,216 bytes.
            var factory = new DuplexChannelFactory<IXmlWCFIOServer>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 1 << 24 },
                new EndpointAddress("net.tcp://localhost:3813/XmlWCFIO"));
            // Under Mono, creating the channel leaves an ambient TransactionScope on the thread: not on the test's.
            IXmlWCFIOServer server = null;
            var thread = new Thread(() => server = factory.CreateChannel());
            thread.Start();
            thread.Join();
            // The service's Connect is called from the test's thread once the channel exists.
            server.Connect();
            return server;
        }
    }

    /// <summary>Records each callback by kind; callbacks may arrive in any order.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Callback : AbstractXmlWCFIOCallback
    {
        /// <summary>
        /// Multiple concurrency lets callbacks run at the same time, hence the lock in Add and
        /// Next.
        /// </summary>
        private readonly List<Tuple<string, CommonAgentTaskParams>> _events = new List<Tuple<string, CommonAgentTaskParams>>();

        public override void StartTask(CommonAgentTaskParams e) { this.Add("Start", e); }

        public override void ExecutingTask(CommonAgentTaskParams e) { this.Add("Executing", e); }

        public override void CompleteTask(CommonAgentTaskParams e) { this.Add("Complete", e); }

        public override void ErrorTask(CommonAgentTaskParams e) { this.Add("Error", e); }

        /// <summary>
        /// PulseAll wakes every thread waiting in Next, and each rescans the list for its own kind.
        /// </summary>
        private void Add(string kind, CommonAgentTaskParams e)
        {
            lock (this._events)
            {
                this._events.Add(Tuple.Create(kind, e));
                Monitor.PulseAll(this._events);
            }
        }

        /// <summary>Takes the first event of that kind; fails after 20 s.</summary>
        public CommonAgentTaskParams Next(string kind)
        {
            lock (this._events)
            {
                // The deadline is fixed once, so wake-ups for other kinds do not extend the 20 s.
                var until = DateTime.Now.AddSeconds(20);
                while (true)
                {
                    var item = this._events.FirstOrDefault(o => o.Item1 == kind);
                    if (item != null)
                    {
                        // Removing the event makes a second Next of the same kind wait for a new
                        // one; events of other kinds stay for later calls.
                        this._events.Remove(item);
                        return item.Item2;
                    }
                    // The deadline check comes first because Monitor.Wait rejects a negative
                    // timeout; Wait returning false also ends in TimeoutException.
                    if (DateTime.Now > until || !Monitor.Wait(this._events, until - DateTime.Now)) throw new TimeoutException("no " + kind + " callback");
                }
            }
        }
    }
}
