/*
 * Implements a purchase window that offers coin packages and shows a QR code for the chosen
 * package's payment page. The constructor sends one request to the server, and Window_Loaded then
 * downloads the package JSON. That handler fills the text labels and the bound RadioItems
 * collection, stores the package list in MemoryCache under "myCachedData", and renders an initial
 * QR code. Radio_Click reads that cached list to look up the clicked package by Pid, update the
 * price labels and regenerate the QR code. When the list or QR generation is unavailable, the
 * browser purchase page opens instead. A separate panel lists price rows merged from four JSON
 * arrays.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Caching;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using Image = System.Windows.Controls.Image;
using Color = System.Drawing.Color;
using System.Collections.ObjectModel;

namespace evridor.User
{
    /// <summary>
    /// Buy.xaml 的交互逻辑
    /// </summary>
    public partial class Buy : Window
    {
        /// <summary>
        /// Bound through DataContext = this, which is set in Window_Loaded. Each entry becomes one
        /// selectable package, and the first entry is marked selected after loading.
        /// </summary>
        public ObservableCollection<RadioButtonData> RadioItems { get; set; } =
            new ObservableCollection<RadioButtonData>();

        public Buy()
        {
            InitializeComponent();
            // Notifies the server endpoint with buydj=ok and the server name, sending the user's
            // cookie. The returned text is not used.
            var buyurl = Data.siteurl + "user/pcapp/errlogtxt.php?buydj=ok&servername=" + Data.servername;
            GetCookie.HttpReturn(buyurl, Data.Cookie(), false);
            // Package loading waits for Loaded, so the named controls exist before they are
            // written to.
            Loaded += Window_Loaded;
        }

        //金额选择事件
        private void Radio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads the list stored by Window_Loaded. The result is null if Window_Loaded has
                // not run yet or the entry has expired, and that case falls to the browser page.
                var cachedData = MemoryCache.Default.Get("myCachedData");
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (sender is RadioButton radioButton && cachedData != null)
                    {
                        // The Tag must hold a boxed int pid. Any other Tag type throws
                        // InvalidCastException, which is caught below and opens the web purchase
                        // page.
                        var tagd = (int)radioButton.Tag;
                        var cachedList = (List<Item>)cachedData;
                        // Scans the whole list, so if several items share a pid, the last one sets
                        // the labels. If none matches, the labels keep their old values but the QR
                        // code is still regenerated.
                        foreach (var item in cachedList)
                        {
                            if (tagd == item.Pid)
                            {
                                money.Text = item.Zj.ToString();
                                danjia.Text = item.Dj.ToString();
                            }
                        }

                        string getip = Cache.GetCache("ip");
                        // Example: for tag 5 the text becomes siteurl +
                        // "pay/pay.html?pid=5&mkey=…&ip=…&servername=…&pnameid=1&end=1". The ip is
                        // an empty string if nothing was ever stored under "ip".
                        string pcurl = "pay/pay.html?pid=" + tagd + "&mkey=" + Data.Mkey() + "&ip=" + getip + "&servername=" + Data.servername +
                                       "&pnameid=1&end=1";
                        string buyurl = Data.siteurl + pcurl;
                        Qrcode(buyurl);
                    }
                    else
                    {
                        BuyHtml();
                    }
                }));
            }
            catch (Exception e1)
            {
                BuyHtml();
                Min.ExMsnStr(e1.ToString());
                Min.WriteLog(Min.GetErrLog("", e1));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;
            // The request sends no cookie. A download or parse failure, or JSON without these
            // fields, throws out of this Loaded handler, since it has no catch.
            var jsonGetBuycai = GetCookie.HttpReturn(Data.siteurl + "user/appm/buytaocanup.json", "", false);
            var jsondeIfon = JsonConvert.DeserializeObject<RootObject>(jsonGetBuycai);

            var list = jsondeIfon.Taoc;
            // Each label joins two fields end to end, for example Denj "A" and Vip "B" give "AB".
            vip.Text = jsondeIfon.Denj + jsondeIfon.Vip;
            svip.Text = jsondeIfon.Svip;
            tongy.Text = jsondeIfon.Tongy;
            fap.Text = jsondeIfon.Fap + jsondeIfon.Shouf;
            // MemoryCache.Add does not replace an existing key. If an earlier Buy window in the
            // same process already stored the list within its 100-hour lifetime, that older list
            // stays and is the one Radio_Click reads.
            var policy = new CacheItemPolicy
                { AbsoluteExpiration = DateTimeOffset.UtcNow.AddHours(100) };
            MemoryCache.Default.Add("myCachedData", list, policy);
            foreach (var item in list)
            {
                // Example: Zj 30, Zb 300 and Dj 0.1 give "30元300个金币", then "1个金币=0.10元", then
                // Rankstr, on three lines. The F2 format always prints two decimals.
                var display =
                    $"{item.Zj}元{item.Zb}个金币\n1个金币={item.Dj:F2}元\n{item.Rankstr}";
                RadioItems.Add(new RadioButtonData
                {
                    DisplayText = display,
                    Money = item.Money,
                    ShowCanvas = item.Ad != "" && item.Ad != null,
                    AdText = item.Ad,
                    Pid = item.Pid
                });
            }

            if (RadioItems.Count > 0)
            {
                RadioItems[0].IsSelected = true;
            }

            string getip = Cache.GetCache("ip");
            // The first QR code always uses pid 3, whichever package is first in the list. It
            // changes only after a radio click.
            string pcurl = "pay/pay.html?pid=3" + "&mkey=" + Data.Mkey() + "&ip=" + getip + "&servername=" + Data.servername +
                           "&pnameid=1&end=1";
            string buyurl = Data.siteurl + pcurl;
            Qrcode(buyurl);
        }

        /// <summary>
        /// Each call writes a new, randomly named JPEG into the Data.JmOcrFileLs() folder, creating
        /// the folder first. It then loads that file into buyimg.
        /// </summary>
        private void Qrcode(string strCode)
        {
            try
            {
                Pic.CreateFolder(Data.JmOcrFileLs());
                string filePath = Path.Combine(Data.JmOcrFileLs(), Min.RandStr() + ".jpg");

                QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator();
                // ECC level Q lets a scanner recover a code with roughly a quarter of its
                // codewords damaged.
                QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(strCode, QRCoder.QRCodeGenerator.ECCLevel.Q);
                QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData);
                // Draws 3 pixels per module, black on white, with no centre icon.
                Bitmap bitmap = qrCode.GetGraphic(3, Color.Black, Color.White, null, 15, 6, false);
                bitmap.Save(filePath, ImageFormat.Jpeg);
                bitmap.Dispose();
                qrCode.Dispose();
                qrCodeData.Dispose();
                qrGenerator.Dispose();
                buyimg.Source = Pic.GetImage(filePath);
                GC.SuppressFinalize(buyimg.Source);
                GC.Collect();
            }
            catch (Exception e)
            {
                // 通过打开服务器网页购买
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // On any failure here, the server's purchase web page opens instead of showing
                    // a QR code.
                    Min.OpenUrl(Data.otherLoginurl + "?tg=cs_buy&sheetname=" + Data.sheetname);
                }));
                Min.WriteLog(Min.GetErrLog("", e));
            }
        }

        private void BuyHtml_Click(object sender, RoutedEventArgs e)
        {
            BuyHtml();
        }

        private void BuyHtml()
        {
            // Invoke runs the call synchronously when already on the UI thread, so this is safe to
            // call from Radio_Click's dispatched block.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Min.OpenUrl(Data.otherLoginurl + "pay/buy.bs/buyWin.html?tg=cs_buy&sheetname=" + Data.sheetname + "&mkey=" + Data.Mkey());
            }));
        }


        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException unless the left button is down. This
                // check, plus the catch, keeps that exception from escaping.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch (Exception exception)
            {
                Min.WriteLog(Min.GetErrLog("", exception));
            }
        }


        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var s = sender as Image;
                // A Tag of "close" closes the window after the UserIfoArray call, and any other
                // Tag minimizes it. A sender that is not an Image, or a null Tag, throws
                // NullReferenceException, which is logged.
                if (s.Tag.ToString() == "close")
                {
                    GetCookie.UserIfoArray(Data.Cookie(), true);
                    Close();
                }
                else
                {
                    WindowState = WindowState.Minimized;
                }
            }
            catch (Exception exception)
            {
                Min.WriteLog(Min.GetErrLog("", exception));
            }
        }

        private void BuyLine_Click(object sender, EventArgs e)
        {
            buymoney.Visibility = Visibility.Visible;
            dataGrid.ItemsSource = GetBuyLine();
        }

        /// <summary>
        /// Joins the four arrays in a fixed order: tab, txt, red, card. If the request, parsing or
        /// a missing array (AddRange(null) throws) fails, the rows added before the failure are
        /// still returned, so the grid may show a partial list.
        /// </summary>
        public static List<BuyList.TableItem> GetBuyLine()
        {
            List<BuyList.TableItem> returnList = new List<BuyList.TableItem>();
            try
            {
                var jsonGetMoney = GetCookie.HttpReturn(Data.moneyurl, "", false);
                var deObject = JsonConvert.DeserializeObject<BuyList>(jsonGetMoney);

                returnList.AddRange(deObject.TabBuyArr);
                returnList.AddRange(deObject.TxtBuyArr);
                returnList.AddRange(deObject.RedBuyArr);
                returnList.AddRange(deObject.CardBuyArr);
            }
            catch (Exception e)
            {
                Min.ExMsnStr(e.ToString());
                Min.WriteLog(Min.GetErrLog("", e));
            }

            return returnList;
        }


        private void CloseButton_Click(object sender, EventArgs e)
        {
            buymoney.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Plain auto-properties with no change notification, so changing a value after binding
        /// does not update the UI.
        /// </summary>
        public class RadioButtonData
        {
            public string DisplayText { get; set; }
            public int Money { get; set; }
            public bool IsSelected { get; set; }

            public bool ShowCanvas { get; set; }
            public string AdText { get; set; }
            public int Pid { get; set; }
        }

        /// <summary>
        /// Maps one package from the JSON. Zj and Dj fill the money and danjia labels, Zb is the
        /// coin count in the display text, and Pid links a radio button to its package.
        /// </summary>
        public class Item
        {
            [JsonProperty("dj")] public double Dj { get; set; }

            [JsonProperty("zj")] public int Zj { get; set; }

            [JsonProperty("money")] public int Money { get; set; }

            [JsonProperty("pid")] public int Pid { get; set; }

            [JsonProperty("zs")] public int Zs { get; set; }

            [JsonProperty("zb")] public int Zb { get; set; }

            [JsonProperty("rankstr")] public string Rankstr { get; set; }

            [JsonProperty("ad")] public string Ad { get; set; }
        }

        public class RootObject
        {
            /// <summary>
            /// Has no JsonProperty attribute. Newtonsoft matches property names case-insensitively,
            /// so a JSON key "taoc" still binds here.
            /// </summary>
            public List<Item> Taoc { get; set; }
            [JsonProperty("denj")] public String Denj { get; set; }

            [JsonProperty("vip")] public String Vip { get; set; }

            [JsonProperty("svip")] public String Svip { get; set; }

            [JsonProperty("tongy")] public String Tongy { get; set; }

            [JsonProperty("fap")] public String Fap { get; set; }

            [JsonProperty("shouf")] public String Shouf { get; set; }
        }

        public class BuyList
        {
            [JsonProperty("tabbuyarr")] public List<TableItem> TabBuyArr { get; set; }
            [JsonProperty("txtbuyarr")] public List<TableItem> TxtBuyArr { get; set; }

            [JsonProperty("redbuyarr")] public List<TableItem> RedBuyArr { get; set; }

            [JsonProperty("cardbuyarr")] public List<TableItem> CardBuyArr { get; set; }


            /// <summary>
            /// These initializers apply when a JSON row omits a field: Format becomes "xlsx", Money
            /// becomes 2 and Name becomes empty.
            /// </summary>
            public class TableItem
            {
                [JsonProperty("format")] public string Format { get; set; } = "xlsx";
                [JsonProperty("money")] public int Money { get; set; } = 2;
                [JsonProperty("name")] public string Name { get; set; } = "";
            }
        }
    }
}
