/*
 * Declares the callback contract a WCF service uses to push task notifications to its client, and
 * an abstract base that implements every operation as an empty virtual method. Each operation is
 * one-way, so the sender does not wait for the handler to finish; a client subclasses the base and
 * overrides only the notifications it needs.
 */
using System.ServiceModel;

using MT.Common.AgentParams;

namespace MimeMex.XmlWCFIO.Core
{
    /// <summary>
    /// Задание обратных вызовов
    /// </summary>
    [ServiceContract]
    public interface IXmlWCFIOCallback
    {
        /// <summary>
        /// Старт задания
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void StartTask(CommonAgentTaskParams e);
        /// <summary>
        /// Успешное выполнение
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CompleteTask(CommonAgentTaskParams e);
        /// <summary>
        /// Ошибочное выполнение
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ErrorTask(CommonAgentTaskParams e);
        /// <summary>
        /// Промежуточный статус
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ExecutingTask(CommonAgentTaskParams e);
        ///<summary>
        ///Ожидание выполнения
        ///</summary>
        [OperationContract(IsOneWay = true)]
        void TaskWaiting(CommonAgentIOParams e);
    }

    /// <summary>
    /// Базовый класс
    /// </summary>
    public abstract class AbstractXmlWCFIOCallback : IXmlWCFIOCallback
    {
        #region IXmlWCFIOCallback Members

        /// <summary>
        /// Does nothing unless overridden; all five methods here follow this pattern, so unhandled
        /// notifications are silently dropped.
        /// </summary>
        public virtual void StartTask(CommonAgentTaskParams e)
        {
        }

        public virtual void CompleteTask(CommonAgentTaskParams e)
        {
        }

        public virtual void ErrorTask(CommonAgentTaskParams e)
        {
        }

        public virtual void ExecutingTask(CommonAgentTaskParams e)
        {
        }

        /// <summary>
        /// Unlike the other four, this receives CommonAgentIOParams rather than
        /// CommonAgentTaskParams.
        /// </summary>
        public virtual void TaskWaiting(CommonAgentIOParams e)
        {
        }
        #endregion
    }
}
