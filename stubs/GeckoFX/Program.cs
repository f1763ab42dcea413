// 替身：登录浏览器 GeckoFX.exe（真组件是内嵌浏览器，在网页里扫码登录后把网址交回程序）。
// 这里不打开网页：把第一个参数（登录网址）作为一行 UTF-8 文本写入命名管道 login，
// 即 src/User/QQIdea.xaml.cs StartPipeServer 读取的内容，程序再用它取 cookie。
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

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
                        writer.WriteLine(args[0]);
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
    }
}
