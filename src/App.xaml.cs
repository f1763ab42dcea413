using System.Windows;
using evridor.User;

namespace evridor
{
    /// <summary>
    /// 启动：没有有效cookie先登录，登录后加载用户信息再打开主界面
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Min.HttpsSSLFalse();
            Min.OnStartup();
            string cookie = Data.Cookie();
            bool signedIn = User.GetCookie.IsCookie(cookie) && User.GetCookie.UserIfoArray(cookie)[0] != "";
            if (!signedIn)
            {
                var login = new User.QQIdea { Title = "云图识别会员登录" };
                login.ChangeTextEvent += () => signedIn = true;
                login.ShowDialog();
            }
            if (!signedIn)
            {
                Shutdown();
                return;
            }
            User.GetCookie.UserIfoArray(Data.Cookie(), true);
            MainWindow = new MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
    }
}
