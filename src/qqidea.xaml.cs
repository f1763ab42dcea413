/*
 * A WPF login dialog that signs a user in by password or hands login off to a browser page. A
 * password login posts the form, reads the user ID and its checksum from the response's Set-Cookie
 * header, and stores them as one cookie string through UpJmconfig. It then closes the dialog and
 * raises ChangeTextEvent. Registration and third-party logins clear the stored cookie, call Timer,
 * and open a URL that carries the per-process timtstr token. Timer starts a background thread
 * running DoWork, which checks CookieHtml's rank once. Every close or reopen from that thread is
 * marshalled through Application.Current.Dispatcher, because windows may only be touched on the UI
 * thread.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using evridor.User;

namespace evridor
{
    /// <summary>
    /// Parameterless delegate type used for ChangeTextEvent; the ComVisible attribute exposes the
    /// type to COM.
    /// </summary>
    [ComVisible(true)]
    public delegate void ChangeTextHandler();

    public partial class QQIdea : Window
    {
        public static string IeErrStr = "您默认的浏览器存在异常！";

        /// <summary>
        /// Timer overwrites this reference on every call, so it holds only the most recently
        /// started worker thread.
        /// </summary>
        public static Thread thread = null;
        /// <summary>
        /// "PcApp" followed by 32 hex digits (the "N" format drops hyphens); it is created once
        /// when the class is first used and shared by every QQIdea instance.
        /// </summary>
        public static string timtstr = "PcApp" + Guid.NewGuid().ToString("N");

        public event ChangeTextHandler ChangeTextEvent;

        /// <summary>
        /// Static, so it is shared by all instances; the constructor sets it back to 0, so each new
        /// dialog starts its own count of login attempts.
        /// </summary>
        public static int _count = 0;

        public QQIdea()
        {
            InitializeComponent();
            _count = 0;
        }

        public void Timer()
        {
            try
            {
                // The worker starts only when DataStingToint(Mid()) is below 3; otherwise the call
                // does nothing.
                if (User.Data.DataStingToint(User.Data.Mid()) < 3)
                {
                    thread = new Thread(DoWork);
                    thread.SetApartmentState(ApartmentState.STA);
                    // A background thread does not keep the process alive once all foreground
                    // threads end.
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                User.Min.WriteLog(User.Min.GetErrLog("", ex));
            }
        }

        public void DoWork()
        {
            try
            {
                // This branch has three outcomes. If the cookie rank or Data.Rank() is above 5,
                // the dialog closes as a success. If the cookie rank is below 1, the timeout path
                // runs. Ranks 1 to 5 do nothing, for example cookie rank 3 with Data.Rank()
                // returning 2.
                int iscook = this.CookieHtml();
                if (iscook > 5 || User.Data.Rank() > 5)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.DialogResult = true;
                        this.Close();
                        ChangeTextEvent?.Invoke();
                    }));
                }
                else
                {
                    if (iscook < 1)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.DialogResult = true;

                            this.Close();
                            // Sets the "out" cache entry, the same entry the close button sets.
                            User.Cache.AddCache("out", "ok");
                            User.Min.InfoMsn("登录超时，请重新发起登录，已注册成功的请在登录窗口中输入用户名和密码登录即可！");

                            // The new instance's constructor resets the shared _count. ShowDialog
                            // blocks inside this dispatcher callback until that window closes.
                            QQIdea qqloginwin = new QQIdea();
                            qqloginwin.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                            qqloginwin.Title = "云图识别会员登录";
                            qqloginwin.ShowDialog();
                        }));


                    }
                }

            }
            catch (WebException ex)
            {
                User.Min.WriteLog(User.Min.GetErrLog("", ex));
            }

        }

        public int CookieHtml()
        {
            // Stays 0 if a WebException interrupts the lookup, so DoWork then takes its below-1
            // timeout path.
            int uRank = 0;
            string okcookie = "";

            try
            {
                // Below 5, the rank comes from the cookie string: element 3 of UserIfoArray when
                // it contains "ckMd5", 1 for exactly "notcookie", and 0 otherwise. A non-numeric
                // element makes int.Parse throw FormatException, which this catch does not handle.
                if (User.Data.DataStingToint(User.Data.Mid()) < 5)
                {
                    okcookie = User.GetCookie.CookieString();

                    string rk = "";
                    if (okcookie.Contains("ckMd5"))
                    {
                        rk = User.GetCookie.UserIfoArray(okcookie)[3];

                    }
                    else if (okcookie == "notcookie")
                    {
                        rk = "1";
                    }
                    else
                    {
                        rk = "0";

                    }
                    uRank = int.Parse(rk);

                }
                else
                {
                    uRank = User.Data.Rank();
                }


            }
            catch (WebException ex)
            {
                User.Min.WriteLog(User.Min.GetErrLog("", ex));
            }

            return uRank;
        }

        public void Login_Click(object sender, RoutedEventArgs e)
        {
            // Incremented before the empty-field check, so clicks with empty fields also count
            // toward the limit of 10.
            _count++;
            try
            {
                // Clears the stored cookie first, so a failed attempt leaves no previous login
                // behind.
                User.Data.UpJmconfig("cookie", "");

                // The SecureString is copied into an unmanaged BSTR and read back as a managed
                // string. The BSTR is then zeroed and freed.
                IntPtr pwd = Marshal.SecureStringToBSTR(userPasstxt.SecurePassword);
                string passwd = Marshal.PtrToStringBSTR(pwd);
                Marshal.ZeroFreeBSTR(pwd);


                // Both values are percent-encoded, so an "&" or "=" typed by the user cannot split
                // the form fields.
                String paramsls = "&userid=" + Uri.EscapeDataString(userNametxt.Text) + "&pwd=" + Uri.EscapeDataString(passwd);
                if (passwd == "" || userNametxt.Text == "")
                {
                    User.Min.InfoMsn("用户名或密码不能为空！");
                    return;
                }
                // ServicePointManager settings are process-wide, so this raises the per-host
                // connection limit for every later request.
                ServicePointManager.DefaultConnectionLimit = 50;
                String urlstr = User.Data.siteurl + @"user/index_do.php?fmdo=login&dopost=login&gourl=";

                String cookieok = "";

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(urlstr);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = User.Data.userAgent;

                req.CookieContainer = new CookieContainer();
                // cookieok is empty, so no cookie is sent with the request.
                req.CookieContainer.SetCookies(new Uri(urlstr), cookieok);
                //用户名和密码放在正文里，不进网址
                byte[] body = System.Text.Encoding.UTF8.GetBytes(paramsls);
                using (System.IO.Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(body, 0, body.Length);
                }

                // GetResponse throws WebException for error status codes. The catch below only
                // logs it, so the user sees no message.
                HttpWebResponse hwrep = (HttpWebResponse)req.GetResponse();

                string webcookie = hwrep.Headers["Set-Cookie"];

                // The ID and its checksum are read from the part of Set-Cookie that follows the
                // DedeLoginTime__ckMd5 marker. A null or empty ID is treated as wrong credentials.
                string md5val = User.Http2Web.GetValue(webcookie, "DedeLoginTime__ckMd5", "DedeLoginTime__ckMd5=");
                string uIdv = User.Http2Web.GetValue(md5val, "DedeUserID=", ";");
                hwrep.Close();

                if (uIdv == "" || uIdv == null)
                {
                    User.Min.InfoMsn("用户名或密码错误！");
                    // Only from the 11th counted click does a failed login also close the dialog.
                    if (_count > 10)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            User.Min.InfoMsn("登录超时，如忘记用户名或密码，请点击找回！");
                            this.DialogResult = true;

                            this.Close();
                        }));
                    }
                    return;
                }
                else
                {
                    string idmd5val = User.Http2Web.GetValue(md5val, "DedeUserID__ckMd5=", ";");
                    // Builds a string such as "DedeUserID=42;DedeUserID__ckMd5=ab12", the format
                    // CookieHtml looks for via "ckMd5".
                    string okwebcookie = "DedeUserID=" + uIdv + ";DedeUserID__ckMd5=" + idmd5val;

                    User.Data.UpJmconfig("cookie", okwebcookie);

                    // The returned array is discarded here.
                    User.GetCookie.UserIfoArray(okwebcookie);

                }

				// Always true at this point, because the failure branch has already returned.
				if(uIdv!="" && uIdv != null)
				{
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {

                        // The event is raised before the window closes, so its handlers run while
                        // the dialog is still open.
                        ChangeTextEvent?.Invoke();

                        this.DialogResult = true;

                        this.Close();
                    }));
                }	


            }
            catch (WebException ex)
            {
                User.Min.WriteLog(User.Min.GetErrLog("", ex));
            }


        }



        private void Reg_Click(object sender, RoutedEventArgs e)
        {

            // The URL carries timtstr and the value from GetRegNumStr.
            String regurl = User.Data.siteurl + "user/reg.php?time=" + timtstr + "&regnumstr=" + User.Http2Web.GetRegNumStr();
            // The worker starts before the browser opens, so DoWork's single rank check happens
            // right away.
            this.Timer();

            try
            {
                User.GetCookie.OutTxt();
                User.Data.UpJmconfig("cookie", "");


                // Process.Start with a URL opens the system's default handler. If that throws, the
                // page is shown instead in the in-app window via LoginNew.
                Process.Start(regurl);

            }
            catch (Exception ex)
            {

                this.LoginNew(regurl, "新用户注册");
                User.Min.WriteLog(User.Min.GetErrLog("", ex));
            }


        }

        private void Zhao_Click(object sender, RoutedEventArgs e)
        {


            // The reset page is tagged with timtstr like every other browser URL, and it does not
            // start the worker thread.
            String loginurl = User.Data.siteurl + "user/resetpassword.php?time=" + timtstr;
            User.Min.OpenUrl(loginurl);
        }



        /// <summary>
        /// Shows the page in a modal 700x600 Bindingreg window. Any exception is both shown to the
        /// user and logged.
        /// </summary>
        public void LoginNew(string url, string title)
        {

            User.Bindingreg webbr = null;
            try
            {
                webbr = new User.Bindingreg(url);
                webbr.Title = "云图识别" + title;
                webbr.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                webbr.Width = 700;
                webbr.Height = 600;
                webbr.ShowDialog();

            }
            catch (Exception ex)
            {
                User.Min.ExMsnStr(ex.ToString());

                User.Min.WriteLog(User.Min.GetErrLog("", ex));
            }


        }





        private void Wxlogin_Click(object sender, RoutedEventArgs e)
        {
            string wxloginurl = "https://open.weixin.qq.com/connect/qrconnect?"
                                + "appid=YOUR_WECHAT_APP_ID&"
                                + "redirect_uri=" + User.Data.siteurl + "plus/wx_login.php?id=pcapp&response_type=code&scope=snsapi_login&state="
                                + timtstr
                                + "#wechat_redirect";
            // The state parameter carries timtstr, the same token the other login URLs send as
            // time.
            this.OtherLogin("微信登录", wxloginurl);
        }

        private void Qqlogin_Click(object sender, RoutedEventArgs e)
        {
            string qqloginurl = User.Data.siteurl + "qqLoginPC/index.php?time=" + timtstr;

            string title = "QQ登录";
            this.OtherLogin(title, qqloginurl);
        }

        private void Zfblogin_Click(object sender, RoutedEventArgs e)
        {

            string zfbloginurl = "https://openauth.alipay.com/oauth2/publicAppAuthorize.htm?"
                                 + "app_id=YOUR_ALIPAY_APP_ID&"
                                 + "scope=auth_user&"
                                 + "redirect_uri=" + User.Data.siteurl
                                 + "user/login.ali.pc.php?id=pcapp&state="
                                 + timtstr;
            this.OtherLogin("支付宝登录", zfbloginurl);

        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // DragMove throws if no mouse button is down; the catch discards that
                    // exception.
                    this.DragMove();
                }
            }
            catch (Exception ex)
            {
                return;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {


        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Image img = sender as Image;
                // The Tag chooses the image set: "close" gets the close images, and any other tag
                // the minimize images. Suffix 1 is the hover image and suffix 0 the normal one. A
                // null sender or Tag throws an exception that is swallowed.
                if (img.Tag.ToString() == "close")
                {
                    Uri uri = new Uri("../Images/close1.png", UriKind.Relative);
                    BitmapImage image = new BitmapImage(uri);
                    img.Source = image;
                }
                else
                {
                    Uri uri = new Uri("../Images/mini1.png", UriKind.Relative);
                    BitmapImage image = new BitmapImage(uri);
                    img.Source = image;
                }


            }
            catch (Exception ex)
            {
                return;
            }

        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Image img = sender as Image;
                // Restores the normal (suffix 0) image that Image_MouseEnter replaced.
                if (img.Tag.ToString() == "close")
                {
                    Uri uri = new Uri("../Images/close0.png", UriKind.Relative);
                    BitmapImage image = new BitmapImage(uri);
                    img.Source = image;
                }
                else
                {
                    Uri uri = new Uri("../Images/mini0.png", UriKind.Relative);
                    BitmapImage image = new BitmapImage(uri);
                    img.Source = image;
                }

            }
            catch (Exception ex)
            {
                return;
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Image img = sender as Image;
                if (img.Tag.ToString() == "close")
                {
                    // Before closing, sets the "out" cache entry and sends the server a request
                    // with this process's timtstr as cid and delCookieFile=ok.
                    User.Cache.AddCache("out", "ok");
                    string urlstr = User.Data.siteurl + @"user/PcApp/userifo.php?cid="+timtstr+"&delCookieFile=ok";


                    User.GetCookie.HttpReturn(urlstr, "aaa");

                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    // Any image not tagged "close" acts as the minimize button.
                    this.WindowState = WindowState.Minimized;
                }
            }
            catch (Exception ex)
            {
                User.Min.WriteLog(User.Min.GetErrLog("", ex));
            }
        }



        /// <summary>
        /// 第三方登录，统一调用
        /// </summary>
        private void OtherLogin(string title, string url)
        {
            // Clears the local cookie and stored config before the worker starts, so DoWork's rank
            // check starts from no cookie.
            User.GetCookie.OutTxt();
            User.Data.UpJmconfig("cookie", "");

            this.Timer();


            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                string appPath = Min.GetDefaultWebBrowserFilePath();//获取默认浏览器路径

                // If the browser launch fails, SetCloseExe is called with the default browser's
                // path, and the page then opens in the in-app window.
                Min.SetCloseExe(appPath, true);
                this.LoginNew(url, title);
            }

        }



    }
}
