using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using evridor.User;
using Newtonsoft.Json.Linq;
using Xunit;

namespace evridor.Tests
{
    /// <summary>
    /// 登录会话：Http2Web 和 GetCookie 按程序的用法请求本机替身网站（.ci/test 启动）
    /// </summary>
    public class WebSessionTests
    {
        private const int Id = 90001;
        private const string UserId = "webtest";
        private const string Pwd = "密码mm&123";
        private const string Uname = "测试用户";
        private const string Mkey = "webtest00000001";
        /// <summary>
        /// Expected UserIfoArray answer when no user is found, in the same order as a real answer:
        /// uname, money, mkey, rank.
        /// </summary>
        private static readonly string[] Empty = { "", "0", "", "0" };
        /// <summary>
        /// Taken from the environment. If the variable is unset, Path.Combine gets null and throws.
        /// </summary>
        private static readonly string ServerDir = Environment.GetEnvironmentVariable("EVRIDOR_SERVER_DIR");

        public WebSessionTests()
        {
            TestSite.Use();
        }

        /// <summary>
        /// 在替身网站的账户文件里加入测试账户（其它账户保留）
        /// </summary>
        private static void AddAccount()
        {
            string file = Path.Combine(ServerDir, "accounts.json");
            var accounts = File.Exists(file) ? JArray.Parse(File.ReadAllText(file, Encoding.UTF8)) : new JArray();
            // ToList copies the matches first, because removing tokens while enumerating the Where
            // would change the array mid-loop. Matching on either userid or id leaves exactly one
            // test account after the Add.
            foreach (var old in accounts.Where(a => (string)a["userid"] == UserId || (int)a["id"] == Id).ToList())
            {
                old.Remove();
            }
            accounts.Add(new JObject
            {
                ["id"] = Id, ["userid"] = UserId, ["pwd"] = Pwd, ["uname"] = Uname,
                ["money"] = 35, ["rank"] = 20, ["mkey"] = Mkey
            });
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(file, accounts.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// 与登录窗相同：用户名和密码放在POST正文里，不进网址
        /// </summary>
        private static string PostLogin(string pwd)
        {
            // EscapeDataString keeps the '&' in the password from splitting the form field. For
            // example, "mm&123" is sent as "mm%26123".
            return Http2Web.GetHttplogin(Data.siteurl + "user/index_do.php?fmdo=login&dopost=login&gourl=",
                "&userid=" + Uri.EscapeDataString(UserId) + "&pwd=" + Uri.EscapeDataString(pwd));
        }

        private static string Login()
        {
            AddAccount();
            return PostLogin(Pwd);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The probe is stopped at once, so the port is
            // free but unused, serving either for a new listener or as an address where nothing
            // answers.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void GetHttplogin_GoodPassword_SavesCookieAndLoadsUser()
        {
            // Login() seeds the account, so repeated runs keep the same id 90001 in the cookie.
            string cookie = Login();

            Assert.StartsWith("DedeUserID=" + Id + ";DedeUserID__ckMd5=", cookie);
            Assert.Equal(cookie, Cache.GetCache("cookie"));
            Assert.Equal(cookie, Data.Readjson("cookie"));
            Assert.Equal(new[] { Uname, "35", Mkey, "20" },
                new[] { Cache.GetCache("uname"), Cache.GetCache("money"), Cache.GetCache("mkey"), Cache.GetCache("rank") });
        }

        [Fact]
        public void GetHttplogin_WrongPassword_ReturnsEmpty()
        {
            AddAccount();

            Assert.Equal("", PostLogin("错误密码"));
        }

        // 网址会留在服务器和代理的日志里：请求网址里不能有密码
        [Fact]
        public void GetHttplogin_SendsPasswordInBody_NotInUrl()
        {
            string site = Data.siteurl;
            Data.siteurl = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(Data.siteurl);
            listener.Start();
            try
            {
                // Runs on another task because GetContext blocks until the request arrives.
                var login = System.Threading.Tasks.Task.Run(() => PostLogin(Pwd));
                var ctx = listener.GetContext();
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // Closing with no body gives the client an empty reply, which is why the login
                // result below is "".
                ctx.Response.Close();

                Assert.Equal("", login.Result);
                Assert.Equal("POST", ctx.Request.HttpMethod);
                // Checks that "pwd" appears nowhere in the request line, not just that the
                // password value is absent.
                Assert.DoesNotContain("pwd", ctx.Request.RawUrl);
                Assert.Contains("&pwd=" + Uri.EscapeDataString(Pwd), body);
            }
            finally
            {
                listener.Close();
                Data.siteurl = site;
            }
        }

        [Fact]
        public void UserIfoArray_SignedIn_ReturnsMoneyAndRankAndFillsCache()
        {
            string cookie = Login();
            // Blanking these first proves that UserIfoArray itself writes money and rank, not the
            // earlier login.
            Cache.UpdateContent("money", "");
            Cache.UpdateContent("rank", "");

            string[] ifo = GetCookie.UserIfoArray(cookie);

            Assert.Equal(new[] { Uname, "35", Mkey, "20" }, ifo);
            Assert.Equal("35", Cache.GetCache("money"));
            Assert.Equal("20", Cache.GetCache("rank"));
        }

        /// <summary>
        /// Cases: the real id with a wrong hash, an id with no account, and a string that is not a
        /// cookie.
        /// </summary>
        [Theory]
        [InlineData("DedeUserID=90001;DedeUserID__ckMd5=0123456789abcdef0123456789abcdef")]
        [InlineData("DedeUserID=99999999;DedeUserID__ckMd5=0123456789abcdef0123456789abcdef")]
        [InlineData("notcookie")]
        public void UserIfoArray_UnknownCookie_ReturnsEmptyAnswer(string cookie)
        {
            AddAccount();

            Assert.Equal(Empty, GetCookie.UserIfoArray(cookie));
            // A failed lookup must leave the cached uname empty.
            Assert.Equal("", Cache.GetCache("uname"));
        }

        [Fact]
        public void HttpReturn_WithCookie_ReadsUserThenSignsOut()
        {
            string cookie = Login();
            string url = Data.siteurl + "user/PcApp/userifo.php";

            Assert.Equal(Uname, Http2Web.JsonToStr(GetCookie.HttpReturn(url, cookie), "uname"));

            // delCookieFile=ok signs the session out on the site, so the same cookie afterwards
            // yields the Empty answer.
            GetCookie.HttpReturn(url + "?cid=1&delCookieFile=ok", cookie);
            Assert.Equal(Empty, GetCookie.UserIfoArray(cookie));
        }

        [Fact]
        public void ErrLogPost_AppendsLineToServerErrlog()
        {
            // The Guid makes the text unique so Single finds exactly one line across repeated
            // runs. "a&b=c" checks that & and = survive the form encoding.
            string err = "测试错误 " + Guid.NewGuid().ToString("N") + " a&b=c";

            Http2Web.ErrLogPost(Mkey, err);

            string line = File.ReadAllLines(Path.Combine(ServerDir, "errlog.txt"), Encoding.UTF8).Single(l => l.Contains(err));
            Assert.Contains(Mkey, line);
        }

        [Fact]
        public void OutTxt_ClearsSavedCookie()
        {
            string cookie = Login();
            Assert.Equal(cookie, GetCookie.CookieString());

            GetCookie.OutTxt();

            Assert.False(GetCookie.IsCookie(Data.Cookie()));
            // After OutTxt the saved cookie no longer passes IsCookie, and CookieString falls back
            // to "notcookie".
            Assert.Equal("notcookie", GetCookie.CookieString());
        }

        [Fact]
        public void StoppedServer_GivesEmptyAnswer()
        {
            string cookie = Login();
            string site = Data.siteurl;
            // A free port with no listener: both calls must come back as empty answers rather than
            // throw.
            Data.siteurl = "http://127.0.0.1:" + FreePort() + "/";
            try
            {
                Assert.Equal(Empty, GetCookie.UserIfoArray(cookie));
                Assert.Equal("", PostLogin(Pwd));
            }
            finally
            {
                Data.siteurl = site;
            }
        }
    }
}
