/*
 * Treats two lazily created components as the same module when the ModuleID and ModuleType values
 * in their metadata match as strings.
 */
using System;
using System.Collections.Generic;

namespace MimeMex.ReceiveTradeTask
{
    class ModuleComparer<T> : IEqualityComparer<Lazy<T, Dictionary<string, object>>> where T : Interface.IBaseComponent
    {
        public bool Equals(Lazy<T, Dictionary<string, object>> x, Lazy<T, Dictionary<string, object>> y)
        {
            if (Object.ReferenceEquals(x, y)) return true;
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;
            // If either side has a null ID or type, the pair is unequal, even when both are null.
            // A missing key throws KeyNotFoundException.
            if (x.Metadata["ModuleID"] == null || y.Metadata["ModuleID"] == null)
                return false;
            if (x.Metadata["ModuleType"] == null || y.Metadata["ModuleType"] == null)
                return false;
            return (x.Metadata["ModuleID"].ToString() == y.Metadata["ModuleID"].ToString())
                && (x.Metadata["ModuleType"].ToString() == y.Metadata["ModuleType"].ToString());
        }

        public int GetHashCode(Lazy<T, Dictionary<string, object>> obj)
        {
            if (Object.ReferenceEquals(obj, null)) return 0;
            // Only ModuleID feeds the hash, so entries with the same ID but different ModuleType
            // share a bucket and are then told apart by Equals.
            return obj.Metadata["ModuleID"].GetHashCode();
        }
    }
}
