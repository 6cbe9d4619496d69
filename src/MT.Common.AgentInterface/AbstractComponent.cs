/*
 * Defines what the host sees of every component, and a base class that holds the settings path and
 * raises the start, stop, info and error events for subclasses. Subclasses implement Start and
 * Stop and call the protected Raise methods, because an event can only be invoked from its
 * declaring class.
 */
using System;
using MT.Common.AgentParams;

namespace MT.Common.AgentInterface
{
    public delegate void AgentEvent<T>(object sender, T e);

    public delegate void AgentErrorEvent<T>(object sender, T e, MimeMexException ex);

    /// <summary>
    /// What the host sees of every component: settings, state, start/stop and their events.
    /// </summary>
    public interface IComponent
    {
        string ConfigFile { get; }
        bool Used { get; }
        bool Running { get; }

        event EventHandler OnStart;
        event EventHandler OnStop;
        event AgentEvent<CommonAgentRunParams> OnInfo;
        event AgentErrorEvent<CommonAgentRunParams> OnError;

        void Init(string file);
        void Start();
        void Stop();
    }

    public abstract class AbstractComponent : IComponent
    {
        public string ConfigFile { get; protected set; }
        public bool Used { get; protected set; }
        public bool Running { get; protected set; }

        public event EventHandler OnStart;
        public event EventHandler OnStop;
        public event AgentEvent<CommonAgentRunParams> OnInfo;
        public event AgentErrorEvent<CommonAgentRunParams> OnError;

        /// <summary>
        /// Only stores the path; overrides that read settings call this first.
        /// </summary>
        public virtual void Init(string file)
        {
            this.ConfigFile = file;
        }

        public abstract void Start();

        public abstract void Stop();

        protected void RaiseEventStart()
        {
            // Copying the delegate before the null check keeps a handler removed on another thread
            // between the check and the call from causing a NullReferenceException.
            var handler = this.OnStart;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected void RaiseEventStop()
        {
            var handler = this.OnStop;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected void RaiseEventInfo(CommonAgentRunParams e)
        {
            var handler = this.OnInfo;
            if (handler != null) handler(this, e);
        }

        protected void RaiseEventError(CommonAgentRunParams e, MimeMexException ex)
        {
            var handler = this.OnError;
            if (handler != null) handler(this, e, ex);
        }
    }
}
