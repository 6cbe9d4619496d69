namespace MT.Common.AgentParams
{
    /// <summary>
    /// Error codes of the agent and its components.
    /// </summary>
    public enum ErrorCodeEnum
    {
        /// <summary>
        /// None is 0, the default of a new params object. The members after it number on from 1, so
        /// inserting one in the middle renumbers the rest.
        /// </summary>
        None = 0,
        Exception,
        Ex_General,
        SystemError,
        OtherError,
        OperationError,
        ERR_RUNTIMEERROR,
        InitSetingsError,
        SCALEINFO_ERROR,
        ERROR_PROCDATA,
        DataErr,
        UnformattedData,
        UdpCRCError,
        ErrorInputFile,
        ErrorInputData,
        InputDataInvalidOrEmpty,
        TaskNameExist
    }

    /// <summary>
    /// States of a task.
    /// </summary>
    public enum TaskStatusEnum
    {
        /// <summary>
        /// Starting is 0, the default status of a new params object.
        /// </summary>
        Starting,
        Waiting,
        Executing,
        Outputing,
        Completed,
        TaskExecuteComplete,
        TaskExecuteFailed,
        ErrorInOutput,
        Error
    }

    /// <summary>
    /// How an IO component hands a task over: file paths (0) or data it wrote itself (1).
    /// </summary>
    public static class IOTypeEnum
    {
        /// <summary>
        /// Plain int constants, compared against CommonAgentIOParams.IOType.
        /// </summary>
        public const int InputFilePath_OutputFilePath = 0;
        public const int InputFileByte_OutputFileByte = 1;
    }
}
