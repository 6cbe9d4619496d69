/*
 * Loads task and IO components from the components folder through MEF, starts and stops them,
 * writes their events to the output and carries tasks between them. A task comes in when an IO
 * component raises OnStartTask. IOStartTask then runs it on the task component whose ModuleType
 * matches its TaskType, one task per component at a time. That component's progress goes back out
 * through this host's events, which every IO component subscribed to in SetCommonAgent. Load must
 * run before Start and Stop, because only Join, called from Load, fills the _names table that
 * Start and Stop walk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using MT.Common.AgentInterface;
using MT.Common.AgentInterface.CommonAgent;
using MT.Common.AgentInterface.IOComponent;
using MT.Common.AgentInterface.TaskComponent;
using MT.Common.AgentParams;

namespace CommonAgent
{
    /// <summary>
    /// Loads the task and IO components, starts them, reports their events and runs the tasks the IO components hand in.
    /// </summary>
    public class CommonAgentHost : ICommonAgent
    {
        private readonly string _componentsDir;
        private readonly string _settingsDir;
        private readonly TextWriter _out;
        /// <summary>
        /// Maps each loaded component to its ModuleName. Its keys are the components Start and Stop
        /// visit, and Write uses it for labels, where any sender not in it is shown as "Common
        /// Agent".
        /// </summary>
        private readonly Dictionary<object, string> _names = new Dictionary<object, string>();

        [ImportMany(typeof(ITaskComponent))]
        public Lazy<ITaskComponent, IDictionary<string, object>>[] TaskComponents { get; set; }

        [ImportMany(typeof(IIOComponent))]
        public Lazy<IIOComponent, IDictionary<string, object>>[] IOComponents { get; set; }

        public event CommonAgentTaskEvent StartTask;
        public event CommonAgentTaskEvent ExecutingTask;
        public event CommonAgentTaskEvent ErrorTask;
        public event CommonAgentTaskEvent OutputTask;
        public event CommonAgentTaskEvent CompleteTask;
        public event CommonAgentIOEvent TaskWaiting;

        public CommonAgentHost(string componentsDir, string settingsDir, TextWriter output)
        {
            this._componentsDir = componentsDir;
            this._settingsDir = settingsDir;
            // Components write from their start threads, task threads and thread-pool threads, so
            // the writer is wrapped to serialize WriteLine calls.
            this._out = TextWriter.Synchronized(output);
        }

        public void Load()
        {
            // Fills TaskComponents and IOComponents from the assemblies in the folder; the
            // container itself is not kept.
            new CompositionContainer(new DirectoryCatalog(this._componentsDir)).SatisfyImportsOnce(this);

            foreach (var task in this.TaskComponents)
            {
                // Reading task.Value creates the component instance, and Join records its name
                // before any of its events can be written.
                this.Join(task.Value, task.Metadata);
                task.Value.OnStartTask += (s, e) => this.Raise(this.StartTask, e);
                task.Value.OnTaskExecuting += (s, e) => this.Raise(this.ExecutingTask, e);
                task.Value.OnTaskError += (s, e, ex) =>
                {
                    this.Write(s, "task " + e.TaskID + " error " + e.ErrorCode + ": " + e.ErrorMessage);
                    this.Raise(this.ErrorTask, e);
                };
                // A task's completion reaches the IO components as OutputTask; CompleteTask comes
                // only from an IO component's OnCompleteTask, after it has dealt with the output.
                task.Value.OnTaskComplete += (s, e) =>
                {
                    this.Write(s, "task " + e.TaskID + " complete");
                    this.Raise(this.OutputTask, e);
                };
            }

            foreach (var io in this.IOComponents)
            {
                this.Join(io.Value, io.Metadata);
                // Subscribes the IO component to all six host events, so every IO component
                // receives the progress of every task from every task component.
                io.Value.SetCommonAgent(this);
                io.Value.OnStartTask += this.IOStartTask;
                // Raised inside the IO component's OutputTask handler, which holds its lock: passed on from another thread.
                io.Value.OnCompleteTask += (s, e) => ThreadPool.QueueUserWorkItem(o => this.Raise(this.CompleteTask, e));
            }
        }

        public void Start()
        {
            // Components start one after another, because OnOwnThread waits for each thread. An
            // Init or Start that throws is written out, and the next component still starts.
            foreach (var component in this._names.Keys.Cast<IComponent>())
            {
                this.OnOwnThread(component, "start", () =>
                {
                    // The settings file is the ModuleName without spaces plus ".xml", for example
                    // "Receive Trade Task" gives Settings/ReceiveTradeTask.xml.
                    component.Init(Path.Combine(this._settingsDir, this._names[component].Replace(" ", "") + ".xml"));
                    component.Start();
                });
            }
        }

        public void Stop()
        {
            foreach (var component in this._names.Keys.Cast<IComponent>())
            {
                this.OnOwnThread(component, "stop", component.Stop);
            }
        }

        /// <summary>
        /// Runs a component's start or stop on a thread of its own and waits for it: under Mono, opening and closing
        /// a WCF ServiceHost leaves an ambient TransactionScope on the calling thread, which would catch later database work.
        /// </summary>
        private void OnOwnThread(IComponent component, string what, Action action)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // Only the exception message is written; the failure is not passed on to the
                    // caller of Start or Stop.
                    this.Write(component, what + " failed: " + ex.Message);
                }
            });
            // Join blocks until the action ends, so the thread, and any state it left behind, is
            // gone before the next component is handled.
            thread.Start();
            thread.Join();
        }

        private void Join(IComponent component, IDictionary<string, object> metadata)
        {
            // Every exported component needs ModuleName metadata; without it the indexer throws
            // KeyNotFoundException and Load stops.
            this._names[component] = metadata["ModuleName"].ToString();
            component.OnStart += (s, e) => this.Write(s, "started");
            component.OnStop += (s, e) => this.Write(s, "stopped");
            // For example, EventInfo ["a","b"] with ErrorCode None gives "info: a | b"; a null
            // EventInfo gives "info: ".
            component.OnInfo += (s, e) => this.Write(s, "info: " + string.Join(" | ", e.EventInfo ?? new List<string>())
                + (e.ErrorCode == ErrorCodeEnum.None ? "" : " " + e.ErrorCode + ": " + e.ErrorMessage));
            component.OnError += (s, e, ex) => this.Write(s, "error " + e.ErrorCode + ": " + e.ErrorMessage);
        }

        /// <summary>
        /// Runs the task on the task component of its TaskType, on its own thread; it waits while that component runs another.
        /// </summary>
        private void IOStartTask(object sender, CommonAgentIOParams e)
        {
            new Thread(() =>
            {
                // Compares the ModuleType metadata as text with the decimal text of the integer
                // TaskType, so TaskType 3 matches ModuleType "3". The first match wins.
                var task = this.TaskComponents.FirstOrDefault(o => o.Metadata["ModuleType"].ToString() == e.TaskType.ToString());
                if (task == null)
                {
                    this.Raise(this.ErrorTask, new CommonAgentTaskParams
                    {
                        TaskID = e.TaskID,
                        TaskType = e.TaskType,
                        TaskStatus = TaskStatusEnum.Error,
                        ErrorCode = ErrorCodeEnum.OperationError,
                        ErrorMessage = "No task component of TaskType " + e.TaskType
                    });
                    return;
                }
                // The component instance is the lock. If it is free, the task runs at once;
                // otherwise TaskWaiting reports Waiting on the same params object, and the thread
                // then blocks until the running task ends.
                if (!Monitor.TryEnter(task.Value))
                {
                    e.TaskStatus = TaskStatusEnum.Waiting;
                    this.Raise(this.TaskWaiting, e);
                    Monitor.Enter(task.Value);
                }
                try
                {
                    task.Value.Execute(e);
                }
                finally
                {
                    // Releases the lock even when Execute throws, so the next waiting task can
                    // proceed.
                    Monitor.Exit(task.Value);
                }
            }).Start();
        }

        private void Raise(CommonAgentTaskEvent handler, CommonAgentTaskParams e)
        {
            // Handlers run synchronously on the raising thread: a task thread, or a pool thread
            // for CompleteTask.
            if (handler != null) handler(this, e);
        }

        private void Raise(CommonAgentIOEvent handler, CommonAgentIOParams e)
        {
            if (handler != null) handler(this, e);
        }

        private void Write(object component, string text)
        {
            string name;
            // A line looks like "12:30:05 [Common Agent] text", with the component's ModuleName in
            // the brackets.
            this._out.WriteLine("{0:HH:mm:ss} [{1}] {2}", DateTime.Now, this._names.TryGetValue(component, out name) ? name : "Common Agent", text);
        }
    }
}
