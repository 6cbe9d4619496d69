/*
 * Lets a component bring tasks in and receive their progress. A subclass raises OnStartTask to
 * hand a task to the host. The host calls SetCommonAgent once during Load, after which the six
 * virtual handlers receive every task event the host raises. The handlers do nothing by default,
 * so a subclass overrides only those it needs. RaiseEventCompleteTask signals that the component
 * has finished with a task's output.
 */
using MT.Common.AgentInterface.CommonAgent;
using MT.Common.AgentParams;

namespace MT.Common.AgentInterface.IOComponent
{
    /// <summary>
    /// A component through which tasks come in and their progress goes out.
    /// </summary>
    public interface IIOComponent : IComponent
    {
        event AgentEvent<CommonAgentIOParams> OnStartTask;
        event AgentEvent<CommonAgentTaskParams> OnCompleteTask;

        /// <summary>
        /// Joins the component to the agent whose task events it reports.
        /// </summary>
        void SetCommonAgent(ICommonAgent agent);
    }

    public abstract class AbstractIOComponent : AbstractComponent, IIOComponent
    {
        public event AgentEvent<CommonAgentIOParams> OnStartTask;
        public event AgentEvent<CommonAgentTaskParams> OnCompleteTask;

        /// <summary>
        /// Subscribes without ever unsubscribing; a second call would deliver each event twice.
        /// </summary>
        public void SetCommonAgent(ICommonAgent agent)
        {
            agent.StartTask += this.CommonAgentStartTask;
            agent.ExecutingTask += this.CommonAgentExecutingTask;
            agent.ErrorTask += this.CommonAgentErrorTask;
            agent.OutputTask += this.CommonAgentOutputTask;
            agent.CompleteTask += this.CommonAgentCompleteTask;
            agent.TaskWaiting += this.CommonAgentTaskWaiting;
        }

        protected void RaiseEventStartTask(CommonAgentIOParams e)
        {
            var handler = this.OnStartTask;
            if (handler != null) handler(this, e);
        }

        protected void RaiseEventCompleteTask(CommonAgentTaskParams e)
        {
            // The host queues its CompleteTask for each of these on a thread-pool thread, so the
            // handler returns before CompleteTask is raised.
            var handler = this.OnCompleteTask;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// These run on the thread that raised the host event: a task's own thread, or a pool
        /// thread for CompleteTask.
        /// </summary>
        protected virtual void CommonAgentStartTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
        }

        protected virtual void CommonAgentExecutingTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
        }

        protected virtual void CommonAgentErrorTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
        }

        protected virtual void CommonAgentOutputTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
        }

        protected virtual void CommonAgentCompleteTask(ICommonAgent sender, CommonAgentTaskParams e)
        {
        }

        protected virtual void CommonAgentTaskWaiting(ICommonAgent sender, CommonAgentIOParams e)
        {
        }
    }
}
