/*
 * Keeps process-wide lookups in three static dictionaries keyed by string. One holds strings, one
 * holds string lists and one holds objects. Each getter returns a default instead of throwing for
 * a missing key: "" for strings, a new empty list for lists, and "" for objects. AddCache keeps
 * the first value stored for a key, while the Update methods overwrite it.
 */
using System.Collections.Generic;
using System.Net;

namespace evridor.User
{
    /// <summary>
    /// 字典操作类 密钥变双开 缓存登录信息
    /// </summary>
    internal class Cache
    {
        /// <summary>
        /// 储存字典缓存登录信息
        /// </summary>
        public static Dictionary<string, string> CacheDictionary = new Dictionary<string, string>();

        /// <summary>
        /// String lists keyed by name. Clear empties this together with CacheDictionary.
        /// </summary>
        public static Dictionary<string, List<string>> CacheList = new Dictionary<string, List<string>>();
        /// <summary>
        /// Arbitrary objects keyed by name. Clear does not empty this dictionary, so its entries
        /// remain until overwritten.
        /// </summary>
        public static Dictionary<string, object> CacheObject = new Dictionary<string, object>();

        /// <summary>
        /// A key that already exists is left unchanged and the new value is ignored, so use
        /// UpdateContent to overwrite. A null key makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static void AddCache(string key, string value)
        {
            try
            {
                if (Exsits(key))
                {
                    return;
                }

                CacheDictionary.Add(key, value);
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog(key, e));
            }
        }

        /// <summary>
        /// 更新字典缓存登录信息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void UpdateContent(string key, string value)
        {
            try
            {
                if (Exsits(key))
                {
                    CacheDictionary[key] = value;
                }
                else
                {
                    CacheDictionary.Add(key, value);
                }
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog(key, e));
            }
        }

        /// <summary>
        /// 更新字典缓存登录信息
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void UpdateList(string key, List<string> value)
        {
            try
            {
                if (ExsitsList(key))
                {
                    // Stores the caller's list reference itself, so later changes to that list are
                    // visible through GetCacheList.
                    CacheList[key] = value;
                }
                else
                {
                    CacheList.Add(key, value);
                }
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog(key, e));
            }
        }

        /// <summary>
        /// 获取字典缓存登录信息
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetCache(string key)
        {
            // A missing key yields "" rather than null, so callers cannot tell a missing key from
            // a stored empty string. A stored null is returned as null, which is why CaiDuanObject
            // checks for both.
            var s = "";
            try
            {
                if (Exsits(key))
                {
                    s = CacheDictionary[key];
                }
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog(key, e));
            }

            return s;
        }
        public static List<string> GetCacheList(string key)
        {
            // A missing key returns a fresh list that is not stored, so adding to it does not
            // change the cache.
            var s = new List<string>();
            try
            {
                if (ExsitsList(key))
                {
                    // Returns the stored list instance, so a caller that modifies it changes the
                    // cached entry.
                    s = CacheList[key];
                }
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog(key, e));
            }

            return s;
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool Exsits(string key)
        {
            return CacheDictionary.ContainsKey(key);
        }
        public static bool ExsitsList(string key)
        {
            return CacheList.ContainsKey(key);
        }

        /// <summary>
        /// 字典缓存登录信息
        /// </summary>
        /// <param name="key"></param>
        public static void Delkey(string key)
        {
            try
            {
                if (Exsits(key))
                {
                    CacheDictionary.Remove(key);
                }
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog(key, e));
            }
        }

        /// <summary>
        /// 字典缓存登录信息
        /// </summary>
        public static void Clear()
        {
            try
            {
                // Clears strings and lists only. CacheObject keeps its entries.
                CacheDictionary.Clear();
                CacheList.Clear();
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog("Clear:", e));
            }
        }

        public static void UpDataFromCache(string key, object value)
        {
            try
            {
                if (CacheObject.ContainsKey(key))
                {
                    CacheObject[key] = value;
                }
                else
                {
                    CacheObject.Add(key, value);
                }
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog(key, e));
            }
        }

        public static object GetDataFromCache(string key)
        {
            // A missing key returns the string "" typed as object. Callers expecting another type
            // get an InvalidCastException on a direct cast, or null with "as".
            object s = "";
            try
            {
                if (CacheObject.ContainsKey(key))
                {
                    s = CacheObject[key];
                }
            }
            catch (WebException e)
            {
                Min.WriteLog(Min.GetErrLog(key, e));
            }

            return s;
        }
    }
}
