/*
 * Hosts a WCF service and tracks the tasks that clients submit through it, passing each task's
 * progress from the agent back to the clients. WCFServer raises OnExecute, OnGetTasks and
 * OnTerminate for client requests, and their handlers keep the shared _CurrentTasks dictionary
 * keyed by TaskID. The protected CommonAgent* overrides update the stored entry and broadcast the
 * matching event. Every handler that reads or changes the dictionary goes through _waitHandle.
 * Init must run before Start, because Start relies on the ConfigFile and Used values that Init
 * sets. When a byte-file task completes, its result files are read into the event and its cache
 * folder under Data is deleted.
 */
using MT.Common.AgentInterface.IOComponent;
using MimeMex.XmlWCFIO.Core;
using MimeMex.XmlWCFIO.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using MT.Framework.Configuration;
using MT.Common.AgentParams;
using MT.Common.AgentInterface.CommonAgent;
using System.ServiceModel.Description;
using MTStdDataExchange.Entity;
using System.IO;
using MTStdDataExchange.DataInput;
using System.Reflection;

namespace MimeMex.XmlWCFIO.WCFService
{
    /// <summary>
    /// 处理XML文件，通过WCF通讯
    /// </summary>
    /// <remarks>通过IXmlWCFIO进行通讯，数据文件由客户端从WCF服务器获取</remarks>
    [Export(typeof(IIOComponent))]
    [ExportMetadata("ModuleType", "Xml WCF")]
    [ExportMetadata("ModuleName", "Xml WCF IO")]
    [ExportMetadata("ModuleID", "69A0ACCA-D565-4D66-BA3C-832B330D7D89")]
    public class XmlWCFIO : AbstractIOComponent
    {
        #region 成员变量
        /// <summary>
        /// Opened in Start and closed in Stop. If opening fails, Start aborts it instead.
        /// </summary>
        private ServiceHost _ServiceHost = null;

        /// <summary>
        /// Wcf服务器
        /// </summary>
        private WCFServer _WCFServer = null;

        //当前任务
        private Dictionary<string, CommonAgentIOParams> _CurrentTasks = null;

        //多线程访问当前任务 (AutoResetEvent: WaitOne takes the handle and resets it in one step)
        private AutoResetEvent _waitHandle = null;
        #endregion

        #region 构造函数
        public XmlWCFIO()
        {
            // The handle starts signaled, so the first WaitOne passes at once. After that, each
            // WaitOne and its Set in a finally block work as a lock around _CurrentTasks and admit
            // one thread at a time.
            this._waitHandle = new AutoResetEvent(true);

            // A single WCFServer object handles all client requests. Its events are wired once
            // here, so they stay hooked across a Stop and a later Start.
            this._WCFServer = new WCFServer();
            this._WCFServer.OnError += new WCFServer.ErrorEvent(_WCFServer_OnError);
            this._WCFServer.OnExecute += new WCFServer.ExecuteEvent(_WCFServer_OnExecute);
            this._WCFServer.OnGetTasks += new WCFServer.GetTasksEvent(_WCFServer_OnGetTasks);
            this._WCFServer.OnTerminate += new WCFServer.TerminateEvent(_WCFServer_OnTerminate);
        }
        #endregion

        #region WCF事件
        /// <summary>
        /// Stops tracking a task when a client asks. No event is broadcast. Later agent callbacks
        /// for that ID find no entry and are ignored.
        /// </summary>
        void _WCFServer_OnTerminate(string taskID)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                //未指定任务时终止第一个任务
                if (taskID == null)
                {
                    // When the dictionary is empty, FirstOrDefault yields null and nothing is
                    // removed. Otherwise the first key in enumeration order is taken.
                    taskID = this._CurrentTasks.Keys.FirstOrDefault();
                }

                if (taskID != null)
                {
                    this._CurrentTasks.Remove(taskID);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Returns a copy of the list so the caller can enumerate it after the lock is released.
        /// The list holds the same parameter objects as the dictionary, so later status changes
        /// still show through.
        /// </summary>
        List<CommonAgentIOParams> _WCFServer_OnGetTasks()
        {
            this._waitHandle.WaitOne();
            try
            {
                return _CurrentTasks.Values.ToList();
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Registers a client's task and starts it. Example: a second request with TaskID "A" while
        /// "A" is already tracked gets a TaskNameExist error broadcast and is never started, and
        /// the tracked "A" is left as it was.
        /// </summary>
        void _WCFServer_OnExecute(CommonAgentIOParams e)
        {
            try
            {
                this._waitHandle.WaitOne();

                if (!this._CurrentTasks.ContainsKey(e.TaskID))
                {
                    this._CurrentTasks.Add(e.TaskID, e);
                }
                else
                {
                    //拒绝任务名相同的任务，如已存在同名任务                    
                    CommonAgentTaskParams eve = new CommonAgentTaskParams() { 
                        TaskID = e.TaskID, 
                        ErrorCode = ErrorCodeEnum.TaskNameExist, 
                        ErrorMessage = ErrorCodeEnum.TaskNameExist.ToString(), 
                        TaskStatus = TaskStatusEnum.ErrorInOutput 
                    };

                    this._WCFServer.BroadcastErrorTaskEvent(eve);
                    // Returning here still runs the finally block, so the lock is released.
                    return;
                }

                this.RaiseEventStartTask(e);
            }
            catch (Exception)
            {
                //a task that did not start leaves the current tasks; WCFServer reports the error
                this._CurrentTasks.Remove(e.TaskID);
                throw;
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Turns a WCFServer failure into this component's error event, with OperationError and the
        /// current local time.
        /// </summary>
        void _WCFServer_OnError(Exception ex)
        {
            CommonAgentRunParams e = new CommonAgentRunParams()
            {
                EventTime = DateTime.Now,
                ErrorCode = ErrorCodeEnum.OperationError,
                ErrorMessage = ex.Message
            };

            RaiseEventError(e, new MimeMexException(ex.Message, ErrorCodeEnum.OperationError, ex));
        }

        #endregion

        #region IIOComponent

        /// <summary>
        /// Used is read from the GeneralSettings in the given file. When it is false, base.Init is
        /// skipped and Start and Stop return at once, so the component does nothing.
        /// </summary>
        public override void Init(string file)
        {
            //参数文件名
            this.ConfigFile = file;
            //读取参数
            var param = ConfigManager.ReadConfig<GeneralSettings>(this.ConfigFile);
            this.Used = param.Used;
            if (!this.Used) return;
            base.Init(file);
        }



        public override void Start()
        {
            if (!this.Used) return;
            try
            {

                // Each start creates a fresh, empty task dictionary, so no tasks carry over from
                // an earlier run.
                this._CurrentTasks = new Dictionary<string, CommonAgentIOParams>();
                var param = ConfigManager.ReadConfig<GeneralSettings>(this.ConfigFile);

                //以_WCFServer构造ServiceHost实例
                this._ServiceHost = new ServiceHost(this._WCFServer);

                // The host is built around the existing _WCFServer object, so that one instance
                // serves every client call. Any failure while opening goes to the catch, which
                // leaves Running false and raises an error event instead of throwing.
                this._ServiceHost.Open();

                this.Running = true;

                //开始
                RaiseEventStart();
            }
            catch (Exception ex)
            {
                this.Running = false;
                //启动失败: a host that failed to open is faulted, and Close would throw at Stop
                if (this._ServiceHost != null) this._ServiceHost.Abort();
                CommonAgentRunParams e = new CommonAgentRunParams()
                {
                    EventTime = DateTime.Now,
                    ErrorCode = ErrorCodeEnum.OperationError,
                    ErrorMessage = ex.Message
                };

                RaiseEventError(e, new MimeMexException(ex.Message, ErrorCodeEnum.OperationError, ex));
            }

        }


        public override void Stop()
        {
            if (!this.Used) return;
            try
            {
                //关闭侦听WCF连接
                this.Running = false;
                // Tracked tasks are dropped without any broadcast to their clients.
                this._CurrentTasks.Clear();

                this._ServiceHost.Close();

                RaiseEventStop();
            }
            catch (Exception ex)
            {
                // A failed close is treated as still running, and the error is raised as an event
                // rather than thrown.
                this.Running = true;
                //停止失败
                CommonAgentRunParams e = new CommonAgentRunParams()
                {
                    EventTime = DateTime.Now,
                    ErrorCode = ErrorCodeEnum.OperationError,
                    ErrorMessage = ex.Message
                };

                RaiseEventError(e, new MimeMexException(ex.Message, ErrorCodeEnum.OperationError, ex));
            }

        }

        /// <summary>
        /// Marks a tracked task as ErrorInOutput in both the stored entry and the outgoing event,
        /// then broadcasts it. The entry stays in the dictionary, so GetTasks still lists it until
        /// a client terminates it or Stop clears the dictionary. Events for untracked IDs are
        /// dropped.
        /// </summary>
        protected override void CommonAgentErrorTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                if (this._CurrentTasks.ContainsKey(e.TaskID))
                {
                    e.TaskStatus = TaskStatusEnum.ErrorInOutput;
                    this._CurrentTasks[e.TaskID].TaskStatus = e.TaskStatus;
                    this._CurrentTasks[e.TaskID].ErrorCode = e.ErrorCode;
                    this._CurrentTasks[e.TaskID].ErrorMessage = e.ErrorMessage;
                    this._WCFServer.BroadcastErrorTaskEvent(e);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Copies the waiting status onto the tracked entry and broadcasts it. Untracked IDs are
        /// ignored.
        /// </summary>
        protected override void CommonAgentTaskWaiting(ICommonAgent sender, CommonAgentIOParams e)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                if (this._CurrentTasks.ContainsKey(e.TaskID))
                {
                    this._CurrentTasks[e.TaskID].TaskStatus = e.TaskStatus;
                    this._WCFServer.BroadcastTaskWaitingEvent(e);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Marks the task Completed, attaches its results, broadcasts the event, then stops
        /// tracking the task. Untracked IDs are ignored.
        /// </summary>
        protected override void CommonAgentCompleteTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                if (this._CurrentTasks.ContainsKey(e.TaskID))
                {
                    this._CurrentTasks[e.TaskID].TaskStatus = TaskStatusEnum.Completed;
                    this._CurrentTasks[e.TaskID].ErrorCode = e.ErrorCode;
                    this._CurrentTasks[e.TaskID].ErrorMessage = e.ErrorMessage;

                    e.TaskStatus = TaskStatusEnum.Completed;
                    // GetResult must run before the entry is removed, because it reads IOType and
                    // the file paths through _CurrentTasks.
                    GetResult(ref e);

                    // The broadcast comes after GetResult, so clients get TaskResult in the same
                    // event.
                    this._WCFServer.BroadcastCompleteTaskEvent(e);

                    //remove task from task dictionay
                    this._CurrentTasks.Remove(e.TaskID);
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Fills e.TaskResult only for InputFileByte_OutputFileByte tasks whose output file exists;
        /// for other tasks it stays unset. Failures are logged rather than thrown, so a partly
        /// filled TaskResult can still be broadcast.
        /// </summary>
        private void GetResult(ref CommonAgentTaskParams e)
        {
            if (this._CurrentTasks[e.TaskID].IOType != IOTypeEnum.InputFileByte_OutputFileByte)
                return;

            // With no output file there is nothing to read, but the task's cache is still removed.
            if (!File.Exists(this._CurrentTasks[e.TaskID].OutputFilePath))
            {
                try
                {
                    //Remove IO Cache
                    RemoveIOCache(this._CurrentTasks[e.TaskID]);
                }
                catch (Exception ex)
                { }

                return;
            }

            try
            {
                e.TaskResult = new TaskResultParams();                
                //获取Output\result.xml                                                
                e.TaskResult.Tasks = MTCommonDataInput.TaskInput(this._CurrentTasks[e.TaskID].OutputFilePath);

                // 得到输出结果MTStdExecuteResultCollection
                string outPath = Path.GetDirectoryName(this._CurrentTasks[e.TaskID].OutputFilePath) + "\\" + e.TaskResult.Tasks.Items[0].DataFile + "_result.xml";
                // Example: an OutputFilePath of C:\w\Output\result.xml with a first DataFile of
                // "d1" gives C:\w\Output\d1_result.xml. Only the first task item's DataFile is
                // used. If this file is missing, TaskResult keeps Tasks but gets no Results.
                if (!File.Exists(outPath))
                {
                    //Remove IO Cache
                    RemoveIOCache(this._CurrentTasks[e.TaskID]);
                    return;
                }

                e.TaskResult.Results = MTCommonDataInput.ResultInput(outPath);

                //读取数据结果
                string dataPath = null;
                MT_CMD_Data<IMTStdData> data = null;

                // Each command result names its data file by MTDataGuid in the output folder. A
                // missing file is skipped, and so is a CommandID that is already loaded, so the
                // first data loaded for an ID is the one kept.
                foreach (MTStdExecuteResult result in e.TaskResult.Results.Items)
                {
                    foreach (MTStdCommandResult commandResult in result.Result)
                    {
                        // 输出结果文件存放地方：以Guid作为文件名
                        dataPath = Path.GetDirectoryName(this._CurrentTasks[e.TaskID].OutputFilePath) + "\\" + commandResult.MTDataGuid + ".xml";
                        if (e.TaskResult.Data == null)
                            e.TaskResult.Data = new Dictionary<string, MT_CMD_Data<IMTStdData>>();
                        if (File.Exists(dataPath) && !e.TaskResult.Data.ContainsKey(commandResult.CommandID))
                        {
                            try
                            {
                                data = new MT_CMD_Data<IMTStdData>();

                                // The entity type is found by name: CommandText is appended to the
                                // MTStdDataExchange.Entity namespace, and an instance is created
                                // from the MTStdDataExchange assembly only to get its Type.
                                object obj = Assembly.Load("MTStdDataExchange").CreateInstance("MTStdDataExchange.Entity." + commandResult.CommandText);

                                MethodInfo[] mis = typeof(MTStdDataInput)
                                                        .GetMethods(BindingFlags.Public | BindingFlags.Static);

                                // Picks the public static generic DataInput overload that takes
                                // one string. It is then closed over the entity type and invoked
                                // with a null target, which is what a static method needs.
                                MethodInfo mi
                                    = mis.FirstOrDefault(o => o.Name == "DataInput"
                                                            && o.IsGenericMethod
                                                            && o.GetParameters().Count() == 1
                                                            && o.GetParameters()[0].ParameterType == typeof(string));

                                mi = mi.MakeGenericMethod(new Type[] { obj.GetType() });

                                dynamic result1 = mi.Invoke(null, new object[] { dataPath });
                                // dynamic reads Items from whatever the closed method returns, so
                                // the return type does not need to be known here.
                                data.Items = result1.Items;

                                e.TaskResult.Data.Add(commandResult.CommandID, data);
                            }
                            catch (Exception ex)
                            {
                                // A failure on one command is logged, and the loop goes on with
                                // the remaining commands.
                                MT.Framework.LogManager.MTLogger.WriteLog(ex.Message, ex, MT.Framework.LogManager.LogLevel.Error);
                            }
                        }
                    }
                }

                //本次交互完成，删除本次交互产生的所有文件
                RemoveIOCache(this._CurrentTasks[e.TaskID]);
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the cache removal above is skipped, so the
                // files stay in place.
                MT.Framework.LogManager.MTLogger.WriteLog(ex.Message, ex, MT.Framework.LogManager.LogLevel.Error);
            }
        }

        /// <summary>
        /// Removes a task's IO cache: the Data\<guid> folder that ExecuteInStruct wrote its input under, and no other folder.
        /// </summary>
        private static void RemoveIOCache(CommonAgentIOParams task)
        {
            // Example: with ApplicationBase C:\app\ and input C:\app\Data\g1\In\a.xml, dir is In
            // and its grandparent is C:\app\Data, so C:\app\Data\g1 is deleted with everything in
            // it. The paths are compared as exact strings, and any other layout deletes nothing.
            DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(task.InputFilePath));
            if (dir.Parent.Parent.FullName == Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Data"))
                Directory.Delete(dir.Parent.FullName, true);
        }

        /// <summary>
        /// Records the Starting status and any error details on the tracked entry and passes the
        /// event on to clients. Untracked IDs are ignored.
        /// </summary>
        protected override void CommonAgentStartTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                if (this._CurrentTasks.ContainsKey(e.TaskID))
                {
                    this._CurrentTasks[e.TaskID].TaskStatus = TaskStatusEnum.Starting;
                    this._CurrentTasks[e.TaskID].ErrorCode = e.ErrorCode;
                    this._CurrentTasks[e.TaskID].ErrorMessage = e.ErrorMessage;
                    this._WCFServer.BroadcastStartTaskEvent(e);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Stores the same Starting status as the start handler, with this event's error details,
        /// and passes it on through the executing broadcast.
        /// </summary>
        protected override void CommonAgentExecutingTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                if (this._CurrentTasks.ContainsKey(e.TaskID))
                {
                    this._CurrentTasks[e.TaskID].TaskStatus = TaskStatusEnum.Starting;
                    this._CurrentTasks[e.TaskID].ErrorCode = e.ErrorCode;
                    this._CurrentTasks[e.TaskID].ErrorMessage = e.ErrorMessage;
                    this._WCFServer.BroadcastExecutingTaskEvent(e);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Turns the output stage into completion. The stored entry shows Outputing, while the
        /// event is marked Completed and raised again as this component's complete-task event.
        /// </summary>
        protected override void CommonAgentOutputTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                if (this._CurrentTasks.ContainsKey(e.TaskID))
                {
                    this._CurrentTasks[e.TaskID].TaskStatus = TaskStatusEnum.Outputing;
                    this._CurrentTasks[e.TaskID].ErrorCode = e.ErrorCode;
                    this._CurrentTasks[e.TaskID].ErrorMessage = e.ErrorMessage;
                    e.TaskStatus = TaskStatusEnum.Completed;
                    RaiseEventCompleteTask(e);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this._waitHandle.Set();
            }
        }
        
        #endregion
    }
}
