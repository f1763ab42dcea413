/*
 * Modal message box whose buttons follow tply. "Choice" relabels OK and shows Cancel, "buy"
 * replaces OK with a buy button plus Cancel, and any other value keeps the XAML defaults. Each
 * handler sets DialogResult, which closes the box and becomes the ShowDialog result.
 */
using System.Windows;

namespace evridor.User
{
    /// <summary>
    /// 消息窗体：info只有确定；Choice确定执行返回true，取消返回false；buy可去充值
    /// </summary>
    public partial class Msn : Window
    {
        private readonly string tply;

        public Msn(string tply, string msnstr)
        {
            InitializeComponent();
            this.tply = tply;
            msntxt.Text = msnstr;
            if (tply == "Choice")
            {
                okbut.Content = "确定执行";
                cancelbut.Visibility = Visibility.Visible;
            }
            else if (tply == "buy")
            {
                buybut.Visibility = Visibility.Visible;
                cancelbut.Visibility = Visibility.Visible;
                okbut.Visibility = Visibility.Collapsed;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Min.BuyWin(null);
        }

        /// <summary>
        /// 提示并把copy复制到剪贴板
        /// </summary>
        public static void InfoMsnWithCopy(string text, string copy)
        {
            // Dispatcher.Invoke lets background threads call this; the clipboard is set before the
            // box appears.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Clipboard.SetText(copy);
                new Msn("info", text + "\n（已复制到剪贴板）").ShowDialog();
            });
        }
    }
}
