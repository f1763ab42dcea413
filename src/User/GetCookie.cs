/*
 * Handles the site's login cookie: IsCookie accepts only strings carrying both DedeUserID fields,
 * and HttpReturn fetches a URL with the cookie attached. UserIfoArray turns the user-info reply
 * into a four-item array and mirrors it into Cache, and optionally into jmconfig. Network failures
 * come back as empty text, not exceptions, which UserIfoArray takes as a reason to keep the cached
 * values.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace evridor.User
{
    /// <summary>
    /// 登录cookie与用户信息
    /// </summary>
    internal class GetCookie
    {
        /// <summary>
        /// 带cookie请求网址，返回内容，失败返回空（tell为true时提示用户）
        /// </summary>
        public static string HttpReturn(string url, string cookie, bool tell = true)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.UserAgent = Data.userAgent;
                // Any failure ends in the catch and yields "". This includes the 20-second timeout
                // and non-success HTTP statuses, which GetResponse raises as WebException.
                req.Timeout = 20000;
                if (!string.IsNullOrEmpty(cookie))
                {
                    req.Headers[HttpRequestHeader.Cookie] = cookie;
                }
                using (var rep = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(rep.GetResponseStream(), Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(url, ex));
                if (tell)
                {
                    Min.InfoMsn("网络连接失败，请检查网络后重试！");
                }
                return "";
            }
        }

        /// <summary>
        /// 用户信息 {uname, money, mkey, rank}，存入Cache；save为true时rank和cookie写入jmconfig
        /// </summary>
        public static string[] UserIfoArray(string cookie, bool save = false)
        {
            // An invalid cookie skips the request, so json is empty and the call acts as if
            // offline; tell is false, so no dialog is shown.
            string json = IsCookie(cookie) ? HttpReturn(Data.siteurl + "user/PcApp/userifo.php", cookie, false) : "";
            string uname = Http2Web.JsonToStr(json, "uname");
            string money = Http2Web.JsonToStr(json, "money");
            string mkey = Http2Web.JsonToStr(json, "mkey");
            string rank = Http2Web.JsonToStr(json, "rank");
            // An empty money or rank becomes "0"; an empty uname or mkey stays empty.
            string[] userIfo = { uname, money == "" ? "0" : money, mkey, rank == "" ? "0" : rank };
            // The cookie is saved before the connection check, so it is stored even when the
            // request fails.
            if (save)
            {
                Data.UpJmconfig("cookie", cookie);
            }
            if (json == "")
            {
                // 没有连上网站，不改已保存的用户信息
                return userIfo;
            }
            Cache.UpdateContent("uname", userIfo[0]);
            Cache.UpdateContent("money", userIfo[1]);
            Cache.UpdateContent("mkey", userIfo[2]);
            Cache.UpdateContent("rank", userIfo[3]);
            if (save)
            {
                Data.UpJmconfig("rank", userIfo[3]);
            }
            return userIfo;
        }

        public static bool IsCookie(string cookie)
        {
            return !string.IsNullOrEmpty(cookie) && cookie.Contains("DedeUserID=") && cookie.Contains("DedeUserID__ckMd5=");
        }

        /// <summary>
        /// 已保存的cookie，没有返回notcookie
        /// </summary>
        public static string CookieString()
        {
            string cookie = Data.Cookie();
            return IsCookie(cookie) ? cookie : "notcookie";
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        public static void OutTxt()
        {
            // Only the cookie is cleared, in both Cache and jmconfig; the cached uname, money,
            // mkey and rank stay.
            Cache.UpdateContent("cookie", "");
            Data.UpJmconfig("cookie", "");
        }
    }
}
