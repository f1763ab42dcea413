/*
 * Checks at startup whether the saved cookie still yields a user name from the site. If it does
 * not, the login dialog is shown modally and its ChangeTextEvent counts as success. The main
 * window then opens, or the application shuts down.
 */
using System.Windows;
using evridor.User;

namespace evridor
{
    /// <summary>
    /// 启动：有效cookie加载用户信息，没有则先登录（登录时加载），再打开主界面
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Min.HttpsSSLFalse();
            Min.OnStartup();
            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }
            string cookie = Data.Cookie();
            // Signing in needs both cookie fields and a non-empty user name in the site's reply;
            // anything else leads to the login dialog.
            bool signedIn = User.GetCookie.IsCookie(cookie) && User.GetCookie.UserIfoArray(cookie, true)[0] != "";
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
            MainWindow = new MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
    }
}
