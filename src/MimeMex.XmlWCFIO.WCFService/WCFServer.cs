/*
 * Hosts one shared WCF duplex service instance that takes agent tasks from connected clients and
 * routes each task's progress back to the client that submitted it. A client calls Connect first,
 * which stores its callback under a key derived from its session. ExecuteInFile, ExecuteInStruct
 * or ExecuteInString then record which client owns the task ID and hand a CommonAgentIOParams to
 * the OnExecute subscriber. Progress comes back through the Broadcast methods, which look up the
 * task ID, then the client, and start the matching callback asynchronously; a completion or an
 * error ends the routing for that task. One AutoResetEvent serializes all service operations, and
 * _lstLock guards the two shared maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using System.Xml;
using MimeMex.XmlWCFIO.Core;
using MTStdDataExchange.Entity;
using MTStdDataExchange.DataOutput;
using MTStdDataExchange.DataInput;
using MimeMex.XmlWCFIO.Settings;
using MT.Common.AgentParams;
using MT.Framework.LogManager;

namespace MimeMex.XmlWCFIO.WCFService
{
    /// <summary>
    /// InstanceContextMode.Single makes one instance serve every client, so both maps hold all
    /// sessions. ConcurrencyMode.Multiple lets calls enter concurrently, and _waitHandle then lets
    /// the operations run one at a time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class WCFServer : IXmlWCFIOServer
    {
        public delegate List<CommonAgentIOParams> GetTasksEvent();

        /// <summary>
        /// Supplies the list that GetTasks returns; with no subscriber, clients get an empty list.
        /// </summary>
        public event GetTasksEvent OnGetTasks;

        public delegate void TerminateEvent(String taskID);

        /// <summary>
        /// Receives the task ID passed to Terminate; nothing is reported back to the client.
        /// </summary>
        public event TerminateEvent OnTerminate;

        public delegate void ExecuteEvent(CommonAgentIOParams e);

        /// <summary>
        /// Receives the built CommonAgentIOParams. It runs while _waitHandle is held, so every
        /// other service operation waits until the handler returns.
        /// </summary>
        public event ExecuteEvent OnExecute;

        public delegate void ErrorEvent(Exception ex);

        /// <summary>
        /// Raised with exceptions from ExecuteInFile and ExecuteInStruct; with no subscriber the
        /// exception is dropped and the call returns normally.
        /// </summary>
        public event ErrorEvent OnError;

        #region IXmlWCFIOWCFService

        /// <summary>
        /// Maps the ClientID key to that client's callback wrapper; Connect fills it, and the
        /// channel Closed and Faulted handlers empty it.
        /// </summary>
        private Dictionary<Int32, WCFIOCallback> _lstClient;

        /// <summary>
        /// Maps a task ID to the ClientID key of the client that submitted it, so the Broadcast
        /// methods can route events; an entry lives from submission until a completion or error
        /// broadcast.
        /// </summary>
        private Dictionary<String, Int32> _lstTaskID;

        /// <summary>
        /// Private delegate types like this one exist so that a callback method can be started with
        /// BeginInvoke, which returns at once while the call runs on a pool thread.
        /// </summary>
        private delegate void TaskWaitingEvent(CommonAgentIOParams e);

        public void BroadcastTaskWaitingEvent(CommonAgentIOParams e)
        {
            // Any exception from the lookups or the dispatch is caught and discarded, so the task
            // side calling this never sees a failed notification.
            try
            {
                lock (this._lstLock)
                {
                    // There are two lookups: task ID to client key, then client key to callback. A
                    // task whose client never called Connect, or whose channel has since closed,
                    // has no callback entry, so the event goes nowhere.
                    if (this._lstTaskID.ContainsKey(e.TaskID))
                    {
                        Int32 CallbackID = this._lstTaskID[e.TaskID];
                        if (this._lstClient.ContainsKey(CallbackID))
                        {
                            TaskWaitingEvent method = new TaskWaitingEvent(this._lstClient[CallbackID].TaskWaiting);
                            // An exception thrown inside the callback happens on the pool thread
                            // and is not raised here; the catch only covers the lookups and
                            // starting the call.
                            method.BeginInvoke(e, null, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        private delegate void StartTaskEvent(CommonAgentTaskParams e);

        /// <summary>
        /// Routes the same way as BroadcastTaskWaitingEvent and keeps the mapping, so later events
        /// still reach the client.
        /// </summary>
        public void BroadcastStartTaskEvent(CommonAgentTaskParams e)
        {
            try
            {
                lock (this._lstLock)
                {
                    if (this._lstTaskID.ContainsKey(e.TaskID))
                    {
                        Int32 CallbackID = this._lstTaskID[e.TaskID];
                        if (this._lstClient.ContainsKey(CallbackID))
                        {
                            StartTaskEvent method = new StartTaskEvent(this._lstClient[CallbackID].StartTask);
                            method.BeginInvoke(e, null, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        private delegate void CompleteTaskEvent(CommonAgentTaskParams e);

        public void BroadcastCompleteTaskEvent(CommonAgentTaskParams e)
        {
            try
            {
                lock (this._lstLock)
                {
                    if (this._lstTaskID.ContainsKey(e.TaskID))
                    {
                        Int32 CallbackID = this._lstTaskID[e.TaskID];
                        if (this._lstClient.ContainsKey(CallbackID))
                        {
                            CompleteTaskEvent method = new CompleteTaskEvent(this._lstClient[CallbackID].CompleteTask);
                            method.BeginInvoke(e, null, null);
                        }
                    }
                    // The removal runs whether or not a callback was found, so no later event for
                    // this task ID reaches anyone. Remove on a missing key just returns false.
                    this._lstTaskID.Remove(e.TaskID);
                }
            }
            catch (Exception ex)
            {

            }
        }

        private delegate void ErrorTaskEvent(CommonAgentTaskParams e);

        public void BroadcastErrorTaskEvent(CommonAgentTaskParams e)
        {
            try
            {
                lock (this._lstLock)
                {
                    if (this._lstTaskID.ContainsKey(e.TaskID))
                    {
                        Int32 CallbackID = this._lstTaskID[e.TaskID];
                        if (this._lstClient.ContainsKey(CallbackID))
                        {
                            ErrorTaskEvent method = new ErrorTaskEvent(this._lstClient[CallbackID].ErrorTask);
                            method.BeginInvoke(e, null, null);
                        }
                    }
                    // Like completion, an error ends routing for the task; the input-error paths
                    // in ExecuteInFile and ExecuteInStruct rely on this.
                    this._lstTaskID.Remove(e.TaskID);
                }
            }
            catch (Exception ex)
            {

            }
        }

        private delegate void ExecutingTaskEvent(CommonAgentTaskParams e);

        /// <summary>
        /// A progress event; like StartTask, it keeps the mapping.
        /// </summary>
        public void BroadcastExecutingTaskEvent(CommonAgentTaskParams e)
        {
            try
            {
                lock (this._lstLock)
                {
                    if (this._lstTaskID.ContainsKey(e.TaskID))
                    {
                        Int32 CallbackID = this._lstTaskID[e.TaskID];
                        if (this._lstClient.ContainsKey(CallbackID))
                        {
                            ExecutingTaskEvent method = new ExecutingTaskEvent(this._lstClient[CallbackID].ExecutingTask);
                            method.BeginInvoke(e, null, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        // AutoResetEvent: WaitOne takes the handle and resets it in one step.
        private AutoResetEvent _waitHandle;

        // Guards _lstClient and _lstTaskID: the Broadcast methods run on the tasks' threads, the channel events on WCF's.
        private readonly object _lstLock = new object();

        #endregion

        #region implement IXmlWCFIOWCFService

        public WCFServer()
        {
            // Created signaled so that the first operation's WaitOne passes at once; each
            // operation then holds the handle until its finally calls Set, which lets exactly one
            // waiter through.
            this._waitHandle = new AutoResetEvent(true);
            this._lstClient = new Dictionary<Int32, WCFIOCallback>();
            this._lstTaskID = new Dictionary<String, Int32>();
        }

        // Mono hands out a new callback channel for each call: the session identifies the client.
        private static Int32 ClientID(object channel)
        {
            // The key is the hash of the session ID string, so Connect, the Execute methods and
            // the Closed/Faulted handlers agree on a client as long as they see the same session.
            return ((IContextChannel)channel).SessionId.GetHashCode();
        }

        /// <summary>
        /// Dropping the callback means events for that client's still-mapped tasks are discarded;
        /// its _lstTaskID entries are left in place.
        /// </summary>
        void Channel_Faulted(object sender, EventArgs e)
        {
            MTLogger.WriteLog("Connection Faulted = " + ClientID(sender), LogLevel.Debug);
            lock (this._lstLock) this._lstClient.Remove(ClientID(sender));
        }

        void Channel_Closed(object sender, EventArgs e)
        {
            MTLogger.WriteLog("Connection Closed = " + ClientID(sender), LogLevel.Debug);
            lock (this._lstLock) this._lstClient.Remove(ClientID(sender));
        }

        /// <summary>
        /// Parses the XML string form of a task into InputParams: the task set, the scale list of
        /// the first MTTASK, command sets keyed by DEVICEID, and command data keyed by a fresh GUID
        /// that is also stored in the command's MTDataGuid. Any failure is logged together with the
        /// input and yields null.
        /// </summary>
        private InputParams GetInputParams(String strInput)
        {
            try
            {
                MTLogger.WriteLog("GetInputParams", LogLevel.Info);
                XmlDocument document = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities that the
                // input refers to.
                document.XmlResolver = null;
                document.LoadXml(strInput);

                InputParams data = new InputParams();

                MT_TASK_ALL tasks = MTCommonDataInput.TaskInputFrom(strInput);
                data.Tasks = tasks;

                // Only the first MTTASK element is read. If a level is missing, SelectSingleNode
                // returns null, the next call throws, and the catch returns null.
                XmlNode scaleNode = document.SelectSingleNode("MT_TASK_ALL").SelectSingleNode("MTTASK").SelectSingleNode("MT_SCALE_ALL");
                MT_SCALE_ALL scales = MTCommonDataInput.ScaleInfoInputFrom(scaleNode.OuterXml);
                data.Scales = scales;

                data.Commands = new Dictionary<string, MT_CMD_ALL>();
                data.Data = new Dictionary<string, MT_CMD_Data<IMTStdData>>();

                foreach (XmlNode scaleInfoNode in scaleNode.SelectNodes("MTSCALEINFO"))
                {
                    String deviceid = scaleInfoNode.SelectSingleNode("DEVICEID").InnerText;
                    // SingleOrDefault throws when two scales share the DEVICEID and gives null
                    // when none has it; the null then throws at scale.DeviceID. Either way the
                    // whole parse returns null, as does a repeated DEVICEID at the Add below.
                    MTStdScaleInfo scale = scales.Items.SingleOrDefault(o => o.DeviceID == deviceid);

                    XmlNode commandNode = scaleInfoNode.SelectSingleNode("MT_CMD_ALL");
                    MT_CMD_ALL commands = MTCommonDataInput.CommandInputFrom(commandNode.OuterXml);

                    data.Commands.Add(scale.DeviceID, commands);

                    foreach (XmlNode commandInfoNode in commandNode.SelectNodes("MTCOMMAND"))
                    {
                        String cmdid = commandInfoNode.SelectSingleNode("COMMANDID").InnerText;
                        MTStdCommand cmd = commands.Items.SingleOrDefault(o => o.CommandID == cmdid);
                        // Each command gets a new GUID, so the same command ID under two devices
                        // still gets separate data entries. ExecuteInStruct later uses this GUID
                        // as the data file name, as in Input\<guid>.xml.
                        cmd.MTDataGuid = Guid.NewGuid().ToString();

                        XmlNode dataNode = commandInfoNode.SelectSingleNode("MT_CMD_DATA");

                        // A command without MT_CMD_DATA keeps its GUID but gets no Data entry.
                        if (dataNode != null)
                        {
                            MT_CMD_Data<IMTStdData> outdata = new MT_CMD_Data<IMTStdData>();

                            // Finds the public static generic DataInputFrom<T>(String) by
                            // reflection, because T is known only at run time.
                            var method = typeof(MTStdDataInput).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).FirstOrDefault(o => o.Name == "DataInputFrom" && o.IsGenericMethod && o.GetParameters().Count() == 1 && o.GetParameters()[0].ParameterType == typeof(String));
                            // T is the type named by the command's CommandText inside
                            // MTStdDataExchange.Entity. An instance is created only to read its
                            // Type, so that type needs a public parameterless constructor; an
                            // unknown name gives null, GetType then throws, and the parse fails.
                            method = method.MakeGenericMethod(Assembly.Load("MTStdDataExchange").CreateInstance("MTStdDataExchange.Entity." + cmd.CommandText).GetType());

                            // dynamic lets Items be read from the result without naming its
                            // runtime type.
                            dynamic result = method.Invoke(null, new object[] { dataNode.OuterXml });
                            outdata.Items = result.Items;
                            data.Data.Add(cmd.MTDataGuid, outdata);
                        }
                    }
                }
                MTLogger.WriteLog("GetInputParams Succeed", LogLevel.Info);
                return data;
            }
            catch (Exception ex)
            {
                MTLogger.WriteLog(ex.Message, ex, LogLevel.Error);
                MTLogger.WriteLog("Input Xml Error = " + strInput, LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Accepts a task whose input is an XML file already on disk and passes both paths through
        /// unchanged. A missing file or an empty task list is answered with an
        /// InputDataInvalidOrEmpty error callback, not an exception.
        /// </summary>
        public void ExecuteInFile(String taskID, string input, string output)
        {
            try 
            { 
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();
                
                // The callback channel identifies the caller, and its session key decides which
                // client receives this task's events.
                IXmlWCFIOCallback callback = OperationContext.Current.GetCallbackChannel<IXmlWCFIOCallback>();

                if (!System.IO.File.Exists(input))
                {
                    // The task ID must be mapped before the error broadcast, which routes by it;
                    // the caller's taskID is used because the file was not read.
                    lock (this._lstLock) this._lstTaskID.Add(taskID, ClientID(callback));
                    CommonAgentTaskParams outdata = new CommonAgentTaskParams
                    {
                        TaskID = taskID,
                        ErrorCode = ErrorCodeEnum.InputDataInvalidOrEmpty,
                        ErrorMessage = ErrorCodeEnum.InputDataInvalidOrEmpty.ToString(),
                        TaskStatus = TaskStatusEnum.Error
                    };
                    this.BroadcastErrorTaskEvent(outdata);
                    // BroadcastErrorTaskEvent already drops the mapping; this Remove covers a
                    // broadcast that threw before reaching that step.
                    lock (this._lstLock) this._lstTaskID.Remove(taskID);
                    return;
                }
                MT_TASK_ALL tasks = MTCommonDataInput.TaskInput(input);

                if (tasks.Items.Length == 0)
                {
                    lock (this._lstLock) this._lstTaskID.Add(taskID, ClientID(callback));
                    CommonAgentTaskParams outdata = new CommonAgentTaskParams
                    {
                        TaskID = taskID,
                        ErrorCode = ErrorCodeEnum.InputDataInvalidOrEmpty,
                        ErrorMessage = ErrorCodeEnum.InputDataInvalidOrEmpty.ToString(),
                        TaskStatus = TaskStatusEnum.Error
                    };
                    this.BroadcastErrorTaskEvent(outdata);
                    lock (this._lstLock) this._lstTaskID.Remove(taskID);
                    return;
                }
                // Only the first task is submitted; any later tasks in the file are ignored.
                MTStdTask task = tasks.Items[0];

                // From here the routing key is the TaskID written in the file, not the taskID
                // argument, so the client gets its events under the file's ID.
                CommonAgentIOParams data = new CommonAgentIOParams
                {
                    InputFilePath = input,
                    OutputFilePath = output,
                    TaskID = task.TaskID,
                    IOType = IOTypeEnum.InputFilePath_OutputFilePath,
                    TaskType = task.TaskType
                };

                // The task may raise its first callback before OnExecute returns: its client is known before.
                lock (this._lstLock) if (!this._lstTaskID.ContainsKey(data.TaskID)) this._lstTaskID.Add(data.TaskID, ClientID(callback));
                if (this.OnExecute != null) this.OnExecute(data);
                // The mapping is added again only if it is absent after OnExecute returns, for
                // instance when the task already completed or failed during the call and its
                // broadcast removed it.
                lock (this._lstLock) if (!this._lstTaskID.ContainsKey(data.TaskID)) this._lstTaskID.Add(data.TaskID, ClientID(callback));
            }
            catch (Exception ex)
            {
                // The exception goes to OnError rather than to the WCF client.
                if (this.OnError != null) this.OnError(ex);
            }
            finally
            {
                // Set in finally releases the next waiting operation even after an error or an
                // early return.
                this._waitHandle.Set();
            }
        }
        
        /// <summary>
        /// Writes the structured input as a set of XML files in a fresh directory under the
        /// application's Data folder, then submits that directory's Task.xml as a file-based task.
        /// </summary>
        public void ExecuteInStruct(String taskID, InputParams inputData)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                IXmlWCFIOCallback callback = OperationContext.Current.GetCallbackChannel<IXmlWCFIOCallback>();
                // Each call gets its own GUID-named directory, so repeated submissions never share
                // files. Its Input subfolder holds the files written below, and Output\Task.xml is
                // passed on as the output path.
                String outputpath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Data", Guid.NewGuid().ToString());

                // A null from GetInputParams, reached through ExecuteInString, also lands here.
                if (inputData == null || inputData.Tasks == null || inputData.Scales == null)
                {
                    // Unlike in ExecuteInFile, the add is guarded, so a task ID that is already
                    // routed keeps its existing client.
                    lock (this._lstLock) if (!this._lstTaskID.ContainsKey(taskID)) this._lstTaskID.Add(taskID, ClientID(callback));
                    CommonAgentTaskParams outcompletedata = new CommonAgentTaskParams
                    {
                        ErrorCode = ErrorCodeEnum.InputDataInvalidOrEmpty,
                        ErrorMessage = ErrorCodeEnum.InputDataInvalidOrEmpty.ToString(),
                        TaskID = taskID,
                        TaskStatus = TaskStatusEnum.Error
                    };

                    this.BroadcastErrorTaskEvent(outcompletedata);

                    try
                    {
                        // Nothing has been written yet, so the directory may not exist; the
                        // exception from the delete is swallowed.
                        System.IO.Directory.Delete(outputpath, true);
                    }
                    catch (Exception inex)
                    {
                    }
                    lock (this._lstLock) this._lstTaskID.Remove(taskID);
                    return;
                }

                try
                {
                    // Data write into disk
                    foreach (String cmdDataGuid in inputData.Data.Keys)
                    {
                        // An empty data set writes no file. The exact type of the first item fixes
                        // the element type for the whole set: three items whose first is some
                        // entity class produce an MT_CMD_Data of that class holding all three.
                        if (inputData.Data[cmdDataGuid].Items.Length > 0)
                        {
                            Type indatatype = typeof(MT_CMD_Data<>);
                            Type indataarraytype = inputData.Data[cmdDataGuid].Items[0].GetType();
                            indatatype = indatatype.MakeGenericType(indataarraytype);

                            dynamic outdata = Activator.CreateInstance(indatatype);

                            Type listtype = typeof(List<>);
                            listtype = listtype.MakeGenericType(indataarraytype);

                            dynamic templist = Activator.CreateInstance(listtype);

                            for (Int32 i = 0; i < inputData.Data[cmdDataGuid].Items.Length; i++)
                            {
                                // Items of exactly that type pass through unchanged; any other
                                // item needs IConvertible, or ChangeType throws and the catch
                                // below reports the error.
                                dynamic element = Convert.ChangeType(inputData.Data[cmdDataGuid].Items[i], indataarraytype);
                                templist.Add(element);
                            }
                            
                            // templist to outdata
                            outdata.Items = templist.ToArray();
                            // outdata to input
                            MTStdDataOutput.DataOutput(outputpath + "\\Input\\" + cmdDataGuid + ".xml", outdata);
                        }
                    }
                    // Commands write into disk
                    foreach (String deviceid in inputData.Commands.Keys)
                    {
                        // Writes one command file per device, named by its device ID.
                        MTCommonDataOutput.CommandDataOutput(outputpath + "\\Input\\" + deviceid + ".xml", inputData.Commands[deviceid]);
                    }
                    // ScaleList write into disk
                    MTCommonDataOutput.ScaleInfoOutput(outputpath + "\\Input\\ScaleList.xml", inputData.Scales);
                    
                    // Task write into disk
                    inputData.Tasks.Items[0].DataFile = "ScaleList";
                    // Just before writing, the first task's DataFile is set to ScaleList, naming
                    // the ScaleList.xml written above.
                    MTCommonDataOutput.TaskOutput(outputpath + "\\Input\\Task.xml", inputData.Tasks);
                }
                catch (Exception ex)
                {
                    // Any failure while writing, including null Data, Commands or Items, is
                    // reported to the client with the exception's message, and the partly written
                    // directory is deleted.
                    lock (this._lstLock) if (!this._lstTaskID.ContainsKey(taskID)) this._lstTaskID.Add(taskID, ClientID(callback));
                    CommonAgentTaskParams outcompletedata = new CommonAgentTaskParams
                    {
                        TaskID = taskID,
                        TaskStatus = TaskStatusEnum.Error,
                        ErrorCode = ErrorCodeEnum.InputDataInvalidOrEmpty,
                        ErrorMessage = ex.Message
                    };
                    this.BroadcastErrorTaskEvent(outcompletedata);
                    try
                    {
                        System.IO.Directory.Delete(outputpath, true);
                    }
                    catch (Exception inex)
                    {
                    }
                    lock (this._lstLock) this._lstTaskID.Remove(taskID);
                    return;
                }
               
                // Only the first task is submitted; its TaskID, not the taskID argument, keys the
                // later routing.
                MTStdTask task = inputData.Tasks.Items[0];

                CommonAgentIOParams data = new CommonAgentIOParams
                {
                    InputFilePath = outputpath + "\\Input\\Task.xml",
                    OutputFilePath = outputpath + "\\Output\\Task.xml",
                    TaskID = task.TaskID,
                    IOType = IOTypeEnum.InputFileByte_OutputFileByte, 
                    TaskType = task.TaskType
                };

                // The task may raise its first callback before OnExecute returns: its client is known before.
                lock (this._lstLock) if (!this._lstTaskID.ContainsKey(data.TaskID)) this._lstTaskID.Add(data.TaskID, ClientID(callback));
                if (this.OnExecute != null) this.OnExecute(data);
                // Same check after OnExecute as in ExecuteInFile.
                lock (this._lstLock) if (!this._lstTaskID.ContainsKey(data.TaskID)) this._lstTaskID.Add(data.TaskID, ClientID(callback));
            }
            catch (Exception ex)
            {
                // As in ExecuteInFile, the exception goes to OnError and not to the client.
                if (this.OnError != null) this.OnError(ex);
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Parses on the calling thread before ExecuteInStruct takes _waitHandle, so parsing for
        /// concurrent calls is not serialized. A failed parse arrives there as null and is answered
        /// with an InputDataInvalidOrEmpty error.
        /// </summary>
        public void ExecuteInString(String taskID, String inputData)
        {
            this.ExecuteInStruct(taskID, this.GetInputParams(inputData));
        }

        /// <summary>
        /// A client must call this before its Execute calls, or the Broadcast methods find no
        /// callback for its tasks.
        /// </summary>
        public void Connect()
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                IXmlWCFIOCallback callback = OperationContext.Current.GetCallbackChannel<IXmlWCFIOCallback>();

                // The handlers are attached on every Connect call. A second Connect from the same
                // session attaches them again, while the stored callback stays the first one.
                OperationContext.Current.Channel.Closed += new EventHandler(Channel_Closed);
                OperationContext.Current.Channel.Faulted += new EventHandler(Channel_Faulted);
                WCFIOCallback cli = new WCFIOCallback(callback);

                lock (this._lstLock) if (!_lstClient.ContainsKey(ClientID(callback))) _lstClient.Add(ClientID(callback), cli);
                MTLogger.WriteLog("Connection Connected = " + ClientID(callback), LogLevel.Debug);
            }
            catch (Exception ex)
            {
                // The client learns that it is not connected.
                throw;
            }
            finally
            {
                this._waitHandle.Set();
            }
        }

        /// <summary>
        /// Returns whatever the OnGetTasks subscriber supplies; with no subscriber, or on any error
        /// (logged at Debug), the client gets an empty list.
        /// </summary>
        public List<CommonAgentIOParams> GetTasks()
        {
            List<CommonAgentIOParams> reinfo = new List<CommonAgentIOParams>();
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                IXmlWCFIOCallback callback = OperationContext.Current.GetCallbackChannel<IXmlWCFIOCallback>();
                MTLogger.WriteLog("Connection GetTasks = " + ClientID(callback), LogLevel.Debug);

                if (this.OnGetTasks != null)
                    reinfo = this.OnGetTasks();
                else
                    reinfo = new List<CommonAgentIOParams>();

            }
            catch (Exception ex)
            {
                MTLogger.WriteLog("GetTasks Error", ex, LogLevel.Debug);
                reinfo = new List<CommonAgentIOParams>();
            }
            finally
            {
                this._waitHandle.Set();
            }
            return reinfo;
        }

        /// <summary>
        /// The task ID goes to OnTerminate as given, and the callback is used only for the log
        /// line. Errors are logged at Debug only, so the client learns nothing of a failed
        /// terminate.
        /// </summary>
        public void Terminate(String taskID)
        {
            try
            {
                this._waitHandle.WaitOne();
                this._waitHandle.Reset();

                IXmlWCFIOCallback callback = OperationContext.Current.GetCallbackChannel<IXmlWCFIOCallback>();

                MTLogger.WriteLog("Connection Terminate = " + ClientID(callback), LogLevel.Debug);
                if (this.OnTerminate != null)
                    this.OnTerminate(taskID);

            }
            catch (Exception ex)
            {
                MTLogger.WriteLog("Terminate Error", ex, LogLevel.Debug);
            }
            finally
            {
                this._waitHandle.Set();
            }
        }
        #endregion
    }
}
