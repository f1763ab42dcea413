// 替身：OCR 网站服务的本机替身，供本机运行和测试用，不是真网站。
// 用法：mono site-server.exe 端口 数据文件夹；只监听 http://127.0.0.1:端口/，回答都来自数据文件夹里的文件。
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace evridor.Server
{
    internal static class Program
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        // cookie签名密钥，每次启动随机
        private static readonly string Secret = Guid.NewGuid().ToString("N");

        // 已退出登录的用户id，只在内存里
        private static readonly HashSet<string> SignedOut = new HashSet<string>();

        // 网站的扫码/第三方登录页，替身里直接登录
        private static readonly string[] SignInPages = { "plus/wxdlpc.html", "user/reg.pc.new.php", "user/login.ali.pc.php", "qqloginpc/index.php" };

        private static string dataDir;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("用法：site-server.exe 端口 数据文件夹");
                return 2;
            }
            dataDir = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("网站替身已启动：http://127.0.0.1:" + args[0] + "/ 数据：" + dataDir);
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    ctx.Response.StatusCode = 500;
                }
                finally
                {
                    ctx.Response.Close();
                }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string raw = ctx.Request.RawUrl;
            int q = raw.IndexOf('?');
            string path = HttpUtility.UrlDecode((q < 0 ? raw : raw.Substring(0, q)).TrimStart('/'), Encoding.UTF8);
            var query = HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q + 1), Encoding.UTF8);
            string route = path.ToLowerInvariant();
            Console.WriteLine(ctx.Request.HttpMethod + " " + path);

            if (route == "user/index_do.php" && query["fmdo"] == "login" && query["dopost"] == "login")
            {
                // 用户名密码登录：网址或POST正文里的userid和pwd
                query.Add(Form(ctx));
                string pwd = query["pwd"];
                var account = Accounts().FirstOrDefault(a => !string.IsNullOrEmpty(pwd) && (string)a["userid"] == query["userid"] && (string)a["pwd"] == pwd);
                if (account == null)
                {
                    Send(ctx, "text/html", "<p>用户名或密码错误！</p>");
                    return;
                }
                SignIn(ctx, account);
            }
            else if (SignInPages.Contains(route))
            {
                // 登录id取自time或state，没有时新建；新id建一个未付费账户
                string key = !string.IsNullOrEmpty(query["time"]) ? query["time"] : !string.IsNullOrEmpty(query["state"]) ? query["state"] : "newocr" + Guid.NewGuid().ToString("N");
                var accounts = Accounts();
                var account = accounts.FirstOrDefault(a => (string)a["userid"] == key);
                if (account == null)
                {
                    int id = accounts.Select(a => (int)a["id"]).DefaultIfEmpty(0).Max() + 1;
                    account = new JObject
                    {
                        ["id"] = id, ["userid"] = key, ["pwd"] = "", ["uname"] = "新用户" + id,
                        ["money"] = 0, ["rank"] = 10, ["mkey"] = Guid.NewGuid().ToString("N").Substring(0, 16)
                    };
                    accounts.Add(account);
                    File.WriteAllText(Path.Combine(dataDir, "accounts.json"), accounts.ToString(), Utf8);
                }
                SignIn(ctx, account);
            }
            else if (route == "user/pcapp/userifo.php")
            {
                // 用户信息；delCookieFile=ok时退出这个cookie的登录
                string id = CookieUser(ctx.Request.Headers["Cookie"]);
                var account = id == null ? null : Accounts().FirstOrDefault(a => (string)a["id"] == id);
                if (account != null && query["delCookieFile"] == "ok")
                {
                    SignedOut.Add(id);
                    Send(ctx, "application/json", "{\"out\":\"ok\"}");
                    return;
                }
                var answer = account == null ? new JObject { ["error"] = "nouser" }
                    : new JObject { ["uname"] = account["uname"], ["money"] = account["money"], ["mkey"] = account["mkey"], ["rank"] = account["rank"] };
                Send(ctx, "application/json", answer.ToString(Newtonsoft.Json.Formatting.None));
            }
            else if (route == "user/pcapp/errlogtxt.php")
            {
                // 错误日志：GET的buydj，POST的mkey和err，一行追加到errlog.txt
                var form = Form(ctx);
                var parts = new List<string>();
                foreach (var pair in new[] { Tuple.Create("buydj", query), Tuple.Create("mkey", form), Tuple.Create("err", form) })
                {
                    string v = pair.Item2[pair.Item1];
                    if (v != null)
                    {
                        parts.Add(pair.Item1 + "=" + v.Replace("\r", " ").Replace("\n", " "));
                    }
                }
                File.AppendAllText(Path.Combine(dataDir, "errlog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + string.Join("\t", parts) + "\n", Utf8);
                Send(ctx, "text/html", "ok");
            }
            else
            {
                // 数据文件夹里的json/html/php文件（账户文件除外；php文件是静态页）
                string file = Path.GetFullPath(Path.Combine(dataDir, path));
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (file.StartsWith(dataDir + Path.DirectorySeparatorChar) && (ext == ".json" || ext == ".html" || ext == ".php") && route != "accounts.json" && File.Exists(file))
                {
                    Send(ctx, ext == ".json" ? "application/json" : "text/html", File.ReadAllText(file, Encoding.UTF8));
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                    Send(ctx, "text/html", "<p>404 没有这个页面</p>");
                }
            }
        }

        /// <summary>
        /// POST正文里的表单字段，没有正文时为空
        /// </summary>
        private static NameValueCollection Form(HttpListenerContext ctx)
        {
            if (!ctx.Request.HasEntityBody)
            {
                return new NameValueCollection();
            }
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd(), Encoding.UTF8);
            }
        }

        private static JArray Accounts()
        {
            string file = Path.Combine(dataDir, "accounts.json");
            return File.Exists(file) ? JArray.Parse(File.ReadAllText(file, Encoding.UTF8)) : new JArray();
        }

        private static string Sign(string id)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Utf8.GetBytes(id + Secret))).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// 请求头里的cookie（DedeUserID=1;DedeUserID__ckMd5=...）签名正确且未退出时返回用户id，否则null
        /// </summary>
        private static string CookieUser(string header)
        {
            string id = null;
            string sign = null;
            foreach (string part in (header ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                string name = eq < 0 ? "" : part.Substring(0, eq).Trim();
                if (name == "DedeUserID")
                {
                    id = part.Substring(eq + 1).Trim();
                }
                else if (name == "DedeUserID__ckMd5")
                {
                    sign = part.Substring(eq + 1).Trim();
                }
            }
            return id != null && sign == Sign(id) && !SignedOut.Contains(id) ? id : null;
        }

        private static void SignIn(HttpListenerContext ctx, JToken account)
        {
            string id = (string)account["id"];
            SignedOut.Remove(id);
            ctx.Response.Headers.Add("Set-Cookie", "DedeUserID=" + id + "; path=/");
            ctx.Response.Headers.Add("Set-Cookie", "DedeUserID__ckMd5=" + Sign(id) + "; path=/");
            Send(ctx, "text/html", "<p>登录成功：" + HttpUtility.HtmlEncode((string)account["uname"]) + "</p>");
        }

        private static void Send(HttpListenerContext ctx, string type, string body)
        {
            byte[] bytes = Utf8.GetBytes(body);
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
