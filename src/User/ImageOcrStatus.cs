/*
 * Keeps a JSON list of per-image OCR records on disk. Each record is keyed by the normalized,
 * URL-encoded base name that GetJpgName produces. Every lookup reloads the whole file through
 * LoadOcrStatus, and every change rewrites it through SaveOcrStatus, so no list is held in memory
 * between calls. UpdateOcrStatus fills new records with a path and timestamp from GetOcrJson,
 * which prefers an existing record and otherwise falls back to the Cache; an update never clears a
 * recognized flag. The cleanup methods drop records whose image is missing from the
 * Data.JmOcrFile() folder, delete recognized images and their records, or delete the whole JSON
 * file once it is older than 48 hours.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

using System.Web;

namespace evridor.User
{
    /// <summary>
    /// One record per image, serialized as one element of the JSON array.
    /// </summary>
    public class ImageOcrStatus
    {
        public string FileName { get; set; }
        public string Pathname { get; set; }
        /// <summary>
        /// Kept as text; GetOcrJson supplies either a string that DateTime.TryParse accepted or the
        /// fixed fallback "1900-01-01 01:01:01".
        /// </summary>
        public string LastModified { get; set; }
        public bool IsRecognized { get; set; }//是否已经识别过，识别了不能再识别，否则覆盖，丢失内容

    }

    public static class OcrStatusManager
    {
        /// <summary>
        /// Set once from Data.ocrStatus_FilePath; every load, save and age check in this class uses
        /// whatever path it holds at call time.
        /// </summary>
        public static string JsonFilePath = Data.ocrStatus_FilePath;
        public static List<ImageOcrStatus> LoadOcrStatus()
        {
            try
            {
                if (File.Exists(JsonFilePath))
                {
                    string jsonContent = File.ReadAllText(JsonFilePath);
                    // Content of 10 characters or fewer, such as "[]" or whitespace, is treated as
                    // no records and is not deserialized.
                    if (jsonContent.Length > 10)
                    {
                        return JsonConvert.DeserializeObject<List<ImageOcrStatus>>(jsonContent);
                    }
                    return new List<ImageOcrStatus>();
                }
                return new List<ImageOcrStatus>();
            }
            catch (Exception ex)
            {
                // Any read or parse error yields an empty list, so callers cannot tell a broken
                // file from an empty one.
                Console.WriteLine("Error occurred while loading OCR status. Exception message: " + ex.Message);
                Min.WriteLog(Min.GetErrLog("", ex));
                return new List<ImageOcrStatus>();
            }

        }
        public static void SaveOcrStatus(List<ImageOcrStatus> ocrStatusList)
        {
            // Has no try/catch, so write errors reach the caller; UpdateOcrStatus catches them,
            // but DeleteOcrStatus and the cleanup loops do not.
            string jsonContent = JsonConvert.SerializeObject(ocrStatusList, Formatting.Indented);
            File.WriteAllText(JsonFilePath, jsonContent);
        }




        public static void UpdateOcrStatus(string fileName, bool isRecognized = false, bool remove = false)
        {
            try
            {
                // Only the empty string is rejected here; every other name goes through GetJpgName
                // first.
                if (fileName == "") return;
                string jpgname = GetJpgName(fileName);
                // 检查是否需要删除
                if (remove)
                {
                    // Passes the normalized name, which DeleteOcrStatus normalizes again through
                    // GetJpgName.
                    DeleteOcrStatus(jpgname);
                    return;
                }
                List<ImageOcrStatus> ocrStatuses = LoadOcrStatus();

                // Each GetOcrJson call reloads the status file. If GetOcrJson hit an error, its
                // dictionary lacks these keys, the indexer throws, and the catch below skips the
                // save.
                string pathname = GetOcrJson(jpgname)["pathname"];
                string lastModified = GetOcrJson(jpgname)["getlastModified"];
                // Matches by exact string comparison, so both sides must be in the form GetJpgName
                // returns.
                ImageOcrStatus statusRec = ocrStatuses.Find(item => item.FileName == jpgname);
                // An existing record keeps its first Pathname and LastModified; only the flag can
                // change, and only from false to true.
                if (statusRec != null)
                {
                    // 不识别过的才能重写识别  识别后的文本不能丢失
                    if (!statusRec.IsRecognized & isRecognized)
                        statusRec.IsRecognized = isRecognized;
                }
                else
                {
                    // Add a new record
                    ocrStatuses.Add(new ImageOcrStatus { FileName = jpgname, Pathname = pathname, LastModified = lastModified, IsRecognized = isRecognized });
                }
                // Runs even when nothing changed, which refreshes the file's write time used by
                // DeleteFileIfOlderThan48Hours.
                SaveOcrStatus(ocrStatuses);
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        public static string GetOcrLastModified(string fileName)
        {
            string jpgname = GetJpgName(fileName);
            List<ImageOcrStatus> ocrStatuses = LoadOcrStatus();
            ImageOcrStatus statusRec = ocrStatuses.Find(item => item.FileName == jpgname);
            if (statusRec != null)
            {
                return statusRec.LastModified;
            }
            else
            {
                return "";
            }
        }
        public static string GetOcrPathname(string fileName)
        {
            string jpgname = GetJpgName(fileName);
            List<ImageOcrStatus> ocrStatuses = LoadOcrStatus();
            ImageOcrStatus statusRec = ocrStatuses.Find(item => item.FileName == jpgname);
            if (statusRec != null)
            {
                return statusRec.Pathname;
            }
            else
            {
                return "";
            }
        }
        public static bool GetOcrStatus(string fileName)
        {
            string jpgname = GetJpgName(fileName);
            List<ImageOcrStatus> ocrStatuses = LoadOcrStatus();
            ImageOcrStatus statusRec = ocrStatuses.Find(item => item.FileName == jpgname);
            if (statusRec != null)
            {
                return statusRec.IsRecognized;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// When no record matches, nothing is written.
        /// </summary>
        public static void DeleteOcrStatus(string fileName)
        {
            string jpgname = GetJpgName(fileName);
            List<ImageOcrStatus> ocrStatuses = LoadOcrStatus();
            // Find the record to be deleted
            ImageOcrStatus recordToDelete = ocrStatuses.Find(item => item.FileName == jpgname);
            if (recordToDelete != null)
            {
                // Remove the record and save the updated list
                ocrStatuses.Remove(recordToDelete);
                SaveOcrStatus(ocrStatuses);
            }
        }
        //url编码文件名.jpg 最后返回 url编码文件名。
        public static string GetJpgName(string fileName)
        {
            // Decodes once. Then it strips the directory and extension when the name is longer
            // than 10 characters and Data.IsPath accepts the directory part, strips only the
            // extension for a ".jpg" name without such a directory, and otherwise keeps the name
            // as given.
            fileName = HttpUtility.UrlDecode(fileName, System.Text.Encoding.UTF8);
            string jpgname;
            string filePath = Path.GetDirectoryName(fileName);// 使用 Path.GetDirectoryName() 方法获取不包含文件名的路径

            var ext = Path.GetExtension(fileName);
            // The extension check is case-sensitive, so a short "x.JPG" keeps its extension.
            if ((fileName.Length > 10) && Data.IsPath(filePath))
            {     // 20231020_191639.jpg
                jpgname = Path.GetFileName(fileName);
                jpgname = Path.GetFileNameWithoutExtension(jpgname);
            }
            else if ((ext == ".jpg" && !Data.IsPath(filePath) ))
            {
                jpgname = Path.GetFileNameWithoutExtension(fileName);
            }
            else
            {
                jpgname = fileName;
            }
            // With the decode at the start, the name is decoded three times, so text encoded up to
            // three times becomes plain before the single re-encode below.
            jpgname = HttpUtility.UrlDecode(jpgname, System.Text.Encoding.UTF8);
            jpgname = HttpUtility.UrlDecode(jpgname, System.Text.Encoding.UTF8);

            if (!Min.IsPossiblyDoubleEncoded(jpgname))
            {
                // Encoding turns, for example, spaces into "+"; a name such as "20231020_191639"
                // is unchanged.
                jpgname = HttpUtility.UrlEncode(jpgname, System.Text.Encoding.UTF8);
            }

            return jpgname;
        }

        /// <summary>
        /// 将json超过48小时删除
        /// </summary>
        public static void DeleteFileIfOlderThan48Hours()
        {
            try
            {
                // The age is measured from the last write, and every SaveOcrStatus rewrites the
                // file, so the 48 hours count from the last change.
                if (File.Exists(JsonFilePath))
                {
                    DateTime lastWriteTime = File.GetLastWriteTime(JsonFilePath);
                    if ((DateTime.Now - lastWriteTime).TotalHours > 48)
                    {
                        Pic.DeleteFile(JsonFilePath);
                    }
                }
            }
            catch (Exception ex)
            {

                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// 将FileName不在jmocrjpg清理 
        /// </summary>
        public static void DeleteFileIfOnFile()
        {
            // The file is rewritten after each removal. The index stays put after RemoveAt because
            // the next record shifts into position i.
            List<ImageOcrStatus> ocrStatuses = LoadOcrStatus();

            int i = 0;
            while (i < ocrStatuses.Count)
            {
                ImageOcrStatus statusRec = ocrStatuses[i];
                string jpgname = HttpUtility.UrlDecode(statusRec.FileName, System.Text.Encoding.UTF8); //为了判断是否文件存在
                string fileOCR = Path.Combine(Data.JmOcrFile(), jpgname + ".jpg");

                // A record whose decoded name is empty is dropped together with those whose
                // "<name>.jpg" is absent from the Data.JmOcrFile() folder.
                if ((jpgname == "") || (!File.Exists(fileOCR)))
                {
                    ocrStatuses.RemoveAt(i); // 从列表中移除满足条件的记录
                    SaveOcrStatus(ocrStatuses);
                }

                else
                {
                    i++; // 继续处理下一个记录
                }
            }
        }

        /// <summary>
        /// 已经识别过的文件，删除在jmocrjpg目录里的图像及其记录
        /// </summary>
        public static void DeleteFileOK()
        {
            // This local list is never saved; disk changes come from DeleteOcrStatus, and the list
            // is trimmed alongside so the loop stays in step.
            List<ImageOcrStatus> ocrStatuses = LoadOcrStatus();

            int i = 0;
            while (i < ocrStatuses.Count)
            {
                ImageOcrStatus statusRec = ocrStatuses[i];
                string jpgname = HttpUtility.UrlDecode(statusRec.FileName, System.Text.Encoding.UTF8);
                string fileOCR = Path.Combine(Data.JmOcrFile(), jpgname + ".jpg");

                //已经识别的json文件， 从文件列表中删除，删除对应的图片文件
                if (GetOcrStatus(fileOCR)) //已识别过的
                {
                    Pic.DeleteFile(fileOCR); // 识别过的jpg删除
                    DeleteOcrStatus(fileOCR); // 将识别过得那条记录，完全删除
                    ocrStatuses.RemoveAt(i);
                }

                else
                {
                    i++; // 继续处理下一个记录
                }
            }
        }
        /// <summary>
        /// 汇总读取json，返回两个值
        /// pathname  //从状态 json 里取，没有则从 Cache 里取
        /// getlastModified //最后修改时间
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetOcrJson(string jpgname)// Dictionary<string, string>
        {
            // Keys are "pathname" and "getlastModified"; after a caught error the dictionary may
            // hold only one of them or neither.
            Dictionary<string, string> ocrJson = new Dictionary<string, string>();

            try
            {
                DateTime lastModified = DateTime.MinValue;
                string pathname = "";
                string lastModifiedStr = "";

                //读取最新的 json文件，超过48小时这个文件是删除的
                string getlastModified = GetOcrLastModified(jpgname);
                if (getlastModified != "") //如果有，读取是当前文件
                {
                    pathname = GetOcrPathname(jpgname);
                    lastModifiedStr = getlastModified;
                }
                else //如果没有，从 Cache 里读取
                {
                    // The Cache key is the name without extension plus "_path"; when it is empty,
                    // DateTime.MinValue is formatted and used instead.
                    pathname = Cache.GetCache(Path.GetFileNameWithoutExtension(jpgname) + "_path");
                    if (pathname != "")
                    {
                        lastModified = new FileInfo(pathname).LastWriteTime;
                    }
                    lastModifiedStr = lastModified.ToString();
                }

                ocrJson.Add("pathname", pathname);

                // A date formatted by DateTime.ToString parses back under the same culture and is
                // also stored in the Cache under "getlastModified".
                if (DateTime.TryParse(lastModifiedStr, out lastModified))
                {
                    ocrJson.Add("getlastModified", lastModifiedStr);
                    Cache.UpdateContent("getlastModified", lastModifiedStr); //将最后修改时间放入 Cache 
                }
                else
                {
                    string sDate = "1900-01-01 01:01:01";
                    ocrJson.Add("getlastModified", sDate);
                }

            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return ocrJson;
        }

    }
}
