/*
 * Drives a login window with two kinds of sign-in. Password login posts URL-escaped credentials to
 * the site and treats any non-empty reply as success. The other sign-in buttons build a URL and
 * pass it to OtherLogin, which launches an external login program and starts a background
 * named-pipe server. For each connection the pipe thread reads one line: a line starting with
 * "http" goes to RefreshData, which fetches cookies, raises ChangeTextEvent and closes the window
 * on the UI thread, while "500" or a pipe error goes to LoginErrIsSp1. The privacy checkbox gates
 * the login and registration paths, and SetOtrLoginUrl and GetLoginid are static helpers that
 * build state ids and provider URLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Diagnostics;
namespace evridor.User {
 public partial class QQIdea : Window {
  private NamedPipeServerStream _pipeServer;
  private Thread _pipeThread;

  /// <summary>
  /// Static, so it is shared by all instances; each constructor resets it, so every new window
  /// starts counting attempts from zero.
  /// </summary>
  public static int _count = 0;

  #region Event

  /// <summary>
  /// Raised after a successful login from either the password path or RefreshData, in both cases on
  /// the UI dispatcher.
  /// </summary>
  public event ChangeTextHandler ChangeTextEvent;

  #endregion Event

  #region ***Method***

  public QQIdea() {
   InitializeComponent();
   _count = 0;
  }

  /// <summary>
  ///  密码登录
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  public void Login_Click(object sender, RoutedEventArgs e) {
   try {
    // The body runs later on the dispatcher, so the surrounding catch only sees errors raised
    // while queuing it, not ones from the body.
    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
     if (!IsYsok()) {
      Min.InfoMsn("请先同意隐私条款！");
     }
     else {
      // Incremented before the empty-field check, so blank submissions also count toward the limit
      // of 10.
      _count = _count + 1;
      // Writes an empty cookie value to the config before the request is made.
      Data.UpJmconfig("cookie", "");
      // The SecurePassword is turned into a BSTR and then a plain string because the form body
      // needs the password as text.
      IntPtr p = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(userPasstxt.SecurePassword);
      string ps = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(p);
      // Both values are URL-escaped, so a password such as a&b is sent as a%26b and cannot split
      // the form fields.
      string pstr = "&userid=" + Uri.EscapeDataString(userNametxt.Text) + "&pwd=" + Uri.EscapeDataString(ps);
      if (ps == "" || userNametxt.Text == "") {
       Min.InfoMsn("用户名或密码不能为空！");
      }
      else {
       string jmurl = Data.siteurl + "user/index_do.php?fmdo=login&dopost=login&gourl=";
       string jump = Http2Web.GetHttplogin(jmurl, pstr);
       // A null or empty reply counts as wrong credentials; on the 11th failure in this window
       // (_count 11 > 10), a second message is queued and the dialog closes with DialogResult
       // true.
       if (jump == "" || jump == null) {
        Min.InfoMsn("用户名或密码错误！");
        if (_count > 10) {
         Application.Current.Dispatcher.BeginInvoke(new Action(() => {
          Min.InfoMsn("登录超时，如忘记用户名或密码，请点击找回！");
          this.DialogResult = true;
         }));
        }
       }
       else {
        // The event is raised before DialogResult is set, and setting DialogResult closes the
        // window when it was shown with ShowDialog.
        Application.Current.Dispatcher.BeginInvoke(new Action(() => {
         ChangeTextEvent?.Invoke();
         this.DialogResult = true;
        }));
       }
      }
     }
    }));
   }
   catch (WebException ex) {
    Min.WriteLog(Min.GetErrLog("", ex));
   }
  }

  /// <summary>
  /// 　注册新用户
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void Reg_Click(object sender, RoutedEventArgs e) {
   if (!IsYsok()) {
    Min.InfoMsn("请先同意隐私条款！");
   }
   else {
    try {
     string url = "";
     // The URL carries a fresh GetLoginid value as time, plus a registration string and the server
     // name, and is opened through the external login program.
     url = Data.siteurl + "user/reg.pc.new.php?time=" + GetLoginid() + "&regnumstr=" + Http2Web.GetRegNumStr() + "&getmid=1&servername=" + Data.servername;
     Application.Current.Dispatcher.BeginInvoke(new Action(() => {
      OtherLogin(url);
     }));
    }
    catch (Exception ex) {
     Min.WriteLog(Min.GetErrLog("", ex));
    }
   }
  }

  /// <summary>
  /// 　找回密码
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void Zhao_Click(object sender, RoutedEventArgs e) {
   // Password reset opens in the browser through Min.OpenUrl and, unlike the login paths, skips
   // the privacy check.
   var url = Data.siteurl + "user/resetpassword.php?time=" + GetLoginid() + "&servername=" + Data.servername;
   Min.OpenUrl(url);
  }

  /// <summary>
  /// 隐私条款
  /// </summary>
  /// <returns></returns>
  private bool IsYsok() {
   // IsChecked is a nullable bool whose text is "True", "False" or empty for null, so only an
   // explicit false blocks and an indeterminate box passes.
   var ischeck = ysok.IsChecked.ToString();
   var isok = true;
   if (ischeck == "False") {
    isok = false;
   }
   return isok;
  }

  /// <summary>
  /// 用户协议
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void YsOk_Click(object sender, RoutedEventArgs e) {
   var url = Data.otherLoginurl + "m/appdow/xyhw.html";
   Min.OpenUrl(url);
  }

  /// <summary>
  /// 微信登录
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void Wxlogin_Click(object sender, RoutedEventArgs e) {
   try {
    // This path uses a fixed page on the site and attaches no state id.
    string url = Data.siteurl + "plus/wxdlpc.html";
    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
     OtherLogin(url);
    }));
   }
   catch (Exception ex) {
    Min.WriteLog(Min.GetErrLog("", ex));
   }
  }

  /// <summary>
  /// qq登录
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void Qqlogin_Click(object sender, RoutedEventArgs e) {
   try {
    // Passing true makes SetOtrLoginUrl reuse a cached id of at least 10 characters, or else
    // create and cache a new one.
    var dicUrl = SetOtrLoginUrl(true);
    string url = dicUrl["qq"];
    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
     OtherLogin(url);
    }));
   }
   catch (Exception ex) {
    Min.WriteLog(Min.GetErrLog("", ex));
   }
  }

  /// <summary>
  /// 支付登录
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void Zfblogin_Click(object sender, RoutedEventArgs e) {
   string loginid = GetLoginid();
   // A new GetLoginid value is sent as the state inside the redirect URL, and it is not cached
   // here.
   string url = "https://openauth.alipay.com/oauth2/publicAppAuthorize.htm?app_id=YOUR_ALIPAY_APP_ID&scope=auth_user&redirect_uri=" + Data.siteurl + "user/login.ali.pc.php?state=" + loginid;
   Application.Current.Dispatcher.BeginInvoke(new Action(() => {
    OtherLogin(url);
   }));
  }

  /// <summary>
  /// 窗口移动
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>

  private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
   try {
    // DragMove throws unless the left button is down; the button check plus the empty catch keep
    // such errors from reaching the user.
    if (e.LeftButton == MouseButtonState.Pressed) {
     this.DragMove();
    }
   }
   catch (Exception) {

   }
  }

  private void Window_Loaded(object sender, RoutedEventArgs e) {

  }

  /// <summary>
  /// 关闭图片
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private void Image_MouseEnter(object sender, MouseEventArgs e) {
   try {
    var image = sender as Image;
    // A Tag of "close" selects the close icons and any other Tag the minimize icons; a null Tag
    // throws and is swallowed, so the icon stays as it was.
    if (image.Tag.ToString() == "close") {
     Uri uriSource = new Uri(@"../Images/close1.png", UriKind.Relative);
     image.Source = new BitmapImage(uriSource);
    }
    else {
     Uri uriSource = new Uri(@"../Images/mini1.png", UriKind.Relative);
     image.Source = new BitmapImage(uriSource);
    }
   }
   catch (Exception) {

   }
  }

  private void Image_MouseLeave(object sender, MouseEventArgs e) {
   try {
    var image = sender as Image;
    if (image.Tag.ToString() == "close") {
     Uri uriSource = new Uri(@"../Images/close0.png", UriKind.Relative);
     image.Source = new BitmapImage(uriSource);
    }
    else {
     Uri uriSource = new Uri(@"../Images/mini0.png", UriKind.Relative);
     image.Source = new BitmapImage(uriSource);
    }
   }
   catch (Exception) {

   }
  }

  private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
   try {
    var image = sender as Image;
    // Closing is queued on the dispatcher, while any other Tag minimizes the window at once.
    if (image.Tag.ToString() == "close") {
     Application.Current.Dispatcher.BeginInvoke(new Action(() => {
      Hide();
      Close();
     }));
    }
    else {
     this.WindowState = WindowState.Minimized;
    }
   }
   catch (Exception ex) {
    Min.WriteLog(Min.GetErrLog("", ex));
   }
  }

  /// <summary>
  /// 其他登录
  /// </summary>
  /// <param name="url"></param>
  private void OtherLogin(string url) {
   // If the external login program is not on disk, the user is told to reinstall and the download
   // page opens, and nothing else happens.
   if (File.Exists(Data.loginExe) == false) {
    Min.InfoMsn("程序已升级，缺少登录组件，请重新安装！");
    Min.OpenUrl(Data.dowmcounturl);
   }
   else {
    var regurl="https://portal.example/user/reg.php";
    if (!IsYsok()) {
     Min.InfoMsn("请先同意隐私条款！");
    }
    else {
     try {
      // On Windows 7 below SP1 the external program is not started, and the registration page
      // opens in the browser instead.
      if (Min.IsWindows7BelowSP1()) {
       Min.InfoMsn("系统版本低于SP1，请用用户名和密码登录");
       Process.Start(regurl);
      }
      else {
       // The provider URL and Data.PName are passed as one space-separated argument string, and
       // Start then listens on the pipe for the program's reply.
       Process.Start(Data.loginExe, url + " " + Data.PName);
       Start();
      }
      // Cached under "loninurl" so RefreshData can log which URL was used when the cookie fetch
      // fails.
      Cache.UpdateContent("loninurl", url);
     }
     catch (Exception e) {
      // When launching fails, the error goes to the console and Min.SetCloseExe is called with the
      // default browser's path.
      Console.WriteLine("OtherLoginEx:" + e);
      string appPath = Min.GetDefaultWebBrowserFilePath();
      Min.SetCloseExe(appPath, true);
     }

    }
   }
  }

  public void Start() {
   // 启动命名管道服务器线程
   _pipeThread = new Thread(StartPipeServer);
   // A background thread, so it does not keep the process alive once the foreground threads end.
   _pipeThread.IsBackground = true;
   _pipeThread.Start();
  }

  // 线程同步锁
  private static readonly object _pipeLock = new object();

  public void Stop() {
   // 停止命名管道服务器线程
   _isRunning = false;
   if (_pipeThread != null && _pipeThread.IsAlive) {
    _pipeThread.Join();
   }
  }

  /// <summary>
  /// Loop flag read by StartPipeServer; it starts true and is cleared only by Stop.
  /// </summary>
  private bool _isRunning = true;

  /// <summary>
  /// 启动Pipes
  /// </summary>
  private void StartPipeServer() {
      // Evaluated once per thread, before the loop, and passed to every LoginErrIsSp1 call.
      var iswin7sp1 = Min.IsWindows7SP1();
      while (_isRunning) {
          lock (_pipeLock) // 锁定共享资源
          {
              try {
                  // Disposes any server left over from a previous pass before creating a new one
                  // with the same name.
                  if (null != _pipeServer) {
                      _pipeServer.Close();
                      _pipeServer.Dispose();
                      _pipeServer = null;
                  }

                  // An inbound-only, byte-mode pipe named "login"; WaitForConnection blocks this
                  // thread until a client connects.
                  _pipeServer = new NamedPipeServerStream("login", PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                  _pipeServer.WaitForConnection();
                  using (StreamReader readr = new StreamReader(_pipeServer, Encoding.UTF8)) {
                      // Only the first line is read per connection: "http..." goes to RefreshData,
                      // "500" to the error help, and anything else is ignored.
                      string readStr = readr.ReadLine();
                      if (readStr != null && readStr.StartsWith("http")) {
                          RefreshData(readStr);
                      }

                      if (readStr == "500") {
                          LoginErrIsSp1(iswin7sp1);
                      }
                  }
              }
              catch (IOException ex) {
                  LoginErrIsSp1(iswin7sp1);
                  Min.WriteLog(Min.GetErrLog("", ex));
              }
              catch (Exception ex) {
                  LoginErrIsSp1(iswin7sp1);
                  Min.WriteLog(Min.GetErrLog("", ex));
              }
              finally {
                  // The pipe is disposed after every pass, so each pass serves exactly one client.
                  if (null != _pipeServer) {
                      _pipeServer.Close();
                      _pipeServer.Dispose();
                      _pipeServer = null;
                  }
              }
          }

          // The pause spaces out passes, which matters when errors repeat quickly.
          Thread.Sleep(1000); // 让线程休眠一段时间
      }
  }

  /// <summary>
  /// 跳转url获取cookie
  /// </summary>
  /// <returns></returns>
  public static string GetLoginid() {
   // Format "N" gives 32 hex digits without hyphens, so the id is the 6-character prefix plus 32
   // characters, 38 in total.
   var loginid = "newocr" + Guid.NewGuid().ToString("N");
   return loginid;
  }

  public static Dictionary<string, string> SetOtrLoginUrl(bool isgetpcid=false) {
   var dicUrl = new Dictionary<string, string>();
   string service = Data.PName;
   string wxurl = "";
   string qqurl = "";
   string domain = "";
   string getpcid = "";
   string getcachepcid = Cache.GetCache("getpcid");
   // When isgetpcid is true, a cached id shorter than 10 characters is replaced by a new one and
   // stored; otherwise the cached value is returned as is.
   if (isgetpcid && getcachepcid.Length<10) {
    getpcid = GetLoginid();
    Cache.UpdateContent("getpcid", getpcid);
   }
   else {
    getpcid = getcachepcid;
   }

   // Data.PName picks the provider set; if it contains neither name, all three entries stay empty
   // and callers pass that empty URL on.
   if (service.Contains("evridor")) {
    domain = "https://portal.example/";
    wxurl = "https://open.weixin.qq.com/connect/qrconnect?appid=YOUR_WECHAT_APP_ID&redirect_uri=" + domain + "plus/wx_login.php?response_type=code&scope=snsapi_login&state=" + getpcid + "#wechat_redirect";
    qqurl = "https://graph.qq.com/oauth2.0/show?which=Login&display=pc&response_type=code&client_id=YOUR_QQ_CLIENT_ID&redirect_uri=https://portal.example/qqLoginpc/callback.php&state=" + getpcid + "&scope=";
   }
   else if (service.Contains("yanjxcn")) {
    domain = "https://service.example/";
    wxurl = "https://open.weixin.qq.com/connect/qrconnect?appid=YOUR_WECHAT_APP_ID_2&redirect_uri=" + domain + "plus/wx_login.php?id=pcapp&response_type=code&scope=snsapi_login&state=" + getpcid + "#wechat_redirect";
    qqurl = domain + "qqLoginPC/index.php?time=" + getpcid;
   }

   // All three keys are always added, so lookups such as dicUrl["qq"] do not throw.
   dicUrl.Add("wx", wxurl);
   dicUrl.Add("qq", qqurl);
   dicUrl.Add("url", domain);
   return dicUrl;
  }

  private void RefreshData(string currentUrl) {
   var errmsn = "登录出错，请绑定或注册一个新用户，用用户名和密码登录！";
   // An empty result is logged together with the cached login URL and shown to the user, yet the
   // window still closes below.
   string userCookies = Http2Web.GetHttplogin(currentUrl);
   if (string.IsNullOrEmpty(userCookies)) {
    Min.WriteLog("登录出错，cookie为空,"+ Cache.GetCache("loninurl"));
    Min.InfoMsn(errmsn);
   }

   // Invoke blocks the pipe thread until this UI work finishes, so the window is closed before the
   // loop creates the next pipe.
   Application.Current.Dispatcher.Invoke(new Action(() => {
    if (!string.IsNullOrEmpty(userCookies)) {
     // Writes "ok" under "out" and Data.getcookie and clears "getpcid", so the next provider login
     // makes a new state id.
     Cache.UpdateContent("out", "ok");
     Cache.UpdateContent(Data.getcookie, "ok");
     Cache.UpdateContent("getpcid", "");
     ChangeTextEvent?.Invoke();
     var owner = Owner;
     if (owner != null) {
      // The owner window also gets DialogResult false, which closes it when it was opened as a
      // dialog.
      owner.DialogResult = false;
     }
    }
    Close();
   }));
  }

  public static void LoginErrIsSp1(bool iswin7sp1) {
      // On Windows 7 SP1 the update package matching the OS bitness is launched from the loginweb
      // folder under Data.ExePath; otherwise the registration page opens in the browser.
      if (iswin7sp1) {
          var filenname = "Windows6.1-KB2999226-x86.msu";
          if (Environment.Is64BitOperatingSystem) {
              filenname = "Windows6.1-KB2999226-x64.msu";
          }

          var msn = "缺少KB2999226补丁，请先安装";
          Min.InfoMsn(msn);
          var exepath = Path.Combine(Data.ExePath, "loginweb", filenname);
          Process.Start(exepath);
      }
      else {
          Min.InfoMsn("系统太旧，请用用户名和密码登录");
          var url = "https://portal.example/user/reg.php";
          Process.Start(url);
      }
  }
  #endregion Method
 }
}
