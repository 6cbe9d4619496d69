using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MTStdDataExchange.Entity;

namespace MT.Common.AgentParams
{
    /// <summary>
    /// Start, stop, info and error events of a component.
    /// </summary>
    public class CommonAgentRunParams
    {
        /// <summary>
        /// The host writes EventInfo joined by " | ". OtherInfo is not written.
        /// </summary>
        public DateTime EventTime { get; set; }
        public List<string> EventInfo { get; set; }
        public object OtherInfo { get; set; }
        public ErrorCodeEnum ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// A task as an IO component hands it to the agent.
    /// </summary>
    public class CommonAgentIOParams
    {
        public string TaskID { get; set; }
        /// <summary>
        /// Matched against the task component's ModuleType metadata as text.
        /// </summary>
        public int TaskType { get; set; }
        public int IOType { get; set; }
        public string InputFilePath { get; set; }
        public string OutputFilePath { get; set; }
        /// <summary>
        /// The host sets this to Waiting when the task component is busy.
        /// </summary>
        public TaskStatusEnum TaskStatus { get; set; }
        public ErrorCodeEnum ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Progress and result of a task.
    /// </summary>
    public class CommonAgentTaskParams
    {
        public string TaskID { get; set; }
        public int TaskType { get; set; }
        public TaskStatusEnum TaskStatus { get; set; }
        public string ScaleID { get; set; }
        public string CommandID { get; set; }
        public int Total { get; set; }
        public int Succeed { get; set; }
        public int Failed { get; set; }
        public ErrorCodeEnum ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public TaskResultParams TaskResult { get; set; }
    }

    /// <summary>
    /// Output of a task read back for the IO component: task, results and data by command ID.
    /// </summary>
    [KnownType("GetKnownType")]
    public class TaskResultParams
    {
        public MT_TASK_ALL Tasks { get; set; }
        public MT_RESULT_ALL Results { get; set; }
        /// <summary>
        /// Values are typed by interface, so the serializer needs the concrete types listed by
        /// GetKnownType.
        /// </summary>
        public Dictionary<string, MT_CMD_Data<IMTStdData>> Data { get; set; }

        /// <summary>
        /// The KnownType attribute finds this method by name. Only direct, non-abstract subclasses
        /// of MTStdData in its own assembly are listed.
        /// </summary>
        private static Type[] GetKnownType()
        {
            return typeof(MTStdData).Assembly.GetTypes().Where(o => o.IsClass && !o.IsAbstract && o.BaseType == typeof(MTStdData)).ToArray();
        }
    }

    [Serializable]
    public class MimeMexException : Exception
    {
        /// <summary>
        /// ErrorCode travels with the exception, so handlers can tell cases apart without parsing
        /// the message.
        /// </summary>
        public MimeMexException(string message, ErrorCodeEnum errorCode) : base(message)
        {
            this.ErrorCode = errorCode;
        }

        public MimeMexException(string message, ErrorCodeEnum errorCode, Exception inner) : base(message, inner)
        {
            this.ErrorCode = errorCode;
        }

        public ErrorCodeEnum ErrorCode { get; protected set; }
    }
}
