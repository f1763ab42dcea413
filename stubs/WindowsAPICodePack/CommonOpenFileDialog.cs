// 替身：Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog（NuGet 未提供）。
// 只做文件夹选择，交给 System.Windows.Forms.FolderBrowserDialog 完成。
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }

        public string FileName { get; private set; }

        /// <summary>
        /// Ignores IsFolderPicker and always picks a folder; the real dialog picks files unless
        /// IsFolderPicker is set.
        /// </summary>
        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return CommonFileDialogResult.Cancel;
                }
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose()
        {
        }
    }
}
