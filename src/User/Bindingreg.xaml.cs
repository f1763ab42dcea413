/*
 * Shows a window whose browser control goes straight to the URL passed in.
 */
using System.Windows;

namespace evridor.User
{
    /// <summary>
    /// 内置浏览器：默认浏览器打不开网页时使用
    /// </summary>
    public partial class Bindingreg : Window
    {
        public Bindingreg(string url)
        {
            InitializeComponent();
            web.Navigate(url);
        }
    }
}
