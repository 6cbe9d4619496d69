using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;

using MTStdDataExchange.Entity;

namespace MimeMex.XmlWCFIO.Core
{
    /// <summary>
    /// Input parameters to XmlWCFIO lib.
    /// </summary>
    [DataContract]
    [KnownType("GetKnownType")]
    public class InputParams
    {
        /// <summary>
        /// To all run commands
        /// </summary>
        [DataMember]
        public MT_TASK_ALL Tasks
        {
            get;
            set;
        }
        /// <summary>
        /// To all run commands
        /// </summary>
        [DataMember]
        public MT_SCALE_ALL Scales
        {
            get;
            set;
        }
        /// <summary>
        /// To specific commands. Key=<see cref="MT_CMD_ALL.P_CMD"/>, Value=<see cref="MT_CMD_ALL"/>
        /// </summary>
        [DataMember]
        public Dictionary<string, MT_CMD_ALL> Commands
        {
            get;
            set;
        }
        /// <summary>
        /// To specific data. Key=<see cref="MT_CMD_Data{T}.CMD"/>, Value=<see cref="MT_CMD_Data{T}"/>
        /// </summary>
        [DataMember]
        public Dictionary<string, MT_CMD_Data<IMTStdData>> Data
        {
            get;
            set;
        }

        /// <summary>
        /// This name must match the KnownType attribute string. The serializer calls it to learn
        /// which concrete types may stand behind IMTStdData in Data.
        /// </summary>
        private static Type[] GetKnownType()
        {
            List<Type> types = new List<Type>();
            //from entity
            Assembly asm = Assembly.Load("MTStdDataExchange");
            Type[] asmTypes = asm.GetTypes();
            foreach (Type tp in asmTypes)
            {
                // Only direct subclasses of MTStdData are registered. A class deriving from one of
                // them fails the BaseType check and is left out.
                if (tp.IsClass && !tp.IsAbstract && !tp.IsGenericType && tp.BaseType == typeof(MTStdData))
                {
                    types.Add(tp);
                }
            }            
            return types.ToArray();
        }
    }
}
