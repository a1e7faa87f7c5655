using System;
using System.Collections.Generic;

namespace Alrero.ServiceProxy.Generic
{
    /// <summary>
    /// The dictionary is held in the AppDomain data slot, so entries live as long as the AppDomain
    /// and are shared by every caller in it; every access goes through one lock for the AppDomain.
    /// </summary>
    public class AppDomainCacheHelper
    {
        private const string CacheName = "AppDomainCahceHelper";
        private static readonly object _lock = new object();
        private AppDomainCacheHelper()
        { }

        public static object GetObject(string Key)
        {
            lock (_lock)
            {
                object returnObj = null;
                Dictionary<string, object> list = GetCache();
                if (list.ContainsKey(Key))
                    returnObj = list[Key];
                return returnObj;
            }
        }
        public static void RemoveObject(string Key)
        {
            lock (_lock)
            {
                Dictionary<string, object> list = GetCache();
                list.Remove(Key);
            }
        }
        /// <summary>
        /// Never overwrites: returns false and keeps the existing value when the key is already
        /// present.
        /// </summary>
        public static bool SetObject(string Key, object Data)
        {
            lock (_lock)
            {
                bool success = false;
                Dictionary<string, object> list = GetCache();
                if (!list.ContainsKey(Key))
                {
                    list.Add(Key, Data);
                    success = true;
                }
                return success;
            }
        }

        private static Dictionary<string, object> GetCache()
        {
            Dictionary<string, object> list = (Dictionary<string, object>)AppDomain.CurrentDomain.GetData(CacheName);
            if (list == null)
            {
                list = new Dictionary<string, object>();
                AppDomain.CurrentDomain.SetData(CacheName, list);
            }
            return list;
        }
    }
}
