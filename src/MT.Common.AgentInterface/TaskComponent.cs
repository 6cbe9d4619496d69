/*
 * Lets a component execute tasks of one ModuleType and report their progress. The host calls
 * Execute on a new thread per task while holding a lock on the component, so through the host only
 * one Execute runs per instance at a time. The host passes OnStartTask, OnTaskExecuting and
 * OnTaskError on as events of the same kind, and OnTaskComplete as OutputTask.
 */
using MT.Common.AgentParams;

namespace MT.Common.AgentInterface.TaskComponent
{
    /// <summary>
    /// A component that executes tasks of its ModuleType.
    /// </summary>
    public interface ITaskComponent : IComponent
    {
        bool RunningTask { get; }

        event AgentEvent<CommonAgentTaskParams> OnStartTask;
        event AgentEvent<CommonAgentTaskParams> OnTaskExecuting;
        event AgentErrorEvent<CommonAgentTaskParams> OnTaskError;
        event AgentEvent<CommonAgentTaskParams> OnTaskComplete;

        /// <summary>
        /// Runs synchronously; the host's lock is held until this returns or throws.
        /// </summary>
        void Execute(CommonAgentIOParams e);
    }

    public abstract class AbstractTaskComponent : AbstractComponent, ITaskComponent
    {
        /// <summary>
        /// Only subclasses set these three; nothing here changes them.
        /// </summary>
        public bool RunningTask { get; protected set; }
        public string TaskID { get; protected set; }
        public CommonAgentIOParams IOParams { get; protected set; }

        public event AgentEvent<CommonAgentTaskParams> OnStartTask;
        public event AgentEvent<CommonAgentTaskParams> OnTaskExecuting;
        public event AgentErrorEvent<CommonAgentTaskParams> OnTaskError;
        public event AgentEvent<CommonAgentTaskParams> OnTaskComplete;

        /// <summary>
        /// OnTaskError's subscriber in the host writes the error code and message, and ignores the
        /// exception argument.
        /// </summary>
        public abstract void Execute(CommonAgentIOParams e);

        protected void RaiseEventStartTask(CommonAgentTaskParams e)
        {
            var handler = this.OnStartTask;
            if (handler != null) handler(this, e);
        }

        protected void RaiseEventTaskExecuting(CommonAgentTaskParams e)
        {
            var handler = this.OnTaskExecuting;
            if (handler != null) handler(this, e);
        }

        protected void RaiseEventTaskError(CommonAgentTaskParams e, MimeMexException ex)
        {
            var handler = this.OnTaskError;
            if (handler != null) handler(this, e, ex);
        }

        protected void RaiseEventTaskComplete(CommonAgentTaskParams e)
        {
            var handler = this.OnTaskComplete;
            if (handler != null) handler(this, e);
        }
    }
}
