/*
 * Wraps a Core.IXmlWCFIOCallback so the service can push task events to one client without needing
 * to know whether that client is still reachable. Each method passes its parameter unchanged to
 * the matching callback method and swallows any exception that call throws.
 */
using MT.Common.AgentParams;
using MTStdDataExchange.Entity;
using System;
using System.ServiceModel;

namespace MimeMex.XmlWCFIO.WCFService
{
    /// <summary>
    /// 服务关联的事件接口(WCF回调)的封装
    /// </summary>
    public class WCFIOCallback
    {
        private MimeMex.XmlWCFIO.Core.IXmlWCFIOCallback Callback { get; set; }
        /// <summary>
        /// Keeps the given callback for the life of the wrapper. A null callback is not rejected
        /// here; each later call then fails inside its own try and is ignored.
        /// </summary>
        public WCFIOCallback(Core.IXmlWCFIOCallback callback)
        {
            this.Callback = callback;
        }

        /// <summary>
        /// 启动任务
        /// </summary>
        /// <param name="e"></param>        
        public void StartTask(CommonAgentTaskParams e)
        {
            // An exception from the client call, such as one from a closed or faulted channel,
            // ends here and never reaches the caller.
            try
            {
                this.Callback.StartTask(e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 完成任务
        /// </summary>
        /// <param name="e"></param>        
        public void CompleteTask(CommonAgentTaskParams e)
        {
            try
            {
                this.Callback.CompleteTask(e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 异常
        /// </summary>
        /// <param name="e"></param>        
        public void ErrorTask(CommonAgentTaskParams e)
        {
            try
            {
                this.Callback.ErrorTask(e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="e"></param>  
        public void ExecutingTask(CommonAgentTaskParams e)
        {
            try
            {
                this.Callback.ExecutingTask(e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 等待
        /// </summary>
        /// <param name="e"></param>
        public void TaskWaiting(CommonAgentIOParams e)
        {
            try
            {
                this.Callback.TaskWaiting(e);
            }
            catch (Exception)
            {
            }
        }
    }
}
