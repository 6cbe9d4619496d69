using System;
using System.Collections.Generic;
using System.ServiceModel;

using MT.Common.AgentParams;

namespace MimeMex.XmlWCFIO.Core
{
    /// <summary>
    /// A callback contract needs a session, so clients must use a duplex binding that supports
    /// sessions. Every operation may open the session and none ends it, so the session lasts until
    /// the channel closes.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IXmlWCFIOCallback))]
    public interface IXmlWCFIOServer
    {
        /// <summary>
        /// Выполнить задачу по вводу с файла
        /// </summary>
        /// <param name="taskID">ID задачи, если указать null выполнится по порядку GetTasks()</param>
        /// <param name="input">входной файл</param>
        /// <param name="output">выходной файл</param>
        [OperationContract(IsOneWay = false, IsInitiating = true, IsTerminating = false)]
        void ExecuteInFile(String taskID, String input, String output);
        /// <summary>
        /// Выполнить задачу по вводу с структуры
        /// </summary>
        /// <param name="taskID">ID задачи, если указать null выполнится по порядку GetTasks()</param>
        /// <param name="inputData">входные данные InputParams</param>
        [OperationContract(IsOneWay = false, IsInitiating = true, IsTerminating = false)]
        void ExecuteInStruct(String taskID, InputParams inputData);
        /// <summary>
        /// Выполнить задачу по вводу с String
        /// </summary>
        /// <param name="taskID">ID задачи, если указать null выполнится по порядку GetTasks()</param>
        /// <param name="inputData">входные данные string(XML)</param>
        [OperationContract(IsOneWay = false, IsInitiating = true, IsTerminating = false)]
        void ExecuteInString(String taskID, String inputData);
        /// <summary>
        /// Прервать задачу
        /// </summary>
        /// <param name="taskID">ID задачи, если указать null выполнится по порядку запущенных GetRunTask()</param>
        [OperationContract(IsOneWay = false, IsInitiating = true, IsTerminating = false)]
        void Terminate(String taskID);
        /// <summary>
        /// Вернуть все задачи
        /// </summary>
        [OperationContract(IsOneWay = false, IsInitiating = true, IsTerminating = false)]
        List<CommonAgentIOParams> GetTasks();        
        ///<summary>
        ///Для установки соединения 
        ///</summary>
        [OperationContract(IsOneWay = false, IsInitiating = true, IsTerminating = false)]
        void Connect();
    }
}
