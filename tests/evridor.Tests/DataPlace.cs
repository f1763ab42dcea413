/*
 * Test fixture that makes a fresh temporary folder and points Data's folder keys in Cache, and
 * OcrStatusManager.JsonFilePath, at it. Tests change more Cache keys through Set, and Dispose puts
 * every touched key and the status path back, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using evridor.User;

namespace evridor.Tests
{
    /// <summary>
    /// 测试用临时文件夹：Data 的文件夹（MyDocPath、JmOcrFile、JmOcrFileLs、ocrsave）和状态json指向这里，
    /// Dispose 时还原 Cache 里设过的键并删除文件夹
    /// </summary>
    internal sealed class DataPlace : IDisposable
    {
        /// <summary>
        /// Holds the value each key had before the test, or null when Cache did not have the key.
        /// </summary>
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly string statusFile = OcrStatusManager.JsonFilePath;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "evmisc" + Guid.NewGuid().ToString("N"));

        public DataPlace()
        {
            Directory.CreateDirectory(Dir);
            Set("MyDocPath", Dir);
            Set("jpgsave", Path.Combine(Dir, "JmOcrFile"));
            Set("jpgsavels", Path.Combine(Dir, "JmOcrFile", "lingshi"));
            Set("ocrsave", Dir);
            OcrStatusManager.JsonFilePath = Path.Combine(Dir, "ocrStatus.json");
        }

        public string Config => Path.Combine(Dir, "jmconfig.data");

        /// <summary>设 Cache 的键，Dispose 时还原</summary>
        public void Set(string key, string value)
        {
            // Only the first Set of a key records the old value. Setting "rank" to "100" and then
            // to "0" still restores the value from before the test.
            if (!saved.ContainsKey(key))
            {
                saved[key] = Cache.Exsits(key) ? Cache.GetCache(key) : null;
            }
            Cache.UpdateContent(key, value);
        }

        public string File(string name) => Path.Combine(Dir, name);

        public void Dispose()
        {
            foreach (var kv in saved)
            {
                // A key that did not exist is deleted rather than left as an empty string.
                if (kv.Value == null) Cache.Delkey(kv.Key);
                else Cache.UpdateContent(kv.Key, kv.Value);
            }
            OcrStatusManager.JsonFilePath = statusFile;
            // An IOException, such as a file still being open, leaves the folder behind. Other
            // exceptions are not caught.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
