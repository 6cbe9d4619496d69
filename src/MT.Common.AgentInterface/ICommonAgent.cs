using MT.Common.AgentParams;

namespace MT.Common.AgentInterface.CommonAgent
{
    /// <summary>
    /// sender is the agent, not the task component that raised the original event.
    /// </summary>
    public delegate void CommonAgentTaskEvent(ICommonAgent sender, CommonAgentTaskParams e);

    /// <summary>
    /// Used only for TaskWaiting, which carries the task as the IO component handed it in.
    /// </summary>
    public delegate void CommonAgentIOEvent(ICommonAgent sender, CommonAgentIOParams e);

    /// <summary>
    /// The host: passes the task components' progress on to the IO components.
    /// </summary>
    public interface ICommonAgent
    {
        event CommonAgentTaskEvent StartTask;
        event CommonAgentTaskEvent ExecutingTask;
        event CommonAgentTaskEvent ErrorTask;
        event CommonAgentTaskEvent OutputTask;
        event CommonAgentTaskEvent CompleteTask;
        event CommonAgentIOEvent TaskWaiting;
    }
}
