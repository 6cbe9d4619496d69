/*
 * Starts a whole agent host from a components folder and a settings file, with its log lines going
 * to a StringWriter. It waits until the relay and trade ports are bound, then checks that each
 * task component wrote its start line. Next it runs one file task through the WCF IO endpoint and
 * reads the callbacks in the order they arrive: start, executing, complete. The host is stopped in
 * the finally block even when an assertion fails, and the stop line is checked only after that.
 */
using System;
using System.IO;
using MT.Common.AgentParams;
using Xunit;

namespace CommonAgent.Tests
{
    public class HostTests
    {
        [Fact]
        public void HostRunsATaskFromTheIOComponentOnTheTaskComponentOfItsTypeAndReportsItsCompletion()
        {
            var output = new StringWriter();
            var host = new CommonAgentHost(TestAgent.ComponentsDir, TestAgent.WriteSettings(), output);
            host.Load();
            host.Start();
            try
            {
                TestAgent.WaitUntilBound(TestAgent.RelayUdpPort, TestAgent.RelayTcpPort, TestAgent.TradeUdpPort);
                Assert.Contains("[Comm Relay Task] started", output.ToString());
                Assert.Contains("[Receive Trade Task] started", output.ToString());
                Assert.Contains("[Xml WCF IO] started", output.ToString());

                var callback = new Callback();
                var server = TestAgent.Connect(callback);
                var dir = TestAgent.NewDir();
                // No command file for the scale: the task reports it and still completes.
                var task = TestAgent.WriteTask(dir, "T1", "D1", null);
                server.ExecuteInFile("T1", task, Path.Combine(dir, "Out", "Task.xml"));

                Assert.Equal("T1", callback.Next("Start").TaskID);
                // Because the task names no command file, the problem shows up as ErrorInputFile
                // on the executing callback for scale D1, not as an ErrorTask callback.
                var executing = callback.Next("Executing");
                Assert.Equal(ErrorCodeEnum.ErrorInputFile, executing.ErrorCode);
                Assert.Equal("D1", executing.ScaleID);
                Assert.Equal(TaskStatusEnum.Completed, callback.Next("Complete").TaskStatus);
                // The output task file is expected to be written even though the scale's part
                // failed.
                Assert.True(File.Exists(Path.Combine(dir, "Out", "Task.xml")));
            }
            finally
            {
                host.Stop();
            }
            // The output is read after Stop returns, so the stop line must already have been
            // written by then.
            Assert.Contains("[Receive Trade Task] stopped", output.ToString());
        }
    }
}
