// 替身：登录浏览器 GeckoFX.exe（真组件是内嵌浏览器，在网页里扫码登录后把网址交回程序）。
// 这里不打开网页：把用户同意后登录会落到的网址作为一行 UTF-8 文本写入命名管道 login，
// 即 src/User/QQIdea.xaml.cs StartPipeServer 读取的内容，程序再用它取 cookie。
// 网址带 redirect_uri（支付宝、QQ 授权页）时报告 redirect_uri 加 state 和编造的 code，否则报告原网址。
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web;

namespace GeckoFX
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("用法：GeckoFX.exe 登录网址 [程序名]");
                return 2;
            }
            try
            {
                using (var pipe = new NamedPipeClientStream(".", "login", PipeDirection.Out))
                {
                    pipe.Connect(15000);
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false)))
                    {
                        writer.WriteLine(Landing(args[0]));
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("登录管道连接失败：" + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// 授权后跳转的网址：redirect_uri，保留它带的 state，没有时加上旁边的 state，再加编造的 code
        /// </summary>
        private static string Landing(string url)
        {
            var query = HttpUtility.ParseQueryString(QueryOf(url));
            string redirect = query["redirect_uri"];
            if (string.IsNullOrEmpty(redirect))
            {
                return url;
            }
            if (query["state"] != null && HttpUtility.ParseQueryString(QueryOf(redirect))["state"] == null)
            {
                redirect += (redirect.Contains("?") ? "&" : "?") + "state=" + Uri.EscapeDataString(query["state"]);
            }
            return redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 网址问号后、井号前的查询串
        /// </summary>
        private static string QueryOf(string url)
        {
            int q = url.IndexOf('?');
            return q < 0 ? "" : url.Substring(q + 1).Split('#')[0];
        }
    }
}
