/*
 * Static helpers for the app: cutting text between two markers, logging in to a web address and
 * keeping its cookie, a machine code hashed from this computer's names, cleaning file names,
 * reading a file as base64, reading one key of a JSON object, posting error reports, and
 * downloading a missing program or zip component. GetHttplogin is the one that changes shared
 * state: it stores the two login cookies in Cache under "cookie" and passes them to
 * GetCookie.UserIfoArray before returning them. Network and file failures are caught; most are
 * logged with Min.WriteLog and give an empty string, while ErrLogPost writes only to the console.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace evridor.User
{
    /// <summary>
    /// 网站请求与字符串处理
    /// </summary>
    internal class Http2Web
    {
        /// <summary>
        /// 取start与其后第一个end之间的文本，没有返回空
        /// </summary>
        public static string GetValue(string str, string start, string end)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            int begin = str.IndexOf(start, StringComparison.Ordinal);
            if (begin < 0)
            {
                return "";
            }
            // Searching for end starts after start, so when start and end are the same marker the
            // next one is found. For example, str "a[x]b" with "[" and "]": begin 1 becomes 2,
            // stop is 3, and Substring(2, 1) gives "x".
            begin += start.Length;
            int stop = str.IndexOf(end, begin, StringComparison.Ordinal);
            return stop < 0 ? "" : str.Substring(begin, stop - begin);
        }

        /// <summary>
        /// 登录网址取回cookie并保存，加载用户信息；登录失败返回空。
        /// 有postData（用户名和密码）时POST在正文里，不进网址
        /// </summary>
        public static string GetHttplogin(string url, string postData = null)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Only a null postData makes a GET; an empty string still sends a POST with an
                // empty body.
                req.Method = postData == null ? "GET" : "POST";
                req.UserAgent = Data.userAgent;
                req.Timeout = 20000;
                // Cookies set by the response, including those set during redirects, are collected
                // only when a container is attached. A new container means cookies from earlier
                // requests are not counted.
                req.CookieContainer = new CookieContainer();
                if (postData != null)
                {
                    req.ContentType = "application/x-www-form-urlencoded";
                    byte[] body = Encoding.UTF8.GetBytes(postData);
                    using (Stream reqStream = req.GetRequestStream())
                    {
                        reqStream.Write(body, 0, body.Length);
                    }
                }
                using (var rep = (HttpWebResponse)req.GetResponse())
                {
                    // ResponseUri is the address after any redirects, so only cookies that apply
                    // to the final page are looked up.
                    var cookies = req.CookieContainer.GetCookies(rep.ResponseUri);
                    string uId = cookies["DedeUserID"]?.Value;
                    string idMd5 = cookies["DedeUserID__ckMd5"]?.Value;
                    // Both cookies are needed; if either is missing the login counts as failed and
                    // nothing is cached.
                    if (string.IsNullOrEmpty(uId) || string.IsNullOrEmpty(idMd5))
                    {
                        return "";
                    }
                    // The result looks like "DedeUserID=12;DedeUserID__ckMd5=ab34". It is written
                    // to Cache before UserIfoArray is called with it.
                    string cookie = "DedeUserID=" + uId + ";DedeUserID__ckMd5=" + idMd5;
                    Cache.UpdateContent("cookie", cookie);
                    GetCookie.UserIfoArray(cookie, true);
                    return cookie;
                }
            }
            catch (Exception ex)
            {
                // Only the part of the URL before '?' goes into the log, so query values are left
                // out.
                Min.WriteLog(Min.GetErrLog(url.Split('?')[0], ex));
                return "";
            }
        }

        /// <summary>
        /// 本机注册码，同一台电脑不变
        /// </summary>
        public static string GetRegNumStr()
        {
            // Changing the machine name, the Windows user or the processor count changes the code.
            string machine = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.ProcessorCount;
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(machine));
                // BitConverter gives uppercase hex pairs joined by dashes. With the dashes removed
                // there are 32 characters, and the first 16 are the first 8 bytes of the MD5 hash.
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
            }
        }

        /// <summary>
        /// 去掉中文和符号，只留字母和数字
        /// </summary>
        public static string RemoveAllChineseAndSymbol(string str)
        {
            // Null is treated as empty. Anything outside ASCII letters and digits is removed,
            // including underscores and Chinese text, so "ab_12中" becomes "ab12".
            return Regex.Replace(str ?? "", "[^A-Za-z0-9]", "");
        }

        /// <summary>
        /// 取文件名，去掉网址或文件名里会出错的字符，保留扩展名
        /// </summary>
        public static string RemoveJpgSymbol(string path)
        {
            // Only the bare name is cleaned, and the folder part is dropped. The extension is kept
            // as it is, with its dot, so "C:\x\my pic(1).jpg" becomes "mypic1.jpg".
            string name = Regex.Replace(Path.GetFileNameWithoutExtension(path), @"[\s#%&+?=;,'""<>|*:\\/()\[\]{}!@$^`~]", "");
            return name + Path.GetExtension(path);
        }

        /// <summary>
        /// 文件转base64，失败返回空
        /// </summary>
        public static string PicBase64(string file)
        {
            try
            {
                // The whole file is read into memory before it is encoded.
                return Convert.ToBase64String(File.ReadAllBytes(file));
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(file, ex));
                return "";
            }
        }

        /// <summary>
        /// 取json里key的值，字符串原样返回，其它返回json文本，没有返回空
        /// </summary>
        public static string JsonToStr(string json, string key)
        {
            try
            {
                // Invalid JSON, or a root that is not an object such as an array, throws and ends
                // in the catch with "". Key lookup is case-sensitive.
                var token = JObject.Parse(json)[key];
                if (token == null)
                {
                    return "";
                }
                // A string is returned without quotes; other tokens come back as compact JSON. For
                // {"a":1,"b":"x","c":{"d":2}}: "a" gives 1, "b" gives x, "c" gives {"d":2}, and a
                // JSON null gives null.
                return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 错误日志提交到网站，从不抛出也不写日志（WriteLog调用它）
        /// </summary>
        public static void ErrLogPost(string key, string err)
        {
            try
            {
                // Each value is URL-encoded because the body is sent as a form, so '&' or '=' in
                // an error text cannot split the fields.
                byte[] body = Encoding.UTF8.GetBytes("mkey=" + HttpUtility.UrlEncode(key) + "&err=" + HttpUtility.UrlEncode(err) + "&servername=" + HttpUtility.UrlEncode(Data.servername));
                var req = (HttpWebRequest)WebRequest.Create(Data.siteurl + "user/pcapp/errlogtxt.php");
                req.Method = "POST";
                req.UserAgent = Data.userAgent;
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = 5000;
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // The response is only closed to free the connection; its content is not read.
                req.GetResponse().Close();
            }
            catch (Exception ex)
            {
                // A report that cannot be sent is lost; only the console sees it.
                Console.WriteLine("ErrLogPost_ex:" + ex.Message);
            }
        }

        /// <summary>
        /// 缺少升级程序时从Data.UpUrl下载
        /// </summary>
        public static void UpAutoExe(string exe)
        {
            string file = Path.Combine(Data.ExePath, exe);
            // An existing file is never replaced, even if it is old or damaged.
            if (File.Exists(file))
            {
                return;
            }
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(Data.UpUrl + exe, file);
                }
            }
            catch (Exception ex)
            {
                // A partly downloaded file is removed so the next call does not find it and skip
                // the download.
                Pic.DeleteFile(file);
                Min.WriteLog(Min.GetErrLog(exe, ex));
            }
        }

        /// <summary>
        /// 缺少组件时从Data.UpUrl下载name.zip解压到程序目录
        /// </summary>
        public static void UpDirZip(string name)
        {
            // Presence is tested by a file named exactly name in the program folder, not by the
            // zip or its contents.
            if (File.Exists(Path.Combine(Data.ExePath, name)))
            {
                return;
            }
            string zip = Path.Combine(Data.JmOcrFileLs(), name + ".zip");
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(Data.UpUrl + name + ".zip", zip);
                }
                using (var archive = ZipFile.OpenRead(zip))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Folder entries have an empty Name. File entries are written flat into
                        // ExePath by their bare name, so folders inside the zip are dropped and
                        // existing files are overwritten.
                        if (entry.Name != "")
                        {
                            entry.ExtractToFile(Path.Combine(Data.ExePath, entry.Name), true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(name, ex));
            }
            // This runs after the catch, so the downloaded zip is deleted whether extraction
            // worked or not.
            Pic.DeleteFile(zip);
        }
    }
}
