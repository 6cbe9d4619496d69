/*
 * Runs the full host with the components from the Components directory and talks to it as a back
 * office through the WCF client. Tasks are sent inline or as files, and their outcome is read from
 * the Complete and Error callbacks collected by Callback. The host, its client and every task it
 * keeps current are shared by all tests in the class, so checks on the task list look for their
 * own task IDs rather than the whole list.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MimeMex.XmlWCFIO.Core;
using MT.Common.AgentParams;
using MTStdDataExchange.Entity;
using ScaleSim;
using Xunit;

namespace CommonAgent.Tests
{
    /// <summary>The host with its real components, and a back-office client connected to its Xml WCF IO.</summary>
    public sealed class AgentFixture : IDisposable
    {
        /// <summary>
        /// WriteSettings gives the host a fresh settings directory, and with it a new database
        /// file.
        /// </summary>
        public readonly CommonAgentHost Host = new CommonAgentHost(TestAgent.ComponentsDir, TestAgent.WriteSettings(), new StringWriter());
        public readonly Callback Callback = new Callback();
        public readonly IXmlWCFIOServer Server;

        public AgentFixture()
        {
            this.Host.Load();
            this.Host.Start();
            // All three component ports must be bound before the client connects and the tests
            // start sending.
            TestAgent.WaitUntilBound(TestAgent.RelayUdpPort, TestAgent.RelayTcpPort, TestAgent.TradeUdpPort);
            this.Server = TestAgent.Connect(this.Callback);
        }

        public void Dispose()
        {
            this.Host.Stop();
        }
    }

    public class WcfTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture _agent;

        public WcfTests(AgentFixture agent)
        {
            this._agent = agent;
        }

        /// <summary>A task of the Comm Relay Task, whose Execute does nothing: it stays current.</summary>
        private void StartIdleTask(string taskID)
        {
            // Task type 2 with device D1 and no command file, written into fresh directories on
            // each call.
            this._agent.Server.ExecuteInFile(taskID, TestAgent.WriteTask(TestAgent.NewDir(), taskID, "D1", null, 2), Path.Combine(TestAgent.NewDir(), "Task.xml"));
        }

        [Fact]
        public void ExecuteInStringReturnsTheScaleTradesInCompleteTask()
        {
            using (var scale = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var frame = TradeFrame.Build("rl00", 1, 606);
                scale.Client.ReceiveTimeout = 5000;
                scale.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, TestAgent.TradeUdpPort));
                var remote = new IPEndPoint(IPAddress.Any, 0);
                // Waiting for the acknowledgement ensures flow 606 is handled before the task asks
                // for it.
                scale.Receive(ref remote);
            }

            // The whole task, with scale RL00-1 and Load command L1, travels as one XML string.
            this._agent.Server.ExecuteInString("S1", "<MT_TASK_ALL><MTTASK><TASKID>S1</TASKID><TASKTYPE>1</TASKTYPE><MT_SCALE_ALL><MTSCALEINFO>"
                + "<DEVICEID>RL00-1</DEVICEID><MT_CMD_ALL><MTCOMMAND><COMMANDID>L1</COMMANDID><COMMANDTEXT>MT_CMD_A046</COMMANDTEXT>"
                + "<CONTROL>Load</CONTROL></MTCOMMAND></MT_CMD_ALL></MTSCALEINFO></MT_SCALE_ALL></MTTASK></MT_TASK_ALL>");

            var complete = this._agent.Callback.Next("Complete");
            Assert.Equal("S1", complete.TaskID);
            Assert.Equal("S1", complete.TaskResult.Tasks.Items.Single().TaskID);
            Assert.Equal(1, complete.TaskResult.Results.Items.Single().Result.Single().Succeed);
            // The loaded trades come back keyed by command ID L1.
            Assert.Equal(606u, complete.TaskResult.Data["L1"].Items.Cast<MT_CMD_A046>().Single().FlowNo);
            // After completion no subdirectory may remain under the base directory's Data folder.
            Assert.Empty(Directory.GetDirectories(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data")));
        }

        [Fact]
        public void MissingInputFileGivesErrorTask()
        {
            // The input path lies in a fresh empty directory, so no task file exists there.
            this._agent.Server.ExecuteInFile("M1", Path.Combine(TestAgent.NewDir(), "Task.xml"), Path.Combine(TestAgent.NewDir(), "Task.xml"));

            var error = this._agent.Callback.Next("Error");
            Assert.Equal("M1", error.TaskID);
            Assert.Equal(ErrorCodeEnum.InputDataInvalidOrEmpty, error.ErrorCode);
        }

        [Fact]
        public void TaskIDThatIsAlreadyRunningGivesTaskNameExist()
        {
            this.StartIdleTask("X1");
            // X1 is still current from the line above, so this second start must fail.
            this.StartIdleTask("X1");

            var error = this._agent.Callback.Next("Error");
            Assert.Equal("X1", error.TaskID);
            Assert.Equal(ErrorCodeEnum.TaskNameExist, error.ErrorCode);
        }

        [Fact]
        public void TerminateRemovesTheTaskOrWithoutIDTheFirstOne()
        {
            this.StartIdleTask("Y1");
            this.StartIdleTask("Y2");
            // Idle tasks from earlier tests may still be current, hence a subset check rather than
            // equality.
            Assert.Subset(this._agent.Server.GetTasks().Select(o => o.TaskID).ToHashSet(), new[] { "Y1", "Y2" }.ToHashSet());

            this._agent.Server.Terminate("Y2");
            Assert.DoesNotContain("Y2", this._agent.Server.GetTasks().Select(o => o.TaskID));

            var first = this._agent.Server.GetTasks().First().TaskID;
            // A null ID terminates the first task GetTasks lists, whatever its ID.
            this._agent.Server.Terminate(null);
            Assert.DoesNotContain(first, this._agent.Server.GetTasks().Select(o => o.TaskID));
        }
    }
}
