/*
 * On load, hands the format selector to CaiDuanObject.GetCaiDuan. Each way of adding images (file,
 * folder, scanner, drag-and-drop) passes the list view, progress bar, status text and grid to a
 * Min helper, then redraws the list and its count through Min.FormatListView. Picking a format
 * stores its Tag and Format in Cache under "format" and "Extension". The file, folder and drop
 * actions read "Extension" back at click time and pass it on.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using evridor.User;

namespace evridor
{
    /// <summary>
    /// 主界面：图片列表及添加、扫描、输出格式、充值
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 识别线程，运行中禁止其它操作（Min.IsStopOcr）
        /// </summary>
        public static Thread mainThread = null;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A failure here is only logged, so the window still opens and the list view is still
            // formatted.
            try
            {
                CaiDuanObject.GetCaiDuan(outformat);
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog("GetCaiDuan", ex));
            }
            Min.FormatListView(lvMain, countTxt, "", "", "");
        }

        private void Outformat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a CaiDuanObject.Item, such as null, leaves the cached values
            // unchanged.
            if (outformat.SelectedItem is CaiDuanObject.Item item)
            {
                Cache.UpdateContent("format", item.Tag);
                Cache.UpdateContent("Extension", item.Format);
            }
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            Min.OpenFile(lvMain, pb, tb, Cache.GetCache("Extension"), grid);
            Min.FormatListView(lvMain, countTxt, "", "", "");
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            Min.OpenFolder(lvMain, pb, tb, Cache.GetCache("Extension"), grid);
            Min.FormatListView(lvMain, countTxt, "", "", "");
        }

        private void Scan_Click(object sender, RoutedEventArgs e)
        {
            Min.ScanWia(lvMain, pb, tb, grid);
            Min.FormatListView(lvMain, countTxt, "", "", "");
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            Min.Drop(lvMain, pb, tb, e, Cache.GetCache("Extension"), grid);
            Min.FormatListView(lvMain, countTxt, "", "", "");
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            Min.BuyWin(null);
        }
    }
}
