/*
 * Runs a receive-trade task for a group of scales by reading a task file, the scale list it names
 * and one command file per scale, all from the task file's directory. Add and ReplywithDel
 * commands, with their data files, go to the component's Delete. Del and read-type commands get a
 * fresh GUID and go to its Output, whose data is written to files. The task, scale list, per-scale
 * commands and per-command results are then written beside the output path. Component events
 * become agent events, which update _lstResult. Execute calls run one at a time through an
 * AutoResetEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MT.Common.AgentInterface.TaskComponent;
using MTStdDataExchange;
using System.ComponentModel.Composition;
using MT.Common.AgentParams;
using MimeMex.ReceiveTradeTask.Interface;
using MT.Framework.Configuration;
using MimeMex.ReceiveTradeTask.Settings;
using System.IO;
using System.Threading;
using MTStdDataExchange.Entity;
using MTStdDataExchange.DataInput;
using MTStdDataExchange.Common;
using MTStdDataExchange.DataOutput;

namespace MimeMex.ReceiveTradeTask
{
    /// <summary>
    /// Exported through MEF as an ITaskComponent; the three metadata entries travel with the
    /// export, so an importer can read the module name, type and ID without creating the component.
    /// </summary>
    [Export(typeof(ITaskComponent))]
    [ExportMetadata("ModuleName", "Receive Trade Task")]
    [ExportMetadata("ModuleType", 1)]
    [ExportMetadata("ModuleID", "CAE25127-0F5B-41A0-B6E4-2A8EB5987E9B")]
    public class ReceiveTradeTask : AbstractTaskComponent
    {
        /// <summary>
        /// Rebuilt by each Execute: the single task echoed back into the output task file, with the
        /// input's DataFile, TaskID and TaskType and a fresh TaskTime.
        /// </summary>
        private MTStdTask _returnTask;
        /// <summary>
        /// Wraps every device result for the result file; its Items are filled only at the end of a
        /// successful run.
        /// </summary>
        private MT_RESULT_ALL _result;
        /// <summary>
        /// Maps DeviceID to that scale's result. The component callbacks index it directly, so they
        /// need Execute to have created the entry first: before any run it is null, and an unknown
        /// DeviceID throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, MTStdExecuteResult> _lstResult;

        /// <summary>
        /// Created only in Init when Used is true; otherwise it stays null.
        /// </summary>
        private ReceiveTradeComponent _receiveTrade;

        private AutoResetEvent _waitHandle;
        public ReceiveTradeTask()
        {
            // Created signalled, so the first Execute passes WaitOne at once; each later call
            // waits until the previous run's finally block calls Set.
            _waitHandle = new AutoResetEvent(true);
        }

        /// <summary>
        /// Reads GeneralSettings from the config file before anything else. When Used is false it
        /// returns before base.Init and never creates the component, which is why Start and Stop
        /// check Used themselves.
        /// </summary>
        public override void Init(string file)
        {         
            ConfigFile = file;
            GeneralSettings generalSettings = ConfigManager.ReadConfig<GeneralSettings>(ConfigFile);
            this.Used = generalSettings.Used;

            if (Used == false)
                return;

            base.Init(file);

            // Each handler below turns a component event into the matching agent event; the two
            // task-level handlers also update _lstResult for the running task.
            _receiveTrade = new ReceiveTradeComponent(ConfigFile);
            _receiveTrade.OnDataComplete += _receiveTrade_OnDataComplete;
            _receiveTrade.OnDataError += _receiveTrade_OnDataError;
            _receiveTrade.OnStart += _receiveTrade_OnStart;
            _receiveTrade.OnStop += _receiveTrade_OnStop;
            _receiveTrade.OnError += _receiveTrade_OnError;
            _receiveTrade.OnTaskExecuting += _receiveTrade_OnTaskExecuting;
            _receiveTrade.OnTaskError += _receiveTrade_OnTaskError;
        }

        /// <summary>
        /// Records a failure against one command. It finds the scale's result, matches the command
        /// by CommandID, stores the error code's text in ErrorMessage and the message in
        /// OtherMessage, then reports the task as still Executing with that error.
        /// </summary>
        private void _receiveTrade_OnTaskError(ReceiveTradeRunParams e)
        {

            // Result is assigned only after a scale's command list is built, so scales skipped for
            // a missing or empty command file keep a null Result and their events are dropped here
            // unreported.
            if (_lstResult[e.Scale.DeviceID].Result!=null)
            {
                // Execute deduplicates commands by CommandID and keys each scale's results by it,
                // so at most one result matches here; if none does, the event is still raised.
                MTStdCommandResult stdCommandResult = _lstResult[e.Scale.DeviceID].Result.SingleOrDefault(o => o.CommandID == e.Command.CommandID);
                if (stdCommandResult != null)
                {
                    stdCommandResult.ErrorMessage = e.ErrorException.ErrorCode.ToString();
                    stdCommandResult.OtherMessage = e.ErrorException.Message.ToString();
                    stdCommandResult.EndTime = DateTime.Now;
                }
                CommonAgentTaskParams returnParams = new CommonAgentTaskParams()
                {
                    TaskID = IOParams.TaskID,
                    TaskType = IOParams.TaskType,
                    TaskStatus = TaskStatusEnum.Executing,

                    ScaleID = e.Scale.DeviceID,
                    CommandID = e.Command.CommandID,

                    ErrorCode = e.ErrorException.ErrorCode,
                    ErrorMessage = e.ErrorException.Message.ToString()
                };
                RaiseEventTaskExecuting(returnParams);
            }
        }
        /// <summary>
        /// Progress report for one command: the Total, Succeed and Failed counts are copied as they
        /// are onto the stored result and into the Executing event, and EndTime moves to now on
        /// each report.
        /// </summary>
        private void _receiveTrade_OnTaskExecuting(ReceiveTradeRunParams e)
        {
            if (_lstResult[e.Scale.DeviceID].Result != null)
            {
                MTStdCommandResult stdCommandResult = _lstResult[e.Scale.DeviceID].Result.SingleOrDefault(o => o.CommandID == e.Command.CommandID);
                if (stdCommandResult != null)
                {
                    stdCommandResult.Failed = e.Failed;
                    stdCommandResult.Total = e.Total;
                    stdCommandResult.Succeed = e.Succeed;
                    stdCommandResult.EndTime = DateTime.Now;
                }

                CommonAgentTaskParams returnParams = new CommonAgentTaskParams()
                {
                    TaskID = IOParams.TaskID,
                    TaskType = IOParams.TaskType,
                    TaskStatus =  TaskStatusEnum.Executing,

                    ScaleID = e.Scale.DeviceID,
                    CommandID = e.Command.CommandID,

                    Failed = e.Failed,
                    Total = e.Total,
                    Succeed = e.Succeed
                };
                RaiseEventTaskExecuting(returnParams);
            }
        }
        /// <summary>
        /// Raises the base event before the Running flag changes, here and in the start handler
        /// below.
        /// </summary>
        private void _receiveTrade_OnStop()
        {
            RaiseEventStop();
            Running = false;
        }
        private void _receiveTrade_OnStart()
        {
            RaiseEventStart();
            Running = true;
        }
        /// <summary>
        /// Component-level failure. A null ErrorException gives ErrorCodeEnum.None and an empty
        /// message, and the original exception becomes the inner exception of the raised
        /// MimeMexException. Running is cleared because the component is treated as stopped.
        /// </summary>
        private void _receiveTrade_OnError(ReceiveTradeRunParams e)
        {
            CommonAgentRunParams returnParams = new CommonAgentRunParams()
            {
                EventTime = DateTime.Now,
                ErrorCode = e.ErrorException != null ? e.ErrorException.ErrorCode : ErrorCodeEnum.None,
                ErrorMessage = e.ErrorException != null ? e.ErrorException.Message : ""
            };
            RaiseEventError(returnParams, new MimeMexException(returnParams.ErrorMessage, returnParams.ErrorCode, e.ErrorException));

            Running = false;
        }

        /// <summary>
        /// A data error is raised as an info event, not an error, carrying only the ScalePoint, and
        /// it leaves Running unchanged.
        /// </summary>
        private void _receiveTrade_OnDataError(ReceiveTradeRunParams e)
        {
            List<string> info = new List<string>();
            info.Add(e.ScalePoint.ToString());

            CommonAgentRunParams returnParams = new CommonAgentRunParams()
            {
                EventTime = DateTime.Now,
                EventInfo = info,
                ErrorCode = e.ErrorException != null ? e.ErrorException.ErrorCode : ErrorCodeEnum.None,
                ErrorMessage = e.ErrorException != null ? e.ErrorException.Message : ""
            };
            RaiseEventInfo(returnParams);
        }

        /// <summary>
        /// Completed data is reported as info with two entries, ScalePoint then FlowNo.
        /// </summary>
        private void _receiveTrade_OnDataComplete(ReceiveTradeRunParams e)
        {
            List<string> info = new List<string>();
            info.Add(e.ScalePoint.ToString());
            info.Add(e.FlowNo);

            CommonAgentRunParams returnParams = new CommonAgentRunParams()
            {
                EventTime = DateTime.Now,
                EventInfo = info,
                ErrorCode = e.ErrorException != null ? e.ErrorException.ErrorCode : ErrorCodeEnum.None,
                ErrorMessage = e.ErrorException != null ? e.ErrorException.Message : ""
            };
            RaiseEventInfo(returnParams);
        }

        /// <summary>
        /// Start and Stop forward to the component only when Used is true, and they rely on Init
        /// having created it.
        /// </summary>
        public override void Start()
        {
            if (Used == false)
                return;

            _receiveTrade.Start();
        }

        public override void Stop()
        {
            if (Used == false)
                return;
            _receiveTrade.Stop();
        }

        public override void Execute(CommonAgentIOParams e)
        {
            // Stored in a field because the callbacks read TaskID and TaskType from IOParams while
            // the component runs.
            IOParams = e;
            RunningTask = true;
            TaskID = IOParams.TaskID;
            CommonAgentTaskParams returnParams = new CommonAgentTaskParams()
            {
                TaskID = IOParams.TaskID,
                TaskType = IOParams.TaskType,
                TaskStatus = TaskStatusEnum.Executing                
            };
            // StartTask is raised before the wait below, so a queued call announces itself while
            // an earlier run is still going.
            RaiseEventStartTask(returnParams);

            try
            {
                // Serialises runs. AutoResetEvent unsignals itself when it releases a waiter, and
                // Reset keeps it unsignalled until the finally block sets it.
                _waitHandle.WaitOne();
                _waitHandle.Reset();

                // Each early exit below reports TaskExecuteFailed with ErrorInputFile, clears
                // RunningTask and returns; the finally block still releases the handle.
                if (File.Exists(IOParams.InputFilePath) == false)
                {
                    // Concat uses the enum's name, so a path of C:\in\t.xml gives "ErrorInputFile
                    // <C:\in\t.xml> ".
                    var message = string.Concat(ErrorCodeEnum.ErrorInputFile," <", IOParams.InputFilePath, "> ");
                    returnParams = new CommonAgentTaskParams()
                    {
                        TaskID = IOParams.TaskID,
                        TaskType = IOParams.TaskType,
                        ErrorCode = ErrorCodeEnum.ErrorInputFile,
                        ErrorMessage = message,
                        TaskStatus = TaskStatusEnum.TaskExecuteFailed
                    };
                    RaiseEventTaskError(returnParams, new MimeMexException(message, ErrorCodeEnum.ErrorInputFile));
                    RunningTask = false;
                    return;
                }

                // Only the first item of the parsed task file is used.
                var mt_task_all = MTCommonDataInput.TaskInput(IOParams.InputFilePath);

                if (mt_task_all == null || mt_task_all.Items == null || mt_task_all.Items.Length == 0)
                {
                    var message = string.Concat(ErrorCodeEnum.ErrorInputFile," <", IOParams.InputFilePath, "> ");
                    returnParams = new CommonAgentTaskParams()
                    {
                        TaskID = IOParams.TaskID,
                        TaskType = IOParams.TaskType,
                        ErrorCode = ErrorCodeEnum.ErrorInputFile,
                        ErrorMessage = message,
                        TaskStatus = TaskStatusEnum.TaskExecuteFailed
                    };
                    RaiseEventTaskError(returnParams, new MimeMexException(message, ErrorCodeEnum.ErrorInputFile));
                    RunningTask = false;
                    return;

                }
                _returnTask = new MTStdTask()
                {
                    DataFile = mt_task_all.Items[0].DataFile,
                    TaskID = mt_task_all.Items[0].TaskID,
                    TaskTime = System.DateTime.Now,
                    TaskType = mt_task_all.Items[0].TaskType
                };

                // Every other input file is found in the task file's directory by joining with a
                // backslash. With C:\in\t.xml and DataFile D1, the scale list is C:\in\D1.xml.
                var inDir = Path.GetDirectoryName(IOParams.InputFilePath);

                if (File.Exists(inDir + "\\" + mt_task_all.Items[0].DataFile + ".xml") == false)
                {
                    var message = string.Concat(ErrorCodeEnum.ErrorInputFile," <", mt_task_all.Items[0].DataFile, "> ");
                    returnParams = new CommonAgentTaskParams()
                    {
                        TaskID = IOParams.TaskID,
                        TaskType = IOParams.TaskType,
                        ErrorCode = ErrorCodeEnum.ErrorInputFile,
                        ErrorMessage = message,
                        TaskStatus = TaskStatusEnum.TaskExecuteFailed
                    };
                    RaiseEventTaskError(returnParams, new MimeMexException(message, ErrorCodeEnum.ErrorInputFile));
                    RunningTask = false;
                    return;
                }

                // Both containers are replaced before any scale is processed, so callbacks during
                // this run update only this run's results.
                _result = new MT_RESULT_ALL();
                _lstResult = new Dictionary<string, MTStdExecuteResult>();

                // The result file goes into the output directory as <DataFile>_result.xml.
                var resultFilename = Path.GetDirectoryName(IOParams.OutputFilePath) + "\\" + _returnTask.DataFile + "_result.xml";

                var lstScale = MTCommonDataInput.ScaleInfoInput(inDir + "\\" + mt_task_all.Items[0].DataFile + ".xml");

                if (lstScale == null || lstScale.Items == null || lstScale.Items.Length == 0)
                {
                    var message = string.Concat(ErrorCodeEnum.ErrorInputFile," <", mt_task_all.Items[0].DataFile, "> ");
                    returnParams = new CommonAgentTaskParams()
                    {
                        TaskID = IOParams.TaskID,
                        TaskType = IOParams.TaskType,
                        ErrorCode = ErrorCodeEnum.ErrorInputFile,
                        ErrorMessage = message,
                        TaskStatus = TaskStatusEnum.TaskExecuteFailed
                    };
                    RaiseEventTaskError(returnParams, new MimeMexException(message, ErrorCodeEnum.ErrorInputFile));
                    RunningTask = false;
                    return;
                }

                // Removes scales with a repeated DeviceID, keeping the first. This deduplicated
                // list is also the one written back at the end.
                lstScale.Items = lstScale.Items.Distinct<MTStdScaleInfo>(new ScaleComparer()).ToArray();
                // All three maps are keyed by DeviceID: the delete-group command, the read
                // command, and the data loaded for the delete-group command. Dictionary.Add throws
                // on a repeated key, so a second qualifying command for one scale ends the run in
                // the catch block.
                Dictionary<string, MTStdCommand> dictDelCommands = new Dictionary<string, MTStdCommand>();
                Dictionary<string, MTStdCommand> dictReadCommands = new Dictionary<string, MTStdCommand>();
                Dictionary<string, MT_CMD_Data<MT_CMD_A046>> dictSqlCommands = new Dictionary<string, MT_CMD_Data<MT_CMD_A046>>();
                foreach (var scale in lstScale.Items)
                {
                    if (!_lstResult.ContainsKey(scale.DeviceID))
                    {
                        _lstResult.Add(scale.DeviceID, new MTStdExecuteResult());                      
                    }
                    _lstResult[scale.DeviceID].DeviceID = scale.DeviceID;
                    // StartTime is set before the file checks, so scales that fail below still
                    // carry start and end times.
                    _lstResult[scale.DeviceID].StartTime = DateTime.Now;

                    // A missing or empty command file fails only this scale. The error is stored
                    // on its result and sent as an Executing event, and the loop moves on.
                    if (File.Exists(inDir + "\\" + scale.DeviceID + ".xml") == false)
                    {
                        var message = string.Concat(ErrorCodeEnum.ErrorInputFile," Command File <", scale.DeviceID, "> ");

                        _lstResult[scale.DeviceID].ErrorMessage = message;
                        _lstResult[scale.DeviceID].EndTime = DateTime.Now;

                        returnParams = new CommonAgentTaskParams()
                        {
                            TaskID = IOParams.TaskID,
                            TaskType = IOParams.TaskType,
                            TaskStatus = TaskStatusEnum.Executing,

                            ScaleID = scale.DeviceID,
                            ErrorCode = ErrorCodeEnum.ErrorInputFile,
                            ErrorMessage = message
                        };
                        RaiseEventTaskExecuting(returnParams);
                        continue;
                    }

                    var commands = MTCommonDataInput.CommandInput(inDir + "\\" + scale.DeviceID + ".xml");
                    if (commands == null || commands.Items == null || commands.Items.Length == 0)
                    {
                        var message = string.Concat(ErrorCodeEnum.ErrorInputFile," Command File <", scale.DeviceID, "> ");
                        _lstResult[scale.DeviceID].ErrorMessage = message;
                        _lstResult[scale.DeviceID].EndTime = DateTime.Now;

                        returnParams = new CommonAgentTaskParams()
                        {
                            TaskID = IOParams.TaskID,
                            TaskType = IOParams.TaskType,
                            TaskStatus = TaskStatusEnum.Executing,

                            ScaleID = scale.DeviceID,
                            ErrorCode = ErrorCodeEnum.ErrorInputFile,
                            ErrorMessage = message
                        };
                        RaiseEventTaskExecuting(returnParams);
                        continue;
                    }

                    // Collapses commands that CommandComparer treats as equal, keeping the first.
                    // Those are commands with the same CommandID, or the same CommandText within
                    // the Add/ReplywithDel group or within the read group. Add "X" id 1 followed
                    // by ReplywithDel "X" id 2 leaves only id 1.
                    commands.Items = commands.Items.Distinct<MTStdCommand>(new CommandComparer()).ToArray();
                    // Keyed by CommandID; the Distinct above already merged repeated IDs, so Add
                    // here does not collide.
                    Dictionary<string, MTStdCommandResult> dict = new Dictionary<string, MTStdCommandResult>();
                    foreach (var command in commands.Items)
                    {
                        // CommandText in the result is always "MT_CMD_A046", whatever the
                        // command's own text.
                        MTStdCommandResult mtStdCommandResult = new MTStdCommandResult() 
                        { 
                            CommandID = command.CommandID,
                            StartTime = DateTime.Now,
                            CommandText = "MT_CMD_A046",
                            Control = command.Control,
                            MTDataGuid = command.MTDataGuid
                        };
                        dict.Add(command.CommandID, mtStdCommandResult);
                        switch (command.Control)
                        {
                            case ControlTypeEnum.Add:
                            case ControlTypeEnum.ReplywithDel:
                                // The data file is named by the command's MTDataGuid in the input
                                // directory. It is loaded as MT_CMD_A046 data and later passed to
                                // Delete with the command.
                                if (File.Exists(Path.GetDirectoryName(IOParams.InputFilePath) + "\\" + command.MTDataGuid + ".xml"))
                                {
                                    dictDelCommands.Add(scale.DeviceID, command);
                                    MT_CMD_Data<MT_CMD_A046> inputData = MTStdDataInput.DataInput<MT_CMD_A046>(Path.GetDirectoryName(IOParams.InputFilePath) + "\\" + command.MTDataGuid + ".xml");
                                    dictSqlCommands.Add(scale.DeviceID, inputData);
                                }
                                else
                                {
                                    var message = "Data File Error <" + command.MTDataGuid + "> ";
                                    dict[command.CommandID].ErrorMessage = message;
                                    dict[command.CommandID].EndTime = DateTime.Now;

                                    returnParams = new CommonAgentTaskParams()
                                    {
                                        TaskID = IOParams.TaskID,
                                        TaskType = IOParams.TaskType,
                                        TaskStatus = TaskStatusEnum.Executing,

                                        ScaleID = scale.DeviceID,
                                        CommandID = command.CommandID,
                                        ErrorCode = ErrorCodeEnum.ErrorInputData,
                                        ErrorMessage = message
                                    };
                                    RaiseEventTaskExecuting(returnParams);
                                    // This continue moves to the next command of the foreach,
                                    // skipping the break below. The command keeps its error result
                                    // and is not dispatched.
                                    continue;
                                }
                                break;
                            case ControlTypeEnum.Del:
                            case ControlTypeEnum.RealPara:
                            case ControlTypeEnum.DayFreeze:
                            case ControlTypeEnum.MonthFreeze:
                            case ControlTypeEnum.MonthUsed:
                            case ControlTypeEnum.Load:
                                // Each command in this group gets a new GUID, stored on both the
                                // command and its result. Later it names this scale's output data
                                // file and is written into the scale's output command file.
                                command.MTDataGuid = Guid.NewGuid().ToString();
                                mtStdCommandResult.MTDataGuid = command.MTDataGuid;
                                dictReadCommands.Add(scale.DeviceID, command);
                                break;
                            // An unknown Control value is recorded as an input-data error; the
                            // command stays in the result list but is not dispatched.
                            default :
                                var error = "Control Error <" + command.Control.ToString() + "> ";
                                dict[command.CommandID].ErrorMessage = error;
                                dict[command.CommandID].EndTime = DateTime.Now;

                                returnParams = new CommonAgentTaskParams()
                                {
                                    TaskID = IOParams.TaskID,
                                    TaskType = IOParams.TaskType,
                                    TaskStatus = TaskStatusEnum.Executing,

                                    ScaleID = scale.DeviceID,
                                    CommandID = command.CommandID,
                                    ErrorCode = ErrorCodeEnum.ErrorInputData,
                                    ErrorMessage = error
                                };
                                RaiseEventTaskExecuting(returnParams);
                                break;
                        }
                    }
                    // Result is set only here, after all commands are handled. The callbacks' null
                    // check relies on this.
                    _lstResult[scale.DeviceID].Result = dict.Values.ToArray();
                }

                // Only scales holding a delete-group command are passed, together with their
                // commands and loaded data.
                if (dictDelCommands.Count > 0)
                {
                    var scaleDel = lstScale.Items.Where(scale => dictDelCommands.ContainsKey(scale.DeviceID)).ToList();
                    _receiveTrade.Delete(scaleDel, dictDelCommands, dictSqlCommands);
                }

                if (dictReadCommands.Count>0)
                {
                    var scaleNew = lstScale.Items.Where(scale => dictReadCommands.ContainsKey(scale.DeviceID)).ToList();
                    Dictionary<string, MT_CMD_Data<MT_CMD_A046>> dictData = new Dictionary<string, MT_CMD_Data<MT_CMD_A046>>();
                    // Output fills dictData, and files are written only when it returns true. Each
                    // dictData key is looked up in dictReadCommands, which is keyed by DeviceID,
                    // and the file is named by the GUID assigned earlier, as <output
                    // dir>\<guid>.xml.
                    if (_receiveTrade.Output(scaleNew, dictReadCommands, out dictData))
                    {
                        foreach (var guid in dictData.Keys)
                        {
                            var data = dictData[guid];
                            var fileName = Path.GetDirectoryName(IOParams.OutputFilePath) + "\\" + dictReadCommands[guid].MTDataGuid + ".xml";
                            MTStdDataOutput.DataOutput<MT_CMD_A046>(fileName, data);
                        }
                    }
                }

                // For each scale with a read command, writes a one-command file named
                // <DeviceID>.xml to the output directory, carrying the new MTDataGuid. Every
                // scale's EndTime is then reset to now, including scales that failed earlier.
                foreach (var scale in lstScale.Items)
                {
                    var outCommands = new List<MTStdCommand>();
                    if (dictReadCommands.ContainsKey(scale.DeviceID))
                    {
                        var commands = new MT_CMD_ALL();
                        commands.Items = new MTStdCommand[]{ dictReadCommands[scale.DeviceID] };

                        var fileName = Path.GetDirectoryName(IOParams.OutputFilePath) + "\\" + scale.DeviceID + ".xml";
                        MTCommonDataOutput.CommandDataOutput(fileName, commands);
                    }
                    _lstResult[scale.DeviceID].EndTime = DateTime.Now;
                }

                // The deduplicated scale list is written to the output directory under the same
                // DataFile name it was read from.
                var scaleFilename = Path.GetDirectoryName(IOParams.OutputFilePath) + "\\" + _returnTask.DataFile + ".xml";
                MTCommonDataOutput.ScaleInfoOutput(scaleFilename, lstScale);

                _result.Items = _lstResult.Values.ToArray();
                MTCommonDataOutput.ResultOutput(resultFilename, _result);

                MT_TASK_ALL taskAll = new MT_TASK_ALL()
                {
                    Items = new MTStdTask[] { _returnTask }
                };
                // The task file itself goes to OutputFilePath, the path the caller gave.
                MTCommonDataOutput.TaskOutput(IOParams.OutputFilePath, taskAll);

                returnParams = new CommonAgentTaskParams()
                {
                    TaskID = IOParams.TaskID,
                    TaskType = IOParams.TaskType,
                    TaskStatus = TaskStatusEnum.TaskExecuteComplete
                };
                // Complete is raised even when some scales or commands failed; those failures show
                // only in the result file and in the earlier Executing events.
                RaiseEventTaskComplete(returnParams);
                RunningTask = false;
            }
            catch (Exception exp)
            {
                // Any exception, such as a parse failure, a duplicate dictionary key, a component
                // call or a file write, is reported as SystemError and kept as the inner
                // exception.
                returnParams = new CommonAgentTaskParams()
                {
                    TaskID = IOParams.TaskID,
                    TaskType = IOParams.TaskType,
                    TaskStatus = TaskStatusEnum.TaskExecuteFailed,

                    ErrorCode = ErrorCodeEnum.SystemError,
                    ErrorMessage = exp.Message
                };
                RaiseEventTaskError(returnParams, new MimeMexException(exp.Message, ErrorCodeEnum.SystemError, exp));
                RunningTask = false;
            }
            finally
            {
                // Runs on every path, early returns included, so the next waiting Execute is
                // released.
                _waitHandle.Set();
            }
        }
    }

    /// <summary>
    /// Defines which commands of one scale are duplicates for the Distinct call in Execute. Equals
    /// ignores Control when CommandIDs match, and otherwise needs equal CommandText with both
    /// Controls in the same group. One group is Add and ReplywithDel; the other is Load, MonthUsed,
    /// RealPara, MonthFreeze, Del and DayFreeze. With the constant hash below, Distinct compares
    /// each command against every one kept so far.
    /// </summary>
    class CommandComparer : IEqualityComparer<MTStdCommand>
    {
        public bool Equals(MTStdCommand x, MTStdCommand y)
        {
            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;


            //Check whether the command's properties are equal.
            if (x.CommandID == y.CommandID)
                return true;
            else if (x.CommandText == y.CommandText && (x.Control == ControlTypeEnum.Add || x.Control == ControlTypeEnum.ReplywithDel) && (y.Control == ControlTypeEnum.Add || y.Control == ControlTypeEnum.ReplywithDel))
                return true;
            else if (x.CommandText == y.CommandText && (x.Control==ControlTypeEnum.Load || x.Control==ControlTypeEnum.MonthUsed || x.Control==ControlTypeEnum.RealPara || x.Control==ControlTypeEnum.MonthFreeze || x.Control==ControlTypeEnum.Del || x.Control==ControlTypeEnum.DayFreeze) && (y.Control == ControlTypeEnum.Load || y.Control == ControlTypeEnum.MonthUsed || y.Control == ControlTypeEnum.RealPara || y.Control == ControlTypeEnum.MonthFreeze || y.Control == ControlTypeEnum.Del || y.Control == ControlTypeEnum.DayFreeze))
                return true;
            else
                return false;
        }
        // If Equals() returns true for a pair of objects   
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(MTStdCommand x)
        {

            // A null command gets the same hash as every other command.
            if (Object.ReferenceEquals(x, null)) return 0;

            // Equals joins commands by ID or by command text and kind: only a hash they all share agrees with it.
            return 0;
        }
    }


    /// <summary>
    /// Scales are equal when their DeviceIDs are equal, and the hash comes from DeviceID too, so
    /// Equals and GetHashCode agree.
    /// </summary>
    class ScaleComparer : IEqualityComparer<MTStdScaleInfo>
    {
        public bool Equals(MTStdScaleInfo x, MTStdScaleInfo y)
        {

            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;
            

            //Check whether the scale's properties are equal.
            return x.DeviceID == y.DeviceID;
        }

        // If Equals() returns true for a pair of objects   
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(MTStdScaleInfo x)
        {

            if (Object.ReferenceEquals(x, null)) return 0;

            // A non-null scale with a null DeviceID makes this call throw NullReferenceException,
            // which Execute's catch reports as a system error.
            return x.DeviceID.GetHashCode();
        }
    }
}
