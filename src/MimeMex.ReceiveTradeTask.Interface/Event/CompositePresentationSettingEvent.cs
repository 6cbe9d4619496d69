/*
 * Same keyed publish/subscribe event as CompositePresentationEvent, except the sender must be a
 * settings page. Callbacks are stored by string key, started asynchronously on Publish, and every
 * access to the dictionary runs under a lock on the instance.
 */
using System;
using System.Collections.Generic;

namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 自定义事件。
    /// </summary>
    public class CompositePresentationSettingEvent<T1, T2> : IBaseEvent
        where T1 : IBaseSetting
        where T2 : new()
    {
        private Dictionary<string, Action<T1, T2>> _dictHandler;

        public CompositePresentationSettingEvent()
        {
            this._dictHandler = new Dictionary<string, Action<T1, T2>>();
        }

        public void Subscribe(string guid, Action<T1, T2> callback)
        {
            lock (this)
            {
                // Subscribing again under an existing key leaves the earlier callback in place and
                // discards the new one.
                if (this._dictHandler.ContainsKey(guid))
                {
                    return;
                }

                this._dictHandler.Add(guid, callback);
                return;
            }
        }

        public void Publish(T1 sender, T2 parameter)
        {
            lock (this)
            {
                foreach (string key in this._dictHandler.Keys)
                {
                    // Each handler is started with BeginInvoke and not awaited. The lock is
                    // therefore held only while the calls are queued, and a handler's failure
                    // never reaches the publisher.
                    this._dictHandler[key].BeginInvoke(sender, parameter, null, null);
                }
            }
        }

        public void Unsubscribe(string guid)
        {
            lock (this)
            {
                // Dictionary.Remove returns false for an absent key, so unsubscribing twice is
                // harmless.
                this._dictHandler.Remove(guid);
            }
        }
    }
}
