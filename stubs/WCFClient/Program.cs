// Stand-in for a back-office system (a peer program): hands a task to the agent's Xml WCF IO and prints each callback.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using MimeMex.XmlWCFIO.Core;
using MT.Common.AgentParams;
using MTStdDataExchange.Entity;

namespace WCFClient
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal class PrintingCallback : AbstractXmlWCFIOCallback
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public override void StartTask(CommonAgentTaskParams e) { Print("StartTask", e); }

        public override void ExecutingTask(CommonAgentTaskParams e) { Print("ExecutingTask", e); }

        public override void CompleteTask(CommonAgentTaskParams e) { Print("CompleteTask", e); this.Done.Set(); }

        public override void ErrorTask(CommonAgentTaskParams e) { Print("ErrorTask", e); this.Done.Set(); }

        public override void TaskWaiting(CommonAgentIOParams e) { Console.WriteLine("TaskWaiting {0} {1}", e.TaskID, e.TaskStatus); }

        private static void Print(string callback, CommonAgentTaskParams e)
        {
            Console.WriteLine("{0} {1} status={2} scale={3} command={4} total={5} succeed={6} failed={7} error={8} {9}", callback, e.TaskID,
                e.TaskStatus, e.ScaleID, e.CommandID, e.Total, e.Succeed, e.Failed, e.ErrorCode, e.ErrorMessage);
            if (e.TaskResult == null || e.TaskResult.Data == null) return;
            foreach (var command in e.TaskResult.Data)
            {
                var items = command.Value.Items ?? new IMTStdData[0];
                Console.WriteLine("  data of command {0}: {1} trade(s)", command.Key, items.Length);
                foreach (var trade in items.OfType<MT_CMD_A046>())
                {
                    Console.WriteLine("    scale {0} ticket {1} flow {2}", trade.ScaleNo, trade.TicketNo, trade.FlowNo);
                }
            }
        }
    }

    internal static class Program
    {
        private const string Usage = @"WCFClient <endpoint> file <taskID> <input task file> <output task file>
WCFClient <endpoint> string <taskID> <task XML file>
WCFClient <endpoint> tasks
WCFClient <endpoint> terminate [taskID]
  endpoint: the agent's, e.g. net.tcp://localhost:3803/XmlWCFIO";

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            var callback = new PrintingCallback();
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 64 * 1024 * 1024 };
            var server = new DuplexChannelFactory<IXmlWCFIOServer>(new InstanceContext(callback), binding, new EndpointAddress(args[0])).CreateChannel();
            server.Connect();
            return Run(server, callback, args);
        }

        private static int Run(IXmlWCFIOServer server, PrintingCallback callback, string[] args)
        {
            switch (args[1])
            {
                case "file":
                    server.ExecuteInFile(args[2], Path.GetFullPath(args[3]), Path.GetFullPath(args[4]));
                    break;
                case "string":
                    server.ExecuteInString(args[2], File.ReadAllText(args[3]));
                    break;
                case "tasks":
                    foreach (var task in server.GetTasks())
                    {
                        Console.WriteLine("task {0} type {1} status {2} input {3}", task.TaskID, task.TaskType, task.TaskStatus, task.InputFilePath);
                    }
                    return 0;
                case "terminate":
                    server.Terminate(args.Length > 2 ? args[2] : null);
                    Console.WriteLine("terminated");
                    return 0;
                default:
                    Console.WriteLine(Usage);
                    return 2;
            }
            if (!callback.Done.WaitOne(30000))
            {
                Console.WriteLine("no CompleteTask or ErrorTask within 30 s");
                return 1;
            }
            return 0;
        }
    }
}
