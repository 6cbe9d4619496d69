/*
 * Lazily creates and caches one event object per requested type, so every caller asking this
 * aggregator for the same T receives the same shared instance.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 自定义事件类。
    /// </summary>
    [Export(typeof(IEventAggregator))]
    public class EventAggregator : IEventAggregator
    {
        private List<IBaseEvent> _lstEvent;

        public EventAggregator()
        {
            this._lstEvent = new List<IBaseEvent>();
        }

        public T GetEvent<T>()
        {
            // The first request for T builds it with its parameterless constructor. OfType also
            // matches subclasses, so a cached derived event satisfies a request for its base type.
            if (this._lstEvent.OfType<T>().FirstOrDefault() == null)
            {
                this._lstEvent.Add(System.Activator.CreateInstance<T>() as IBaseEvent);
            }
            return this._lstEvent.OfType<T>().FirstOrDefault();
        }
    }
}
