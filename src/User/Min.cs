/*
 * Static helpers for a WPF OCR client. They bring scanned pages, picked files, dropped items and
 * whole folders into a working folder as JPEG pages, then rebuild the main ListView from that
 * folder with a recognition status for each page. The scanner, file dialog, drop and folder paths
 * all end in PicHandle. PicHandle filters by extension, records the source path in Cache, converts
 * the file and, on most paths, calls FormatListView to redraw the list. Around this the class
 * builds result file names from page numbers and cached settings, and limits actions by user rank
 * and page count. It also writes error logs, deduplicated by call chain, that are kept locally and
 * posted to a server, and it wraps message dialogs, updater launches and OS checks. Nearly all
 * shared state lives in the Cache key-value store and the Data settings; the only static fields
 * are the filter string and two counters.
 */
using System;
using System.Collections;
using ImageMagick;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using evridor;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Path = System.IO.Path;
using WIA;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using System.Management;
using System.ComponentModel;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Timers;

namespace evridor.User
{
class Min
{
     /// <summary>
     /// Filter string for the OpenFile dialog: the text before the bar is the label and the
     /// semicolon list holds the patterns. PicHandle decides separately which extensions it
     /// accepts, so adding a pattern here alone does not make a type usable.
     /// </summary>
     public static string PicFilter = "图片/PDF/word/ppt|*.jpg;*.heic;*.jpeg;*.png;*.gif;*.bmp;*.tif;*.tiif;*.pdf;*.doc;*.docx;*.ppt;*.pptx";

    public static int alieduction_count = 0;//阿里学历识别免费计数器，y用户前两次识别需提示，第三次不再提示。
    /// <summary>
    /// Counts how many times a user above rank 18 starts a full xlsx_hb run in this process.
    /// OcrRedMsn asks for cost confirmation only while this is below 3, which means the first two
    /// runs. It is static and never reset here.
    /// </summary>
    public static int xlsx_hb_count = 0;

    #region 图片列入列表


    /// <summary>
    /// 扫描仪
    /// </summary>
    /// <param name="lvMain"></param>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    /// <param name="grid"></param>
    public static void ScanWia(ListView lvMain, ProgressBar pb, TextBlock tb, Grid grid)
    {
        // The temp folder must exist before the scan is saved. The file name comes from
        // Data.Sjint() plus .jpg in that folder.
        Pic.CreateFolder(Data.JmOcrFileLs());
        string savejpgtolinshi = Path.Combine(Data.JmOcrFileLs(), Data.Sjint() + ".jpg");
        ImageFile image = null;
        CommonDialogClass wia = null;
        try
        {
            wia = new CommonDialogClass();
            // Opens the WIA common dialog for a scanner device and asks for a JPEG at maximum
            // quality with text intent. A null image adds nothing. A cancel, or a device that is
            // missing or unsupported, arrives as an exception and is handled below.
            image = wia.ShowAcquireImage(WiaDeviceType.ScannerDeviceType, WiaImageIntent.TextIntent, WiaImageBias.MaximizeQuality, FormatID.wiaFormatJPEG, true, true, false);
            if (image != null)
            {
                image.SaveFile(savejpgtolinshi);
                // Index 1 with count 1 makes PicHandle show 100% progress (1*100/1). "xlsx" is
                // passed as the result extension.
                PicHandle(1, lvMain, pb, tb, savejpgtolinshi, 1, "xlsx", grid);
            }
            Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; });
        }
        catch (Exception er)
        {
            NotVipMsn(pb, tb, "用户取消或扫描仪不支持或未连接!" + er.Message);
            // The user always sees the message, but this one HRESULT is kept out of the log. Every
            // other scanner error is logged.
            if (!er.Message.Contains("HRESULT:0x80210015"))
            {
                WriteLog(GetErrLog("", er));
            }
        }
    }

    /// <summary>
    /// list图片列出
    /// </summary>
    /// <param name="picpathname"></param>
    public static void OpenFile(ListView lvMain, ProgressBar pb, TextBlock tb, string FileE, Grid grid)
    {
        try
        {
            var picpathname_count = 0;
            OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Filter = Min.PicFilter };
            if (dialog.ShowDialog() == true)
            {
                picpathname_count = dialog.FileNames.Length;
                // MsgMaxJpg checks the number of picked files against the rank limits before any
                // file is touched, so a rejected selection adds nothing. This early return skips
                // the final line that hides the bar.
                if (!MsgMaxJpg(picpathname_count, pb, tb))
                    return;
                for (int i = 0; i < picpathname_count; i++)
                {
                    // Each file goes through PicHandle with its index and the total, which
                    // PicHandle turns into a percentage. For example, the third of eight files
                    // (i=2) shows 25%.
                    PicHandle(i, lvMain, pb, tb, dialog.FileNames[i], picpathname_count, FileE, grid);
                }
                dialog = null; GC.Collect();
            }
            else
                Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden; });
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er));
        }
        // Runs after the loop, after a cancelled dialog and after an exception, so the progress
        // bar does not stay visible on those paths.
        Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; });
    }
    /// <summary>
    /// 拖入
    /// </summary>
    /// <param name="lvMain"></param>
    /// <param name="e"></param>
    public static void Drop(ListView lvMain, ProgressBar pb, TextBlock tb, DragEventArgs e, string FileE, Grid grid)
    {
        string str = "Drop";
        try
        {
            int picpath_count = 0;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The drop data is an array of full paths. Its length is used both for the limit
                // check and as the progress total.
                picpath_count = ((Array)e.Data.GetData(DataFormats.FileDrop)).Length;
                if (picpath_count < 1)
                    return;
                // A dropped folder counts as one entry here. Its contents are checked again inside
                // Folder against the recursive file count.
                if (!MsgMaxJpg(picpath_count, pb, tb))
                    return;
                for (int i = 0; i < picpath_count; i++)
                {
                    str = ((Array)e.Data.GetData(DataFormats.FileDrop)).GetValue(i).ToString();
                    var dirinfo = new DirectoryInfo(str);
                    // The directory attribute bit separates folders from files;
                    // FileSystemInfo.Attributes also works on a file path. Folders are expanded
                    // recursively through Folder, and files go straight to PicHandle.
                    if ((dirinfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        Folder(lvMain, pb, tb, str, FileE, grid);
                    }
                    else
                    {
                        // For a dropped file, the index and total refer to the position among all
                        // dropped entries, so progress follows the drop as a whole.
                        PicHandle(i, lvMain, pb, tb, str, picpath_count, FileE, grid);
                    }
                }
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden; });
            }
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er));
        }
        Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; });
    }

    /// <summary>
    ///打开文件夹
    /// </summary>
    /// <param name="lvMain"></param>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    public static void OpenFolder(ListView lvMain, ProgressBar pb, TextBlock tb, string FileE, Grid grid)
    {
        var jpgfolder_Count = 0;
        CommonOpenFileDialog ofd = null;
        try
        {
            // IsFolderPicker makes the code-pack dialog return a folder path instead of a file.
            ofd = new CommonOpenFileDialog { IsFolderPicker = true };
            var result = ofd.ShowDialog();
            if (result == CommonFileDialogResult.Ok)
            {
                // Folder returns how many files it found. Zero, from an empty folder or a count
                // that MsgMaxJpg rejected, means nothing was added, so both bars are hidden.
                jpgfolder_Count = Folder(lvMain, pb, tb, ofd.FileName, FileE, grid);
                if (jpgfolder_Count < 1)
                    Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden; });
            }
            else
                Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden; });
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er));
        }
    }

    /// <summary>
    /// 添加文件夹所有文件
    /// </summary>
    /// <param name="lvMain"></param>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    /// <param name="folder"></param>
    public static int Folder(ListView lvMain, ProgressBar pb, TextBlock tb, string folder, string FileE, Grid grid)
    {
        // This call is outside the try, so a missing folder or an access error throws to the
        // caller; OpenFolder and Drop both catch it. The recursive listing includes every file of
        // every type. PicHandle then rejects unsupported ones one at a time, each with its own
        // message.
        var picpathname = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);//递归
        var picpathname_count = 0;
        try
        {
            picpathname_count = picpathname.Length;
            // The limit applies to the full recursive count, so a folder tree with more files than
            // the rank allows is refused as a whole.
            if (!MsgMaxJpg(picpathname_count, pb, tb))
                return 0;
            for (int i = 0; i < picpathname_count; i++)
                PicHandle(i, lvMain, pb, tb, picpathname[i], picpathname.Length, FileE, grid);
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er));
        }
        Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; });
        // Returns the number of files found, not the number PicHandle accepted. It is 0 when the
        // count was rejected.
        return picpathname_count;
    }
    /// <summary>
    /// 文件超过150个文件名自动被截断
    /// </summary>
    /// <param name="filepath"></param>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    /// <returns></returns>
    public static string RenameFile(string filePath, ProgressBar pb, TextBlock tb)
    {
        try
        {
            string fileDirectory = Path.GetDirectoryName(filePath);//文件存储的根目录
            string originalFileName = Path.GetFileNameWithoutExtension(filePath);//原始文件名
            // Only the base file name decides. A name of 36 or more characters is cut to its first
            // 30 plus QQIdea.GetLoginid(), in the same folder with the same extension; a
            // 40-character name becomes 30 characters plus the id. Shorter names return the path
            // unchanged, even when the full path is long.
            if (originalFileName.Length >= 36)
            {
                string fileName = originalFileName.Substring(0, 30) + QQIdea.GetLoginid();
                string destFileName = Path.Combine(fileDirectory, fileName + Path.GetExtension(filePath));//文件存储的目标目录
                // This is a copy, not a move: the original stays and the caller carries on with
                // the copy. If the target name already exists, File.Copy throws and the catch
                // returns the original path.
                File.Copy(filePath, destFileName);
                return destFileName;
            }
            else
            {
                return filePath;
            }
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog(filePath, er));
            NotVipMsn(pb, tb, "文件名过长，缩短文件名失败，请自行将文件名缩短至70个字以内！");
            return filePath;
        }
    }
    /// <summary>
    /// Pic
    /// </summary>
    /// <param name="lvMain"></param>
    /// <param name="pathString"></param>
    public static void PicHandle(int i, ListView lvMain, ProgressBar pb, TextBlock tb, string pathString, int count, string FileE, Grid grid = null)
    {
        // grid defaults to null in the signature but is required here. Callers that leave it out
        // hit this guard, which shows a message and returns before anything is added.
        if (pb == null || tb == null || grid == null || lvMain == null)
        {
            Min.InfoMsn("添加图片失败，请关闭杀软及防火墙重启程序或联系我们");
            string err = "pb:" + pb + " | tb:" + tb + " | grid:" + grid + " | lvMain:" + lvMain;
            Min.WriteLog(err + ", pb,tb,grid为空");
            return;
        }
        try
        {
            // Each file first runs UpdateDll, which checks components on the UI thread. IsStopOcr
            // then refuses the file while the main recognition thread is alive.
            UpdateDll();
            if (IsStopOcr())
                return;
            int picpathOver = pathString.Length;
            // Paths over 150 characters go to RenameFile. It shortens only the file name, so a
            // deep folder can still leave a long path.
            if (picpathOver > 150)
            {
                pathString = RenameFile(pathString, pb, tb);
            }
            if (string.IsNullOrEmpty(pathString))
            {
                InfoMsn("获取文件名失败，请重启程序或联系我们");
                Min.WriteLog(pathString + ",获取文件名失败");
                return;
            }
            var dirinfo = new FileInfo(pathString);
            // Two GetFileNameWithoutExtension calls strip up to two extensions from the name that
            // RemoveJpgSymbol returns. For example, "a.pdf.jpg" gives "a".
            string fileFullName = Http2Web.RemoveJpgSymbol(pathString);
            string picnameget = Path.GetFileNameWithoutExtension(fileFullName);
            picnameget = Path.GetFileNameWithoutExtension(picnameget);
            string Extension = (Path.GetExtension(pathString)).ToLower();
            // The Cache key is the UTF-8 URL-encoded base name. UpList looks up "ok" under the
            // same encoded form, so both places must encode the same way. The "_path" entry and
            // the plain entry both record the source path.
            picnameget = HttpUtility.UrlEncode(picnameget, Encoding.UTF8);//cache文件名是get编码的因为上传文件名为字典名。
            Cache.UpdateContent(picnameget + "_path", pathString);//我是单文件这里不要判断同名，因为pathstring是切过的带page。
            Cache.AddCache(picnameget, pathString);
            // Extension has been lowered, so ".PDF" counts as a document. ".tif" falls in the
            // image set but gets its own branch below. Anything outside both sets is refused with
            // a message.
            bool docbool = Extension == ".pdf" || Extension == ".doc" || Extension == ".docx" || Extension == ".ppt" || Extension == ".pptx";
            bool jpgpngbool = Extension == ".jpg" || Extension == ".jpeg" || Extension == ".heic" || Extension == ".png" || Extension == ".gif" || Extension == ".bmp" || Extension == ".tif";
            if (!docbool && !jpgpngbool)
            {
                InfoMsn("文件格式不支持，仅支持：图片/PDF/word/ppt！");
                Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden; });
                return;
            };//过滤非文档非图片文件
            var value = 0.0;
            Application.Current.Dispatcher.Invoke((Action)delegate
            {
                pb.Visibility = Visibility.Visible;
                tb.Visibility = Visibility.Visible;
                grid.Visibility = Visibility.Hidden;
                // Progress is i*100/count as a double, and the label shows it truncated to an int.
                // For i=1 and count=3 the bar gets 33.33 and the text shows 33%. The bar value is
                // set at Background priority through the bar's own dispatcher.
                value = (i * 100.0) / count;
                var valued = (int)value;
                tb.Text = "正在优化图片,请稍候..." + valued + "%";
                pb.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action<DependencyProperty, object>(pb.SetValue), System.Windows.Controls.Primitives.RangeBase.ValueProperty, value);
            });
            if (docbool)
            {
                Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Visible; tb.Visibility = Visibility.Visible; });
                // Documents go to Pic.FileToPic. Their working copy path is built in the temp
                // folder from fileFullName.
                Pic.FileToPic(lvMain, pathString, Path.Combine(Data.JmOcrFileLs(), fileFullName), pb, tb, FileE);
            }
            else
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (Extension != ".tif")
                {
                    // "filecount" = "1" marks a single-image source. FormatListView,
                    // LoadImagesFromFolde and UpList only use a numeric file name as the row id
                    // while filecount parses below 2.
                    Cache.UpdateContent("filecount", "1");
                    string notTifJpg = NotTif(pb, tb, pathString, Extension, fileFullName);
                    // NotTif returns "" on failure, so a length above 5 means a real path came
                    // back. Only then is the aspect check run. A failure returns before the list
                    // refresh.
                    if (notTifJpg.Length > 5)
                        PicTooNarrow(notTifJpg, false);
                    else
                        return;
                }
                else
                {
                    // TIFF files, which may hold several pages, go to Pic.ConvertTiff2Jpeg instead
                    // of NotTif.
                    Pic.ConvertTiff2Jpeg(lvMain, pb, tb, pathString);
                }
            }
            // Rebuilds the list from the working folder. The fresh TextBlock receives a count text
            // that is not on screen. The empty strings make FormatListView take format, save path
            // and extension from Cache and Data.
            Application.Current.Dispatcher.Invoke(() => { FormatListView(lvMain, new TextBlock(), "", "", "", false); });
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog(pathString, er));
        }
    }
    /// <summary>
    /// 窗体读取jpg文件夹图片到主界面
    /// </summary>
    /// <param name="lvMain"></param>
    /// <param name="countTxt"></param>
    /// <param name="format"></param>
    /// <param name="FileN"></param>
    /// <param name="FileE"></param>
    /// <returns></returns>
    public static int LoadImagesFromFolde(ListView lvMain, TextBlock countTxt, string format, string FileN, string FileE, Grid grid, bool isocrallok = false)
    {
        // Rebuilds the list like FormatListView, but keeps only pages still waiting. Pages that
        // are done, merged or in progress are left out, and their JPEGs are deleted from the
        // working folder after the loop.
        string ocrdoubled = "", DelFileOcr = "", OcrSE = "", OcrZt = "";
        double PbValue = 0;
        int picid = 0;
        int JpgFolderCount = 0;
        // Empty arguments fall back to Cache "format", Data.OcrSavePath() and Cache "Extension".
        // If a value is still empty, the user is told and the problem is logged, but the method
        // continues.
        if (format == "")
            format = Cache.GetCache("format");
        if (FileN == "")
            FileN = Data.OcrSavePath();
        if (FileE == "")
            FileE = Cache.GetCache("Extension");
        if (format == "" || format == null || FileN == "" || FileN == null || FileE == "" || FileE == null)
        {
            Console.WriteLine("FormatListView格式后缀无效:format " + format + " |FileN:" + FileN + " |FileE:" + FileE);
            WriteLog("FormatListView格式后缀无效:format " + format + " |FileN:" + FileN + " |FileE:" + FileE);
            InfoMsn("获取格式无效，请点击“表格识别”或其它选项");
        }
        try
        {
            var ccount = new List<int>();
            OcrStatusManager.DeleteFileIfOnFile();
            string HbFileLShi = Data.HbFileLShi(); string HbFile = Data.HbFile();
            Pic.CreateFolder(HbFileLShi);
            FileInfo dirinfo = null;
            // Only top-level .jpg files in Data.JmOcrFile() are considered. The count shown
            // includes pages that are skipped later.
            var JpgFolder = Directory.GetFiles(Data.JmOcrFile(), "*.jpg");
            countTxt.Text = "图片数量:" + JpgFolder.Length + "张";
            JpgFolderCount = JpgFolder.Length;
            // With no JPEGs, the list keeps its old items and 0 is returned.
            if (JpgFolderCount > 0)
                lvMain.Items.Clear();
            else
                return JpgFolderCount;

            for (int i = 0; i < JpgFolderCount; i++)
            {
                var url = JpgFolder[i];
                dirinfo = new FileInfo(url);
                string name = dirinfo.Name;
                string getfilename = Path.GetFileNameWithoutExtension(name);
                string ocrfilename = SetUpFileName(dirinfo.Name, FileN, FileE);
                string ifGetFileName = SetFileName(true);//判断合并成功//非数据合并
                string CacheOk = Cache.GetCache(getfilename);
                // A page counts as handled in any of four cases: outside merge mode, its result
                // file exists; in merge mode, its Cache entry is "ok"; when isocrallok is set, the
                // merged result from SetFileName(true) exists; or OcrStatusManager reports it as
                // active.
                bool notHbOfile = !Data.IsHb() && File.Exists(ocrfilename);
                bool ifGetFile = File.Exists(ifGetFileName) & isocrallok;
                bool CacheOk_isHb = CacheOk == "ok" && Data.IsHb();
                bool OcrStatus = OcrStatusManager.GetOcrStatus(name);
                string lastModificationTimeStr = OcrStatusManager.GetOcrJson(name)["getlastModified"];
                // DateTime.Parse throws on a missing or unparseable value. The catch then ends the
                // whole load, keeping the rows added so far and skipping the deletions.
                // FormatListView uses a fallback date instead.
                DateTime lastModifiedtime = DateTime.Parse(lastModificationTimeStr);
                if ((notHbOfile || CacheOk_isHb | ifGetFile) || OcrStatus)
                {
                    // Indexes are collected and removed after the loop, so JpgFolder is not
                    // changed while it is being walked.
                    ccount.Add(i); //不清空需要重新识别。
                    continue;
                }
                else
                {
                    grid.Visibility = Visibility.Hidden;
                    OcrZt = "等待识别"; OcrSE = "提交识别"; ocrdoubled = "提交识别"; DelFileOcr = "等待提交识别"; PbValue = 0d;
                    picid = Pic.FilePage(name);
                    string docpicext = ListPicName(name)[1];
                    bool docexx = docpicext == ".pdf" || docpicext == ".doc" || docpicext == ".docx" || docpicext == ".ppt" || docpicext == ".pptx" || docpicext == ".tif";
                    string docpicname = ListPicName(name)[0];//取文件名不取page，图片id取page
                                                             //1、如果图片是doc或pdf非tif类型，doc文件下的图片名让page=0；
                                                             //2、如果图片是非pdf、wps的tif类型，picid取
                    var filecount = Cache.GetCache("filecount");
                    var filecounnt = Data.DataStingToint(filecount);
                    // A numeric base name replaces the page id only when Cache "filecount" is set
                    // and parses below 2. For example, "7.jpg" with filecount "1" gets id 7, so
                    // single images sort by their number.
                    if (int.TryParse(docpicname, out int ok) && filecount != "" && filecounnt < 2)
                    {
                        picid = ok;
                    }
                    // The row is an anonymous object. PicPath, GetPicpathname, ParseString and
                    // IsOcrStatus read its properties back from ToString() by name, so renaming a
                    // property breaks those readers.
                    lvMain.Items.Add(new { id = picid, FileName = name, Picname = docpicname, Picsize = docpicext, Path = dirinfo.FullName, Length = (dirinfo.Length / 1024) + " KB", CreationTime = dirinfo.CreationTime, lastModificationTime = lastModifiedtime, OcrSE = OcrSE, OcrDoubled = ocrdoubled, DelFileOcr = DelFileOcr, Value = PbValue, OcrZt = OcrZt });
                    //有文档转图片添加page列表，又drop进docx图片到列表
                }
            }
            // Indexes were collected in ascending order and are removed from the last one back, so
            // each removal leaves the lower indexes still pointing at their files. For {1,3},
            // entry 3 is removed first, then entry 1.
            for (int i = ccount.Count - 1; i >= 0; i--)//移除list中相同的
            {
                var index = ccount[i];
                string picpath = JpgFolder[index];
                Pic.DeleteFile(picpath);
                JpgFolder = JpgFolder.Where((val, idx) => idx != index).ToArray();
            }
            // Rows are ordered by page id, then by Picname, through the ListView's collection
            // view.
            Application.Current.Dispatcher.Invoke(() =>
            {
                //排序
                lvMain.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("id", System.ComponentModel.ListSortDirection.Ascending));
                lvMain.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Picname", System.ComponentModel.ListSortDirection.Ascending));
            });
        }
        catch (Exception er)
        {
            Min.WriteLog(GetErrLog("", er));
        }
        // Returns the JPEG count found before skipped pages were deleted, not the number of rows
        // shown.
        return JpgFolderCount;
    }
    /// <summary>
    /// 格式化listview
    /// </summary>
    /// <param name="lvMain"></param>
    /// <param name="countTxt"></param>
    /// <param name="format"></param>
    /// <param name="FileN"></param>
    /// <param name="FileE"></param>
    public static void FormatListView(ListView lvMain, TextBlock countTxt, string format, string FileN, string FileE, bool isocrallok = false)
    {
        string ocrdoubled = "";
        string DelFileOcr = "";
        string OcrSE = "";
        string OcrZt = "";
        double PbValue = 0;
        int picid = 0;
        // Same fallbacks as in LoadImagesFromFolde: format and extension from Cache, save folder
        // from Data.OcrSavePath().
        if (format == "")
            format = Cache.GetCache("format");
        if (FileN == "")
            FileN = Data.OcrSavePath();
        if (FileE == "")
            FileE = Cache.GetCache("Extension");
        if (format == "" || format == null || FileN == "" || FileN == null || FileE == "" || FileE == null)
        {
            Console.WriteLine("FormatListView格式后缀无效:format " + format + " |FileN:" + FileN + " |FileE:" + FileE);
            WriteLog("FormatListView格式后缀无效:format " + format + " |FileN:" + FileN + " |FileE:" + FileE);
            InfoMsn("获取格式无效，请点击“表格识别”或其它选项");
        }
        try
        {
            // The whole rebuild runs through Dispatcher.Invoke, so worker threads such as
            // PicHandle's can call it. The inner Invoke targets the same dispatcher and runs
            // inline.
            Application.Current.Dispatcher.Invoke((Action)delegate ()
            {
                string HbFileLShi = Data.HbFileLShi(); string HbFile = Data.HbFile();
                Pic.CreateFolder(HbFileLShi);
                FileInfo dirinfo = null;
                var JpgFolder = Directory.GetFiles(Data.JmOcrFile(), "*.jpg");
                countTxt.Text = "图片数量:" + JpgFolder.Length + "张";
                // The list is cleared only when JPEGs exist. With an empty folder the old rows
                // stay, and only the count text changes.
                if (JpgFolder.Length != 0)
                    lvMain.Items.Clear();

                foreach (string url in JpgFolder)
                {
                    dirinfo = new FileInfo(url);
                    string name = dirinfo.Name;
                    string getfilename = Path.GetFileNameWithoutExtension(name);
                    string ocrfilename = SetUpFileName(dirinfo.Name, FileN, FileE);
                    string ifGetFileName = SetFileName(true);//判断合并成功//非数据合并
                    string CacheOk = Cache.GetCache(getfilename);
                    bool notHbOfile = !Data.IsHb() && File.Exists(ocrfilename);
                    bool ifGetFile = File.Exists(ifGetFileName) & isocrallok;
                    bool CacheOk_isHb = CacheOk == "ok" && Data.IsHb();
                    bool OcrStatus = OcrStatusManager.GetOcrStatus(name);
                    string lastModificationTimeStr = OcrStatusManager.GetOcrJson(name)["getlastModified"];
                    DateTime lastModifiedtime;
                    DateTime MinDate = DateTime.MinValue;
                    // An unparseable or missing modification time becomes a fixed early fallback
                    // date, so the row can still be built and sorted.
                    if (DateTime.TryParse(lastModificationTimeStr, out lastModifiedtime))
                        MinDate = DateTime.Parse(lastModificationTimeStr);
                    else
                    {
                        lastModificationTimeStr = "1900-01-01 01:01:01";
                        MinDate = DateTime.Parse(lastModificationTimeStr);
                    }
                    // Same "done" test as LoadImagesFromFolde, except that active OCR status is
                    // not counted. Done rows get 100% and the open, re-run and delete actions. All
                    // other rows get 0% and the submit labels.
                    if ((notHbOfile || CacheOk_isHb | ifGetFile))
                    {
                        OcrZt = "识别完成"; OcrSE = "打开文件"; ocrdoubled = "重新识别"; DelFileOcr = "删除识别结果"; PbValue = 100.00;
                    }
                    else
                    {
                        OcrZt = "等待识别"; OcrSE = "提交识别"; ocrdoubled = "提交识别"; DelFileOcr = "等待提交识别"; PbValue = 0;
                    }
                    picid = Pic.FilePage(name);
                    string docpicext = ListPicName(name)[1];
                    string docpicname = ListPicName(name)[0];//取文件名不取page，图片id取page
                                                             //1、如果图片是doc或pdf非tif类型，doc文件下的图片名让page=0；
                                                             //2、如果图片是非pdf、wps的tif类型，picid取
                    var filecount = Cache.GetCache("filecount");
                    var filecounnt = Data.DataStingToint(filecount);
                    // Same id rule as LoadImagesFromFolde: a numeric base name becomes the id only
                    // while "filecount" parses below 2.
                    if (int.TryParse(docpicname, out int ok) && filecount != "" && filecounnt < 2)
                    {
                        picid = ok;
                    }
                    lvMain.Items.Add(new { id = picid, FileName = name, Picname = docpicname, Picsize = docpicext, Path = dirinfo.FullName, Length = (dirinfo.Length / 1024) + " KB", CreationTime = dirinfo.CreationTime, OcrSE = OcrSE, OcrDoubled = ocrdoubled, lastModificationTime = MinDate, DelFileOcr = DelFileOcr, Value = PbValue, OcrZt = OcrZt });
                    //有文档转图片添加page列表，又drop进docx图片到列表
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    //排序
                    lvMain.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("id", System.ComponentModel.ListSortDirection.Ascending));
                    lvMain.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Picname", System.ComponentModel.ListSortDirection.Ascending));
                });
            });
        }
        catch (Exception er)
        {
            string getfilename = Cache.GetCache("getlastModified");
            ExMsnStr(er.ToString()); WriteLog(GetErrLog(getfilename, er));
        }
    }
    /// <summary>
    /// 维护Cache线程
    /// </summary>
    /// <param name="Cacheget"></param>
    /// <param name="lvMain"></param>
    public static void UpList(ListView lvMain, string format, double PbValue, string extension, string picpathname)
    {
        string HbFileLShi = Data.HbFileLShi();
        Pic.CreateFolder(HbFileLShi);
        var OcrZt = "";
        var OcrSE = ""; var ocrdoubled = "";
        var DelFileOcr = "";
        string getfilename = ""; string ocrfilename = "";
        var Valued = 0.0;
        int picid = 0;
        try
        {
            //如果是doc或图片文档,jpg走缩略图逻辑
            picpathname = HttpUtility.UrlDecode(picpathname, Encoding.UTF8);
            if (extension == "")
                extension = Cache.GetCache("Extension");
            var JpgFolder = Directory.GetFiles(Data.JmOcrFile(), "*.jpg");
            if (JpgFolder.Length != 0)
                lvMain.Items.Clear();
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                foreach (string i in JpgFolder)
                {
                    var dirinfo = new FileInfo(i);
                    picid = Pic.FilePage(dirinfo.Name);
                    getfilename = Path.GetFileNameWithoutExtension(i);
                    ocrfilename = SetUpFileName(dirinfo.Name, Data.OcrSavePath(), extension);
                    // Uses the same URL-encoded key that PicHandle wrote, so a value of "ok"
                    // stored under that key marks the page as done.
                    string strde = HttpUtility.UrlEncode(getfilename, Encoding.UTF8);
                    string CacheOk = Cache.GetCache(strde);
                    var lastModificationTimeStr = OcrStatusManager.GetOcrJson(getfilename)["getlastModified"];
                    DateTime lastModifiedtime = DateTime.Parse(lastModificationTimeStr);
                    // The checks run in order. The page being recognised (path match with PbValue
                    // below 100) shows in progress at PbValue percent. Otherwise a Cache "ok" or
                    // an existing result file shows done. Otherwise the page is waiting. A current
                    // page that has reached 100 falls through to the second check.
                    if (picpathname == i && PbValue < 100.00)
                    {
                        OcrZt = "正在识别"; OcrSE = "正在识别"; ocrdoubled = "正在识别"; DelFileOcr = "正在识别"; Valued = PbValue;
                    }
                    else if (CacheOk == "ok" || File.Exists(ocrfilename))
                    {
                        OcrZt = "识别完成"; OcrSE = "打开文件"; ocrdoubled = "重新识别"; DelFileOcr = "删除识别结果"; Valued = 100.00;
                    }
                    else
                    {
                        OcrZt = "等待识别"; OcrSE = "提交识别"; ocrdoubled = "提交识别"; DelFileOcr = "等待提交识别"; Valued = 0;
                    }
                    string docpicname = dirinfo.Name;
                    string picname = ListPicName(dirinfo.Name)[0];
                    var filecount = Cache.GetCache("filecount");
                    var filecounnt = Data.DataStingToint(filecount);
                    if (int.TryParse(picname, out int ok) && filecount != "" && filecounnt < 2)
                    {
                        picid = ok;
                    }

                    lvMain.Items.Add(new { id = picid, FileName = docpicname, Picname = picname, Picsize = ListPicName(dirinfo.Name)[1], CreationTime = dirinfo.CreationTime, Path = dirinfo.FullName, Length = (dirinfo.Length / 1024) + " KB", OcrSE = OcrSE, OcrDoubled = ocrdoubled, lastModificationTime = lastModifiedtime, DelFileOcr = DelFileOcr, Value = Valued, OcrZt = OcrZt });
                    //有文档转图片添加page列表，又drop进docx图片到列表
                }
                //排序
                lvMain.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("id", System.ComponentModel.ListSortDirection.Ascending));
                lvMain.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Picname", System.ComponentModel.ListSortDirection.Ascending));
            }));
        }
        catch (Exception er)
        {
            WriteLog(GetErrLog("", er));
        }
    }
    #endregion
    /// <summary>
    /// 获取完整路径 非覆盖文件名 
    /// </summary>
    /// <param name="Cacheget"></param>
    /// <param name="filedir"></param>
    /// <param name="Extension"></param>
    /// <returns></returns>
    public static string SetUpFileName(string jpgname, string filedir, string Extension)
    {
        // Builds the result path for a page. "scan.jpg" gives Cacheget "scan"; with page 3 and
        // Extension "xlsx" the result is filedir\scan3.xlsx. Pages 0 and 1 get no number.
        // Extension is passed without the leading dot.
        string Cacheget = Path.GetFileNameWithoutExtension(jpgname);
        string ocrfile = Path.Combine(filedir, Min.OcrFileName(Cacheget, Pic.FilePage(jpgname)) + "." + Extension);
        return ocrfile;
    }
    /// <summary>
    /// 识别按钮事件
    /// </summary>
    /// <param name="lvMain"></param>
    /// <param name="sender"></param>
    /// <returns></returns>
    public static string[] PicPath(ListView lvMain, object sender)
    {
        string[] arr = null;
        // Returns null when either argument is null or nothing is selected. Any exception also
        // leaves arr null.
        if (lvMain == null || sender == null) return null;
        try
        {
            // sender must be a TextBlock inside a row template. Its DataContext is the row object,
            // and selecting it makes the clicked row current.
            var textBlock = (sender as TextBlock); lvMain.SelectedItem = textBlock.DataContext; if (lvMain.SelectedItem == null) return null;
            var getpicitem = lvMain.SelectedItem.ToString();
            var picpathname = Http2Web.GetValue(getpicitem, "Path = ", ",");
            var strFileName = Http2Web.GetValue(getpicitem, "FileName = ", ",");
            var doc2pic = Http2Web.GetValue(getpicitem, "OcrDoubled = ", ","); var getpicitem_id = Http2Web.GetValue(getpicitem, "id = ", ","); ;
            // The order [FileName, Path, OcrDoubled, id] is positional, so callers index into it
            // by number.
            arr = new string[] { strFileName, picpathname, doc2pic, getpicitem_id };
            // The selected row's path is stored as Cache "picpathname" for later steps.
            Cache.UpdateContent("picpathname", picpathname);
        }
        catch (Exception er) { Min.InfoMsn("请放慢点击速度！"); Min.WriteLog(GetErrLog(lvMain.ToString(), er)); }
        return arr;
    }
    /// <summary>
    /// 文件名取Page
    /// </summary>
    /// <param name="picname"></param>
    /// <returns></returns>
    public static string[] ListPicName(string picname)
    {
        string picnamev = "";
        // Splits a page file name. "name.pdf3.jpg" becomes "name.pdf3"; its extension ".pdf3"
        // loses its digits to give ".pdf", then the dot to give "pdf"; the name part is "name".
        // "2_4.jpg" has no inner extension and gives ["2_4", ""].
        string getfilename = Path.GetFileNameWithoutExtension(picname);//带图片后缀名的文件名2_4.jpg  4731008_0123.jpg.jpg
        picnamev = Path.GetExtension(getfilename);
        string[] strarr = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        // Every digit is removed from the inner extension. This strips the page counter that is
        // appended after the document extension.
        for (int i = 0; i < 10; i++) { picnamev = picnamev.Replace(strarr[i], ""); }
        picnamev = picnamev.Replace(".", ""); var picnamezz = Path.GetFileNameWithoutExtension(getfilename);
        var picnamepageid = new string[] { picnamezz, picnamev };
        return picnamepageid;
    }

    #region 窗体控件设置
    /// <summary>
    /// 初选判断语言，并赋值默认语言包
    /// </summary>
    /// <param name="languageText"></param>
    /// <returns></returns>
    public static string Language(string languageText)
    {
        // The ifs are independent, and an unknown label leaves "". That empty value is still
        // written to Cache "LanguageText", overwriting any earlier choice.
        string language = "";
        if (languageText == "中英文")
        {
            language = "CHN_ENG";
        }
        if (languageText == "英文")
        {
            language = "ENG";
        }
        if (languageText == "日语")
        {
            language = "JAP";
        }
        if (languageText == "韩语")
        {
            language = "KOR";
        }
        if (languageText == "德语")
        {
            language = "GER";
        }
        if (languageText == "法语")
        {
            language = "FRE";
        }
        if (languageText == "俄语")
        {
            language = "RUS";
        }
        if (languageText == "意大利语")
        {
            language = "ITA";
        }
        if (languageText == "西班牙语")
        {
            language = "SPA";
        }
        if (languageText == "葡萄牙语")
        {
            language = "POR";
        }
        Cache.UpdateContent("LanguageText", language);
        return language;
    }


    /// <summary>
    /// 获取设置部分选项
    /// </summary>
    /// <returns></returns>
    public static Dictionary<string, bool> GetCacheLbool()
    {
        // Each option is read from Cache as a string. "" means false; anything else goes through
        // bool.Parse, which accepts "True" or "false" in any case and throws on other text. All
        // Adds come after every parse, so one bad value gives an empty dictionary from the catch.
        var strKeybool = new Dictionary<string, bool>();
        var isnum = false;
        var isdate = false;
        var tabline = false;
        var isOutline = false;
        var isxlshb = false;
        var isredhb = false;
        var istexthb = false;
        var iscardhb = false;
        var isbillhb = false;
        var strPicCount = Cache.GetCache("PicCount");
        int PictCount = Data.DataStingToint(strPicCount);
        var fmt = Cache.GetCache("format");
        var extension = Cache.GetCache("Extension");
        // True only when both the cached format and the cached extension contain "xls" and the
        // cached PicCount is above Data.maxhbint.
        bool isxlsx_hb = fmt.Contains("xls") && PictCount > Data.maxhbint && extension.Contains("xls");
        try
        {
            var strIsnum = Cache.GetCache("isnum");
            var strIsdate = Cache.GetCache("isdate");
            var strTabline = Cache.GetCache("tabline");
            var strIsOutline = Cache.GetCache("isOutline");
            var strIsxlshb = Cache.GetCache("isxlshb");
            var strIsredhb = Cache.GetCache("isredhb");
            var strIstexthb = Cache.GetCache("istexthb");
            var strIscardhb = Cache.GetCache("iscardhb");
            var strIsbillhb = Cache.GetCache("isbillhb");
            if (strIsnum == "")
                isnum = false;
            else
                isnum = bool.Parse(strIsnum);
            if (strIsdate == "")
                isdate = false;
            else
                isdate = bool.Parse(strIsdate);
            if (strTabline == "")
                tabline = false;
            else
                tabline = bool.Parse(strTabline);
            if (strIsOutline == "")
                isOutline = false;
            else
                isOutline = bool.Parse(strIsOutline);
            if (strIsxlshb == "")
                isxlshb = false;
            else
                isxlshb = bool.Parse(strIsxlshb);
            if (strIsredhb == "")
                isredhb = false;
            else
                isredhb = bool.Parse(strIsredhb);
            if (strIstexthb == "")
                istexthb = false;
            else
                istexthb = bool.Parse(strIstexthb);
            if (strIscardhb == "")
                iscardhb = false;
            else
                iscardhb = bool.Parse(strIscardhb);
            if (strIsbillhb == "")
                isbillhb = false;
            else
                isbillhb = bool.Parse(strIsbillhb);
            // ishb combines four of the merge flags; isbillhb is not among them.
            bool ishb = isxlshb || isredhb || istexthb || iscardhb;
            strKeybool.Add("isnum", isnum);
            strKeybool.Add("isdate", isdate);
            strKeybool.Add("tabline", tabline);
            strKeybool.Add("isOutline", isOutline);
            strKeybool.Add("isxlshb", isxlshb);
            strKeybool.Add("isredhb", isredhb);
            strKeybool.Add("istexthb", istexthb);
            strKeybool.Add("iscardhb", iscardhb);
            strKeybool.Add("isbillhb", isbillhb);
            strKeybool.Add("is_max_xlsx_hb", isxlsx_hb);
            strKeybool.Add("ishb", ishb);
        }
        catch (Exception er) { WriteLog(GetErrLog("", er)); }
        return strKeybool;
    }
    #endregion
    /// <summary>
    /// 覆盖返回文件名
    /// </summary>
    /// <param name="picname"></param>
    /// <param name="page"></param>
    /// <returns></returns>
    public static string OcrFileName(string picname, int page = 0)
    {
        string getfilename;
        try
        {
            // Appends the page number only above 1. ("scan.jpg", 3) gives "scan3"; page 0 or 1
            // gives "scan". An exception returns the marker "err0".
            getfilename = Path.GetFileNameWithoutExtension(picname);
            if (page > 1)//图片文件#RandoArrn页码处理
            {
                getfilename = getfilename + page;
            }
        }
        catch (Exception er) { Min.WriteLog(GetErrLog("", er)); return "err0"; }
        return getfilename;
    }

    /// <summary>
    /// OcrFilename文件覆盖后生成文件名，如果为空就用未覆盖的cache文件名，合并功能启用，转换格式时只取用名称
    /// </summary>
    /// <returns></returns>
    public static string SetFileName(bool filehb = false, string webExtension = "", bool paragraphPdfhb = false)
    {
        string fileName = "";
        // The name comes from Cache "name", not from a parameter. Its page number comes from
        // Pic.FilePage on that name.
        string name = Cache.GetCache("name");//OCRview方法更新cache name可能未识别完图片名字未更新，此cache为CREATE时更新值或清除值，推出程序时更新值。防止点击窗口出现“无文件名”。
        int page; string Extension, gu_ji; //判断是否有页码字段
        page = Pic.FilePage(name);
        gu_ji = Cache.GetCache("gu_ji");
        try
        {
            // Strips two extensions, so "a.pdf.jpg" gives "a".
            string getfilename = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(name));
            // Merge mode uses Data.HbFolderName plus the cached NewHbFileName, or Data.HbName()
            // when none is cached. The page number is never appended in merge mode.
            if (filehb)
            {
                var NewHbFileName = Cache.GetCache("NewHbFileName");
                if (NewHbFileName == "")
                    NewHbFileName = Data.HbName();
                fileName = Path.Combine(Data.HbFolderName, NewHbFileName);
            }
            else
            {
                fileName = getfilename;
            }
            string lastExtension;
            // The extension is chosen in this order: the paragraph-PDF source extension when
            // paragraphPdfhb is set, then webExtension if given, then the cached "Extension".
            if (paragraphPdfhb)
                lastExtension = Cache.GetCache("ExtensionPdf2docsrc");
            else if (webExtension != "")
                lastExtension = webExtension;
            else
                lastExtension = Cache.GetCache("Extension");
            // gu_ji = "True" overrides any chosen extension with "doc".
            if (gu_ji == "True")//扫描古籍界面，格式转换功能被取消固定导出doc
                lastExtension = "doc";
            if (page > 1 && !filehb)
            {
                fileName = fileName + page;
            }
            // Example: name "report.jpg", page 2, Extension "docx", not merge mode, gives
            // OcrSavePath\report2.docx.
            fileName = Path.Combine(Data.OcrSavePath(), fileName + "." + lastExtension);
        }
        catch (Exception er)
        {
            Console.WriteLine("SetFileName_Ex:" + er);
            Min.WriteLog(GetErrLog("", er));
        }
        // On an exception the name built so far is returned. This can be "" or a name without its
        // folder.
        return fileName;
    }
    /// <summary>
    /// 日志
    /// </summary>
    /// <param name="str"></param>
    public static void WriteLog(string strLog)
    {
        // The file name depends only on the day of the month (log01.log to log31.log). It sits in
        // a yyyyMM folder, so each month gets fresh files.
        string dayText = "log" + DateTime.Now.ToString("dd") + ".log";//默认 31天dd
        string strKey = "";
        if (!string.IsNullOrEmpty(Data.Mkey()) && Data.Mkey() != null)
            strKey = Data.Mkey();
        // Texts under 3 characters are dropped. GetErrLog returns "" for a call chain it has
        // already logged, so WriteLog(GetErrLog(...)) records each chain once per cache lifetime.
        if (strLog.Length < 3)
            return;
        try
        {
            string logDir = Path.Combine(Data.JmOcrSavePath()[0] , "log", "OperationLog" , DateTime.Now.ToString("yyyyMM"));
            dayText = Path.Combine(logDir, dayText);
            Directory.CreateDirectory(logDir);
            // Only the first line is kept, which drops the stack trace from an exception's
            // ToString(). Carriage returns become spaces and "&" becomes " @ ", then a timestamp
            // is prefixed.
            var foundError = Regex.Split(strLog, "\n");
            string Err = foundError[0]; Err = Err.Replace("\n", " "); Err = Err.Replace("&", " @ "); Err = Err.Replace("\r", " "); Err = Err.Replace("\r\n", " ");
            Err = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---" + Err;
            // Every entry is posted with the Data.Mkey() value unless it contains the
            // merge-success marker. The post happens before the local write.
            if (!Err.Contains("合并成功"))
                Http2Web.ErrLogPost(strKey, Err);
            WriteText(dayText, Err);
        }
        catch (WebException er)
        {
            WriteText(dayText, er.ToString()); Http2Web.ErrLogPost(strKey, er.ToString());
            Console.WriteLine("WriteLogex:" + er.ToString());
        }
    }
    /// <summary>
    /// 写txt文原始本
    /// </summary>
    /// <param name="sFileName"></param>
    /// <param name="str"></param>
    /// <param name="ansi"></param>
    /// <param name="newstr"></param>
    /// <returns></returns>
    public static bool WriteText(string sFileName, string str, bool ansi = false, bool newstr = false)
    {
        try
        {
            // newstr selects Create, which overwrites; otherwise Append, which creates the file if
            // needed. ansi selects Encoding.Default; otherwise UTF-8 is used.
            using (var fs = new System.IO.FileStream(sFileName, newstr ? System.IO.FileMode.Create : System.IO.FileMode.Append, System.IO.FileAccess.Write))
            {
                using (System.IO.StreamWriter sw = ansi ? new System.IO.StreamWriter(fs, Encoding.Default) : new System.IO.StreamWriter(fs, Encoding.UTF8))
                {
                    sw.WriteLine(str);
                    sw.Close(); fs.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // true is returned only after the line has been written and the streams
                    // closed.
                    return true;
                }
            }
        }
        catch (Exception er)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Console.WriteLine("WriteText_ex:" + er);
            // On failure the error goes through WriteLog and false is returned.
            Min.WriteLog(GetErrLog(sFileName, er));
        }
        return false;
    }
    /// <summary>
    /// 当前目录文件写入转换永久模式 不追加模式用
    /// </summary>
    /// <param name="sFileName"></param>
    /// <param name="str"></param>
    public static void WriteTextCreate(string sFileName, string str)
    {
        try
        {
            // The file is deleted first and then created. FileShare.ReadWrite lets other handles
            // open it during the write. Errors are logged and not returned.
            Pic.DeleteFile(sFileName);
            using (var fs = new System.IO.FileStream(sFileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs, Encoding.UTF8))
                {
                    sw.WriteLine(str);
                    sw.Close(); fs.Close();
                }
            }
        }
        catch (Exception er) { WriteLog(GetErrLog(sFileName, er)); }
    }
    /// <summary>
    /// 打开充值窗体
    /// </summary>
    /// <param name="DialogResult"></param>
    public static void BuyWin(bool? DialogResult)
    {
        // Shows the purchase window modally on the UI thread.
        Application.Current.Dispatcher.Invoke(new Action(() => { new Buy().ShowDialog(); DialogResult = true; }));
    }
    /// <summary>
    /// 金币不足时提示充值
    /// </summary>
    /// <returns></returns>
    public static bool MoneyNotBuy()
    {
        string[] userIfo = GetCookie.UserIfoArray(Data.Cookie(), false);
        // The second element of the cookie user info is read as the coin balance. A value that is
        // not a number throws to the caller. A balance below 2 opens the purchase prompt and
        // returns false.
        int money = int.Parse(userIfo[1]);
        if (money < 2)
        {
            string msg = "金币不足，是否充值？";
            Application.Current.Dispatcher.Invoke(() => { new Msn("buy", msg).ShowDialog(); });
            return false;
        }
        return true;
    }
    /// <summary>
    /// 获取10位时间戳
    /// </summary>
    /// <returns></returns>
    public static string GetTimeStamp()
    {
        // Milliseconds since the Unix epoch, cut to the first 10 digits, which equals whole
        // seconds while the millisecond count has 13 digits. For example, 1234567890123 gives
        // "1234567890".
        return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds).ToString().Substring(0, 10);
    }
    /// <summary>
    /// 检测新版本并询问是否升级
    /// </summary>
    /// <returns></returns>
    public static bool UpdateSoft()
    {
        // Update data is read from the cached "HttpCoun" JSON, and the server time from its
        // "webtime=" field.
        string httpCoun = Cache.GetCache("HttpCoun");
        string updateStr = Http2Web.JsonToStr(httpCoun, "UpdateStr");
        string isup = Http2Web.JsonToStr(httpCoun, "isup");
        string msn = "检测到有新版本,是否现在升级?\r" + updateStr;
        string webtime = Http2Web.GetValue(httpCoun, "webtime=", ",");
        // A clock that is off only triggers a warning; the update check goes on.
        if (!IsLocalTimestampOk(webtime))
            InfoMsn("电脑日期与时间不正确，可能会造成程序异常。");
        if (isup != "true")
            return false;
        if (!File.Exists(Data.AutoUpdater))
        {
            InfoMsn("缺少升级程序，请重新下载安装！");
            OpenUrl(Data.dowmcounturl);
            return false;
        }
        // The message contains the reinstall marker only if the server's update text does. In that
        // case declining opens the download page and exits. A null result from closing the dialog
        // is not equal to false, so it continues like a confirm.
        var bb = ChoiceMsn(null, null, "Choice", msn);
        if (bb == false && msn.Contains("重新安装"))
        {
            OpenUrl(Data.dowmcounturl);
            Environment.Exit(0);
        }
        if (bb == false && !msn.Contains("重新安装"))
            return false;
        // The process exits once the updater has been launched. If the launch fails, true is still
        // returned.
        if (CheckUpdateAndLaunch())
            Environment.Exit(0);
        return true;
    }
    /// <summary>
    /// 启动升级程序
    /// </summary>
    /// <returns></returns>
    private static bool CheckUpdateAndLaunch()
    {
        try
        {
            string updaterPath = Data.AutoUpdater;
            if (!File.Exists(updaterPath))
                return false;
            string openFile = Path.Combine(Data.ExePath, Data.opnefileName);
            string updateUrl = Data.UpUrl + Data.Upname;
            // The update URL and the file to reopen are passed as two quoted arguments, so paths
            // with spaces stay whole.
            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = "\"" + updateUrl + "\" \"" + openFile + "\"",
                UseShellExecute = true
            };
            Process.Start(startInfo);
            return true;
        }
        catch (Exception er)
        {
            Debug.WriteLine("检查更新失败：" + er.Message);
            return false;
        }
    }
    /// <summary>
    /// 本地时间与服务器时间相差是否在10分钟内
    /// </summary>
    /// <param name="webtime"></param>
    /// <returns></returns>
    public static bool IsLocalTimestampOk(string webtime)
    {
        long serverTime;
        // webtime is Unix seconds. An unparseable value counts as OK, so no warning is shown.
        if (!long.TryParse(webtime, out serverTime))
            return true;
        DateTime now = DateTime.Now;
        DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        long localTime = (long)(now.ToUniversalTime() - epoch).TotalSeconds;
        // A difference of more than 600 seconds, in either direction, fails. For local 5000 and
        // server 5700 the difference is 700, so the result is false; exactly 600 passes.
        if (Math.Abs(localTime - serverTime) > 600)
            return false;
        return true;
    }
    /// <summary>
    /// 时间转时间戳，type=0毫秒，type=1秒
    /// </summary>
    /// <param name="time"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public static long ConvertDateTimeToInt(DateTime time, int type = 1)
    {
        double totalTime = 0;
        // The epoch is converted to local time, so a local DateTime gives a Unix-style count.
        DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
        if (type == 0)
            totalTime = (time - startTime).TotalMilliseconds;
        else if (type == 1)
            totalTime = (time - startTime).TotalSeconds;
        else
            WriteLog(GetErrLog("date转换格式出错", new Exception()));
        // The total is rounded and then reduced by one. 100.4 seconds gives 100, then 99. Any type
        // other than 0 or 1 is logged, leaves the total at 0 and returns -1.
        long timeStamp = long.Parse(Math.Round(totalTime, 0).ToString()) - 1;
        return timeStamp;
    }
    /// <summary>
    /// 提示升级并启动升级程序
    /// </summary>
    /// <param name="Updatemsg"></param>
    /// <param name="zipname"></param>
    public static void SetUpFileMsn(string Updatemsg, string zipname)
    {
        string updater = Path.Combine(Data.ExePath, Data.AutoUpdater);
        try
        {
            var bb = ChoiceMsn(null, null, "Choice", Updatemsg);
            if (bb == false && Updatemsg.Contains("重新安装"))
            {
                OpenUrl(Data.dowmcounturl);
                Environment.Exit(0);
            }
            if (bb == false && !Updatemsg.Contains("重新安装"))
                return;
            // Starts the updater with the arguments "null <UpUrl><zipname> true". Declining
            // without the reinstall marker returns before this.
            Process.Start(updater, "null " + Data.UpUrl + zipname + " true");
        }
        catch (Exception er)
        {
            if (!er.ToString().Contains("用户取消"))
                WriteLog(GetErrLog("", er));
        }
    }
    /// <summary>
    /// 缺少文件时提示重新下载安装
    /// </summary>
    /// <param name="exe"></param>
    /// <param name="NewFile"></param>
    /// <param name="Bloot"></param>
    public static void DownloadNewFile(string exe, string NewFile, string Bloot)
    {
        string cancelMsn = "您取消了操作，可能导致程序启动失败。";
        try
        {
            // If the updater itself is missing, Http2Web.UpAutoExe is called and nothing else is
            // checked. NewFile is a bare name, so it is resolved against the current working
            // directory.
            if (!File.Exists(exe))
            {
                Http2Web.UpAutoExe(exe);
                return;
            }
            if (File.Exists(NewFile))
                return;
            // Bloot is used only in the log text on failure.
            string msn = "缺少" + NewFile + "，点击确定重新下载安装";
            var bb = ChoiceMsn(null, null, "Choice", msn);
            if (bb == false)
            {
                MessageBox.Show(cancelMsn);
                return;
            }
            OpenUrl(Data.dowmcounturl);
        }
        catch (Exception er)
        {
            MessageBox.Show(cancelMsn);
            Console.WriteLine("程序发生了异常：" + er.ToString());
            WriteLog(GetErrLog(NewFile + Bloot, er));
        }
    }
    /// <summary>
    /// 获取文件信息
    /// </summary>
    /// <param name="pathString"></param>
    /// <returns></returns>
    public static Dictionary<string, string> FileIfo(string pathString)
    {
        // Returns null for a missing file. After a failure partway through, the dictionary holds
        // only the keys added so far.
        if (!File.Exists(pathString))
            return null;
        Dictionary<string, string> fileIfo = new Dictionary<string, string>();
        string name = "";
        string length = "";
        string extension = "";
        string creationtime = "";
        string fullPath = "";
        FileInfo fileInfo = null;
        try
        {
            fileInfo = new FileInfo(pathString);
            name = fileInfo.Name;
            // The size is in whole KB by integer division: 1500 bytes gives "1" and 1023 bytes
            // gives "0". TestJpg parses this value.
            length = (fileInfo.Length / 1024).ToString();
            extension = fileInfo.Extension;
            creationtime = fileInfo.CreationTime.ToString();
            fullPath = fileInfo.FullName;
            fileIfo.Add("name", name);
            fileIfo.Add("length", length);
            fileIfo.Add("extension", extension);
            fileIfo.Add("creationtime", creationtime);
            fileIfo.Add("Path", fullPath);
        }
        catch (Exception er) { WriteLog(GetErrLog("", er)); }
        return fileIfo;
    }
    /// <summary>
    /// base64解码
    /// </summary>
    /// <param name="code"></param>
    /// <returns></returns>
    public static string DecodeBase64(string code)
    {
        string encode = "utf-8";
        string decode = "";
        if (code == "")
            return "";
        // This call is outside the try, so input that is not valid Base64 throws FormatException
        // to the caller. Only the UTF-8 decoding step is caught.
        byte[] bytes = Convert.FromBase64String(code);
        try
        {
            decode = Encoding.GetEncoding(encode).GetString(bytes);
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er));
        }
        return decode;
    }
    /// <summary>
    /// 页面纸张及方向
    /// </summary>
    /// <param name="SetPage"></param>
    /// <returns></returns>
    public static string[] PageSet(string SetPage)
    {
        string[] pageSet = null;
        string pageSize = "";
        string orientation = "";
        try
        {
            // "Aauto" is treated like "A4P". Any other unlisted value gives ["", ""].
            if (SetPage == "A4P" || SetPage == "Aauto")
            {
                pageSize = "A4"; orientation = "P";
            }
            if (SetPage == "A4L")
            {
                pageSize = "A4"; orientation = "L";
            }
            if (SetPage == "A3P")
            {
                pageSize = "A3"; orientation = "P";
            }
            if (SetPage == "A3L")
            {
                pageSize = "A3"; orientation = "L";
            }
        }
        catch (Exception er) { WriteLog(GetErrLog("", er)); }
        pageSet = new string[] { pageSize, orientation };
        return pageSet;
    }
    /// <summary>
    /// 识别结果中的印章图片插入文档
    /// </summary>
    /// <param name="content"></param>
    /// <param name="filepathname"></param>
    /// <param name="picpathname"></param>
    /// <param name="NoStamp"></param>
    /// <param name="upext_doc"></param>
    public static void Json2ArrayAddimg(string content, string filepathname, string picpathname, string NoStamp, bool upext_doc = false)
    {
        // Quick exit when the OCR result has no figure data at all.
        if (!content.Contains("figure"))
            return;
        // Decoding twice handles a doubly encoded path: "%2520" becomes "%20" and then a space.
        picpathname = HttpUtility.UrlDecode(picpathname, Encoding.UTF8);
        picpathname = HttpUtility.UrlDecode(picpathname, Encoding.UTF8);
        if (upext_doc)
            filepathname = UpExtension(filepathname, "pdf", "doc");
        // The source image is copied under a timestamp name. The rotated copy gets a random name,
        // so it does not exist yet when the first figure is processed.
        string picStamp = Path.Combine(Data.JmOcrFileLs(), GetTimeStamp() + "_picstamp.jpg");
        Pic.CopyFile(picpathname, picStamp, true);
        string rotatedStamp = Path.Combine(Data.JmOcrFileLs(), RandStr() + "_Stamp.jpg");
        string figureJson = Http2Web.JsonToStr(content, "figure");
        // Stamps are inserted only when NoStamp is exactly "True" and the figure JSON is neither
        // empty nor null. This return comes after the copy above.
        if (NoStamp != "True" || figureJson == "null]" || figureJson == "null" || figureJson == "")
            return;
        List<Figure> figures = JsonConvert.DeserializeObject<List<Figure>>(figureJson);
        string fileExt = Path.GetExtension(filepathname);
        try
        {
            // Opening and disposing the image confirms that the copy can be read. A failure goes
            // to the catch before any insertion.
            var stampImage = new MagickImage(picStamp);
            stampImage.Dispose();
            foreach (Figure figure in figures)
            {
                float left = figure.X;
                float top = figure.Y;
                int width = figure.W;
                int height = figure.H;
                int deg = figure.Deg.GetValueOrDefault();
                float scaleW = figure.TimesW;
                float scaleH = figure.TimesH;
                // At 90 or 270 degrees the image axes swap, so the width and height scale factors
                // swap too.
                if (deg == 90 || deg == 270)
                {
                    scaleW = figure.TimesH;
                    scaleH = figure.TimesW;
                }
                // The rotation happens once per call, using the first figure's angle. Later
                // figures are cut from that same rotated image.
                if (!File.Exists(rotatedStamp))
                    Pic.RotateImg(picStamp, -deg, rotatedStamp);
                string cutPic = Pic.CutImage(rotatedStamp, left, top, width, height);
                // Coordinates are divided by the scale factors to map image pixels onto the
                // document; X 300 with TimesW 1.5 gives 200. "doc" matches both .doc and .docx.
                // Other extensions get nothing inserted.
                if (fileExt.Contains("pdf"))
                    AsposeWord.PdfAddImage(filepathname, cutPic, left / scaleW, top / scaleH, width / scaleW, height / scaleH);
                else if (fileExt.Contains("doc"))
                    AsposeWord.DocxInsertImage(filepathname, cutPic, left / scaleW, top / scaleH, width / scaleW, height / scaleH);
                // The stamp copy is deleted after the first figure. Later figures depend only on
                // the rotated file.
                Pic.DeleteFile(picStamp);
            }
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er));
        }
    }
    /// <summary>
    /// 合并识别扣费提示
    /// </summary>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    /// <param name="format"></param>
    /// <param name="ocrdj"></param>
    /// <returns></returns>
    public static bool OcrRedMsn(ProgressBar pb, TextBlock tb, string format, Button ocrdj)
    {
        string msn = "";
        string buttonText = ocrdj.Content.ToString();
        int rank = Data.Rank();
        try
        {
            bool isAllOcr = buttonText == "识别全部";
            // For a user above rank 18, a format containing "eduction" but not "bdReduc"
            // increments alieduction_count. Nothing in this method reads the counter.
            if (rank > 18 && format.Contains("eduction") && !format.Contains("bdReduc"))
            {
                alieduction_count++;
            }
            if (rank > 18 && format == "xlsx_hb" && isAllOcr)
            {
                xlsx_hb_count++;
                List<string> ocrfilenameList = Cache.GetCacheList("ocrfilenameList");
                int fileCount = ocrfilenameList.Count;
                // The cost prompt appears only on the first two full xlsx_hb runs, and only when
                // more than two result names are cached. Declining returns false; every other
                // path, including an exception, returns true.
                if (xlsx_hb_count < 3 && fileCount > 2)
                {
                    msn = "提交后无论转换效果如何，都将扣除对应的金币，建议您多进行单张转换后再批量合并，以免浪费金币。是否提交？";
                    var bb = ChoiceMsn(pb, tb, "Choice", msn);
                    if (bb == false)
                        return false;
                }
            }
        }
        catch (Exception er) { WriteLog(GetErrLog("", er)); }
        return true;
    }
    /// <summary>
    /// 非tif文件转jpg，返回生成的jpg，失败返回空
    /// </summary>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    /// <param name="pathString"></param>
    /// <param name="fileType"></param>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static string NotTif(ProgressBar pb, TextBlock tb, string pathString, string fileType, string fileName)
    {
        MagickImage img = null;
        string outjpg = "";
        try
        {
            // The default output is fileName + "0.jpg" in the working folder.
            outjpg = Path.Combine(Data.JmOcrFile(), fileName + "0.jpg");
            img = new MagickImage(pathString);
            var imagewidth = img.Width; var imageheight = img.Height;
            if (fileType != ".tif")
            {
                // If both sides are under Data.maxJpgZip, the image is written straight to JPEG
                // and compressed at quality 80. Its OCR status is then set to false, false under
                // the name without extension.
                if (imagewidth < Data.maxJpgZip && imageheight < Data.maxJpgZip)
                {
                    img.Write(outjpg); img.Dispose(); GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Pic.CompressionImage(outjpg, 80);
                    string Cacheget = Path.GetFileNameWithoutExtension(outjpg);
                    OcrStatusManager.UpdateOcrStatus(Cacheget, false, false);
                    return outjpg;
                }
                img.Dispose(); GC.Collect();
                GC.WaitForPendingFinalizers();
                // Larger images are first converted if their format is unusual. Pic.CutImageAuto
                // then splits them, and a null result means a damaged or blank image, so nothing
                // is added.
                pathString = ConvertImageToJpg(pathString);
                var cutfile = Pic.CutImageAuto(pathString);
                if (cutfile == null)
                {
                    Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden; });
                    return "";//图片损坏空白图片停止生成图片，主界面无图。
                }
                for (int i = 0; i < cutfile.Count; i++)
                {
                    pathString = cutfile[i];
                    var deg = Pic.Times(pathString, Data.picMax, true);
                    // With several pieces each gets its own name, e.g. "a.tif1.jpg" and
                    // "a.tif2.jpg". A single piece keeps the "0.jpg" name.
                    if (cutfile.Count > 1)
                        outjpg = Path.Combine(Data.JmOcrFile(), fileName + ".tif" + (i + 1) + ".jpg");
                    Pic.GetSmallsx(pathString, deg, outjpg, true);
                    var sxThumPic = Cache.GetCache("sxThumPic");
                    // A cached "sxThumPic" shorter than 5 characters means Pic.GetSmallsx produced
                    // nothing. The method stops with "" so the caller adds nothing more.
                    if (sxThumPic.Length < 5)//原图存储空间不足
                    {
                        Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden; });
                        return "";
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // A piece that fails TestJpg is deleted and the loop moves on. The returned
                    // path is the last one written.
                    if (!TestJpg(outjpg, pb, tb))
                        Pic.DeleteFile(outjpg);
                }
            }
        }
        catch (Exception er)
        {
            img?.Dispose();
            InfoMsn("添加文件或图片失败，可能格式不支持");
            Application.Current.Dispatcher.Invoke(() => { pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden; });
            ExMsnStr(er.ToString());
            return "";
        }
        return outjpg;
    }
    /// <summary>
    /// 非常见图片格式转jpg
    /// </summary>
    /// <param name="inputFilePath"></param>
    /// <returns></returns>
    public static string ConvertImageToJpg(string inputFilePath)
    {
        // A missing input is returned unchanged, without conversion.
        if (!File.Exists(inputFilePath))
            return inputFilePath;
        string[] imageFormats = new string[] { "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "Heic" };
        string guid = Guid.NewGuid().ToString("N");
        string outputFilePath = Path.Combine(Data.JmOcrFileLs(), guid + "_ToJpg.jpg");
        try
        {
            using (var image = new MagickImage(inputFilePath))
            {
                string format = image.Format.ToString();
                // The Magick format name is lowercased and compared with the list. Listed formats
                // are kept as they are; anything else is written as JPEG under a GUID name in the
                // temp folder.
                if (imageFormats.Contains(format.ToLower()))
                    return inputFilePath;
                image.Write(outputFilePath);
            }
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog(inputFilePath, er));
        }
        return outputFilePath;
    }
    /// <summary>
    /// 显示窗体消息
    /// </summary>
    /// <param name="msnstr"></param>
    /// <param name="strw">窗体提示信息</param>
    public static void ErrMsn(ProgressBar pb, TextBlock tb, string msnstr, bool sqlempty)
    {
        // Hides the bars and shows the message, both on the UI thread.
        Application.Current.Dispatcher.Invoke(new Action(() =>
        {
            if (pb != null || tb != null)
            {
                pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden;
            }
            Min.InfoMsn(msnstr);
        }));
    }
    /// <summary>
    /// VIP功能未开通提示
    /// </summary>
    /// <param name="msnstr"></param>
    public static void NotVipMsn(ProgressBar pb, TextBlock tb, string msnstr)
    {
        Application.Current.Dispatcher.Invoke(new Action(() =>
        {
            // Messages that mention coins, free users or top-up open the purchase dialog. All
            // other messages go to an info dialog through ChoiceMsn.
            if (msnstr.Contains("金币") || msnstr.Contains("免费用户") || msnstr.Contains("免费") || msnstr.Contains("充值"))
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    new Msn("buy", msnstr).ShowDialog();
                }));
                if (pb != null || tb != null)
                {
                    pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                ChoiceMsn(pb, tb, "info", msnstr);
            }
        }));
    }

    /// <summary>
    /// 是否继续提示,选择。
    ///取消弹窗 messageBoxResult.Cancel
    ///确定: MessageBoxResult.OK
    ///否: MessageBoxResult.No
    ///是: MessageBoxResult.Yes
    ///重试: MessageBoxResult.Retry
    ///关闭: MessageBoxResult.Close
    /// </summary>
    /// <param name="msnstr"></param>
    public static bool? ChoiceMsn(ProgressBar pb, TextBlock tb, string tply, string msnstr)
    {
        bool? DialogResult = null;
        // The window is created and shown on the calling thread, so WPF requires an STA thread,
        // normally the UI thread. The result is null when the dialog closes without a choice,
        // false on decline (which also hides the bars) and true on confirm.
        var msnWindow = new Msn(tply, msnstr);
        DialogResult = msnWindow.ShowDialog();
        if (DialogResult == null)
        {
            return DialogResult;
        }
        else if (DialogResult == false)
        {
            if (pb != null || tb != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden;
                }));
            }
            return false;
        }
        else
            return DialogResult;
    }
    /// <summary>
    /// 直接弹出提示用
    /// </summary>
    /// <param name="msnstr"></param>
    public static void InfoMsn(string msnstr)
    {
        // When Cache "notmsn" is "true", every info popup is suppressed. If the custom window
        // fails, a plain MessageBox shows the text.
        var notmsn = Cache.GetCache("notmsn");
        try
        {
            if (notmsn == "true")
                return;
            try
            {
                Application.Current.Dispatcher.Invoke(() => { new Msn("info", msnstr).ShowDialog(); });
            }
            catch (Exception ex)
            {
                Console.WriteLine("弹窗异常:" + ex);
                MessageBox.Show(msnstr);
            }
        }
        catch (WebException)
        {
            MessageBox.Show("弹窗异常，请联系helpdesk.example解决，谢谢！");
        }
    }
    /// <summary>
    /// 如果其它功能正在处理
    /// </summary>
    /// <returns></returns>
    public static bool IsStopOcr()
    {
        // With no main thread ever started, nothing counts as busy. A live thread blocks the
        // caller and shows a message.
        if (MainWindow.mainThread == null)
        {
            return false;
        }
        else if (MainWindow.mainThread.IsAlive)
        {
            InfoMsn("识别中，禁止此操作！");
            return true;
        }
        return false;
    }
    /// <summary>
    /// 图片窄了
    /// </summary>
    /// <param name="picpathname"></param>
    /// <param name="ret"></param>
    public static double PicTooNarrow(string picpathname, bool ret = false)
    {
        MagickImage pic = null; int picwidth = 0, picheight = 0; double ratio_wh = 0;
        try
        {
            pic = new MagickImage(picpathname);
            picwidth = (int)pic.Width;
            picheight = (int)pic.Height;
            // An image under Data.maxJpgZip on both sides returns 0, with no ratio and no warning.
            if (picwidth < Data.maxJpgZip && picheight < Data.maxJpgZip)
            {
                pic.Dispose();
                return ratio_wh;
            }
            //图片窄了或全评效果识别文字区域小
            if (picwidth > picheight)
            {
                ratio_wh = Math.Round((double)picwidth / (double)picheight, 2);
            }
            else
            {
                ratio_wh = Math.Round((double)picheight / (double)picwidth, 2);
            }
            // The ratio is long side over short side, rounded to 2 places. 3000x1000 gives 3.0,
            // which is over 2.8 and warns unless ret is true; 3000x1200 gives 2.5 and passes.
            if (ratio_wh > 2.8 && !ret)
            {
                Min.InfoMsn("图片过窄,请点击“图片编辑”确保能看清楚字,否则请先分割成二张以上再添加进列表。");
            }
        }
        catch (Exception er) { ExMsnStr(er.ToString()); }
        if (pic != null)
            pic.Dispose();
        return ratio_wh;
    }
    #region 打开webwrowser
    public static void OpnWebBrowser(string url, string title, int Width, int Height)
    {
        Bindingreg isw = null;
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                // Tries to open the URL through the shell. If that fails, an in-app Bindingreg
                // window opens with the given size and a title built from Data.jianch.
                Process.Start(url);
            }
            catch (Exception er)
            {
                isw = new Bindingreg(url) { Title = Data.jianch + "识别_" + title, Width = Width, Height = Height };
                isw.ShowDialog();
                WriteLog(GetErrLog("", er));
            }
        });
    }
    #endregion

    /// <summary>
    /// 检查图片是否合规（大小、尺寸）
    /// </summary>
    /// <param name="jpgname"></param>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    /// <returns></returns>
    public static bool TestJpg(string jpgname, ProgressBar pb, TextBlock tb)
    {
        // The local maxJpgZip is a size limit of 2000 KB and has nothing to do with
        // Data.maxJpgZip, which is a pixel limit.
        int width = 0; int height = 0; int maxJpgLength = 0; int maxJpgZip = 2000; int limitWH = 0;
        var Rank = Data.Rank();
        MagickImage pic = null;
        string strError = "";
        // A null, short or missing path returns false with no message.
        if (jpgname == null || jpgname.Length < 3 || !File.Exists(jpgname))
            return false;
        try
        {//判断图片质量
            string fullname = Path.GetFileNameWithoutExtension(Min.FileIfo(jpgname)["name"]);
            string filename = Path.GetFileNameWithoutExtension(fullname);
            // Below rank 13, and for names that do not contain ".pdf", the side limit is
            // Data.Mfpicwh. Otherwise it is 200 pixels more; if Mfpicwh were 3000, the limits
            // would be 3000 and 3200.
            if (Rank < 13 && !fullname.Contains(".pdf"))
            {
                limitWH = Data.Mfpicwh;
                strError = "免费会员，图片长或宽不能大于" + limitWH + "像素！";
            }
            else
            {
                limitWH = Data.Mfpicwh + 200;
                strError = filename + ":图片过大，请勿非法添加";
            }
            pic = new MagickImage(jpgname);
            width = (int)pic.Width;
            height = (int)pic.Height;
            pic.Dispose();
            maxJpgLength = int.Parse(Min.FileIfo(jpgname)["length"]);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (width > limitWH || height > limitWH)
            {
                ErrMsn(pb, tb, strError, true); return false;
            }
            // Over 2000 KB the image is compressed once at quality 80 and measured again. 2500 KB
            // that shrinks to 1800 passes; if it is still above 2000 it is rejected with its size
            // in the message.
            if (maxJpgLength > maxJpgZip)
            {
                Pic.CompressionImage(jpgname, 80);
                maxJpgLength = int.Parse(Min.FileIfo(jpgname)["length"]);
                if (maxJpgLength > maxJpgZip)
                {
                    var Msn_4mb = "经程序压缩后，" + filename + "图片仍有:" + maxJpgLength + "K，大于限定值" + maxJpgZip + "k！";
                    ErrMsn(pb, tb, Msn_4mb, true);
                    return false;
                }
            }
            return true;
        }
        catch (Exception er)
        {
            ErrMsn(pb, tb, "图片异常，建议先用第三方软件缩小后再添加！", true);
            WriteLog(GetErrLog(jpgname, er));
            return false;
        }
    }
    #region 打开文件或文件夹
    /// <summary>
    /// 打开文件或文件夹
    /// </summary>
    /// <param name="file"></param>
    public static void ProcessStart(string file)
    {
        string SubFileStr = ""; string filename = ""; string extName = ""; string msnStr = "";
        try
        {
            if (file.Length < 3)
                return;
            if (!Directory.Exists(file) && !System.IO.File.Exists(file))
            {
                InfoMsn("文件或文件夹不存在！");
                return;
            }
            extName = Path.GetExtension(file).ToLower();
            filename = Path.GetFileName(file);
            // The last 6 characters decide: no dot there means a folder, which is created if
            // needed and then opened. "C:\data\out" ends in "ta\out", so it is a folder; "a.xlsx"
            // has a dot, so it is a file.
            SubFileStr = file.Substring(Math.Max(0, file.Length - 6));
            if (!SubFileStr.Contains("."))//检查后6位为.次级文件均为文件夹添加等号
            {
                Pic.CreateFolder(file);
                Process.Start(file);//没有扩展名为文件夹
            }
            else//有后缀名为文件
            {
                if (System.IO.File.Exists(file) || Directory.Exists(file))//检测文件是否存在
                    Process.Start(file);
                else
                {
                    InfoMsn("文件或文件夹不存在！"); return;
                }
            }
        }
        catch (Exception er)
        {
            msnStr = "缺少能打开 " + extName + " 文件的应用程序！";
            ExMsnStr(msnStr);
            // An error about a missing application is shown but not logged. Other failures are
            // logged.
            if (!er.ToString().Contains("找不到应用程序"))
                WriteLog(GetErrLog(file, er));
        }
    }
    /// <summary>
    /// 识别结果打开识别结果文件，可选择是否启动程序
    /// </summary>
    /// <param name="file"></param>
    public static void OcrProcessStart(string file)
    {
        string SubFileStr = ""; string filename = ""; string extName = ""; string msnStr = "";
        if (file.Length < 3)
            return;
        // All checks and the confirmation dialog run on the UI thread. Folders open without a
        // prompt; files need confirmation, and declining returns without opening.
        Application.Current.Dispatcher.Invoke(() =>
       {
           if (!Directory.Exists(file) && !System.IO.File.Exists(file))
           {
               InfoMsn("文件或文件夹不存在！");
           }
           else
           {
               try
               {
                   extName = Path.GetExtension(file).ToLower();
                   filename = Path.GetFileName(file);
                   SubFileStr = file.Substring(Math.Max(0, file.Length - 6));
                   if (!SubFileStr.Contains("."))//检查后6位为.次级文件均为文件夹添加等号
                   {
                       Pic.CreateFolder(file);
                       Process.Start(file);//没有扩展名为文件夹
                   }
                   else//有后缀名为文件
                   {
                       if (System.IO.File.Exists(file) || Directory.Exists(file))//检测文件是否存在
                       {
                           var msn = "是否打开： " + filename + "？\n\u0008" + "点击“确定执行”将打开，点击“取消”将不打开。"; var bb = Min.ChoiceMsn(null, null, "Choice", msn); if (bb == false) return;
                           Process.Start(file);
                       }
                       else
                       {
                           InfoMsn("文件或文件夹不存在！"); return;
                       }
                   }
               }
               catch (Exception er)
               {
                   msnStr = "缺少能打开 " + extName + " 文件的应用程序！";
                   ExMsnStr(msnStr);
                   WriteLog(GetErrLog(file, er));
               }
           }
       });
    }

    #endregion
    #region 打开网页
    /// <summary>
    /// 使用默认浏览器打开指定的URL，打开失败时使用内置窗口打开
    /// </summary>
    /// <param name="url"></param>
    public static void OpenUrl(string url)
    {
        try
        {
            // URLs under 3 characters are ignored. Otherwise the system default browser is tried
            // first.
            if (url.Length < 3)
            {
                return;
            }
            Process.Start(url);//系统默认浏览器打开
        }
        catch (Exception er)
        {
            // On failure the default browser's executable name is looked up and passed to
            // SetCloseExe. The page then opens in the in-app window, queued with BeginInvoke.
            string defbrowser = GetDefaultWebBrowserFilePath();
            SetCloseExe(defbrowser, true);
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { OpnWebBrowser(url, "网页系统", 800, 600); }));
            WriteLog(GetErrLog(url, er));

        }
    }
    #endregion

    /// <summary>
    /// 随机生成字符串
    /// </summary>
    /// <returns></returns>
    public static string RandStr()
    {
        // Gives 32 hexadecimal characters with no hyphens.
        return Guid.NewGuid().ToString("N");
    }
    #region 记录日志错误日志输出方法
    /// <summary>
    /// 2类调式输出定位函数及弹出警示信息
    /// </summary>
    /// <param name="msnstr"></param>
    /// <param name="classname">this.GetType().FullName</param>
    /// <param name="methodname">此句放catch下一行System.Reflection.MethodBase.GetCurrentMethod().Name</param>
    /// <param name="ex">catch(Exception ex)</param>
    public static string ClassMethodName(string classname, string methodname, Exception ex)
    {
        string calssexname = "";
        try
        {
            // Format: class|method|exception label|exception text|.
            calssexname = classname + "|" + methodname + "|发生异常：|" + ex.ToString() + "|";
        }
        catch (Exception er)
        {
            Min.WriteLog(ClassMethodName(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName, System.Reflection.MethodBase.GetCurrentMethod().Name, er));
        }
        return calssexname;
    }
    public static void ExMsnStr(string exstr)
    {
        // Goes to the console only, prefixed with the caller chain from GetAllClassName.
        Console.WriteLine(GetAllClassName() + "_ex：" + exstr);
    }


    /// <summary>
    /// 获取系统默认浏览器执行文件
    /// </summary>
    /// <returns>浏览器执行文件</returns>
    public static string GetDefaultWebBrowserFilePath()
    {
        string filepath = "";
        try
        {
            // Reads the default command for http links. For a quoted value such as
            // "\"C:\\x\\browser.exe\" --url \"%1\"", the leading quote is trimmed and the path cut
            // at the next quote. The method returns "browser", the file name without extension.
            RegistryKey key = Registry.ClassesRoot.OpenSubKey("http\\shell\\open\\command", false);
            String defaultBrowser = key.GetValue("").ToString();
            if (defaultBrowser.Contains("\""))
            {
                defaultBrowser = defaultBrowser.TrimStart('"');
                defaultBrowser = defaultBrowser.Substring(0, defaultBrowser.IndexOf('"'));
            }
            key.Close();
            filepath = Path.GetFileNameWithoutExtension(defaultBrowser);
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er));
        }
        return filepath;
    }
    /// <summary>
    /// 关闭exe
    /// </summary>
    /// <param name="exe"></param>
    /// <param name="isclose"></param>
    /// <returns></returns>
    public static int SetCloseExe(string exe, bool isclose)
    {
        return 0;
    }

    /// <summary>
    /// 字符串是否为数字
    /// </summary>
    /// <param name="value"></param>
    public static bool IsNumeric(string value)
    {
        bool isnum = false;
        try
        {
            if (value != "")
                isnum = System.Text.RegularExpressions.Regex.IsMatch(value, @"^[+-]?\d*[.]?\d*$");
        }
        catch (Exception er) { WriteLog(GetErrLog(value, er)); }
        return isnum;
    }

    /// <summary>
    /// 检查程序所需组件
    /// </summary>
    public static void UpdateDll()
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Everything runs on the UI thread. The updater is checked first, then each listed
                // file through DownloadNewFile, which prompts only for missing files. Magick.NET
                // must be at least the given version.
                Http2Web.UpAutoExe(Data.AutoUpdater);
                DownloadNewFile(Data.AutoUpdater, "evridor.exe.config", "true");
                DownloadNewFile(Data.AutoUpdater, "evridor_x64.exe.config", "true");
                DownloadNewFile(Data.AutoUpdater, "Newtonsoft.Json.dll", "true");
                DownloadNewFile(Data.AutoUpdater, "QRCoder.dll", "true");
                DownloadNewFile(Data.AutoUpdater, "face.png", "true");
                DownloadNewFile(Data.AutoUpdater, "Microsoft.CSharp.dll", "true");
                DownloadNewFile(Data.AutoUpdater, "Microsoft.WindowsAPICodePack.dll", "true");
                DownloadNewFile(Data.AutoUpdater, "Microsoft.WindowsAPICodePack.Shell.dll", "true");
                DownloadNewFile(Data.AutoUpdater, "Magick.NET.Core.dll", "true");//降级解决win7生成pdf失败问题          
                CheckAndDownloadDll("Magick.NET-Q8-AnyCPU.dll", "7.24.1.0");

                Http2Web.UpDirZip("QRCoder.dll");
                // Leftover installer files in the program folder are removed.
                Pic.DeleteFile(Path.Combine(Data.ExePath, "JmSetup.msi"));
                Pic.DeleteFile(Path.Combine(Data.ExePath, Data.AutoUpdater + "_setup.exe"));
            });
        }
        catch (Exception er)
        {
            WriteLog(GetErrLog("", er));
        }
    }
    /// <summary>
    /// 检查dll版本，过低时提示下载
    /// </summary>
    /// <param name="dllFileName"></param>
    /// <param name="targetVersion"></param>
    public static void CheckAndDownloadDll(string dllFileName, string targetVersion)
    {
        // A missing DLL, or one below targetVersion, first goes through DownloadNewFile and is
        // then offered for download. Confirming starts the updater with "null <UpUrl><dll> true".
        if (!Min.IsVersionValid(dllFileName, targetVersion))
        {
            DownloadNewFile(Data.AutoUpdater, dllFileName, "true");
            var msn = dllFileName + "版本过低，点击确定下载";
            var bb = Min.ChoiceMsn(null, null, "Choice", msn); if (bb == false)
            {
                MessageBox.Show("您取消了操作，可能导致程序启动失败。");
            }
            else
            {
                Process.Start(Data.ExePath + "\\" + Data.AutoUpdater, "null " + Data.UpUrl + dllFileName + " true");
            }
        }
    }
    /// <summary>
    /// 程序启动时判断是否多开
    /// </summary>
    public static void OnStartup()
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A process name that differs from Data.PName, for example a renamed executable,
                // shuts the app down.
                string currentProcessName = Process.GetCurrentProcess().ProcessName;// 获取当前应用程序的名称
                if (currentProcessName != Data.PName)
                {
                    InfoMsn("禁止非法多开！");
                    Application.Current.Shutdown();
                    return;
                }
                Process[] processes = Process.GetProcesses();
                List<string> processNames = new List<string>();
                foreach (Process process in processes)
                {
                    // Process.ToString() gives "System.Diagnostics.Process (name)". Removing the
                    // prefix leaves "(name)" for the checks below.
                    string strip = System.Text.RegularExpressions.Regex.Replace(process.ToString(), "System.Diagnostics.Process ", "");
                    if (strip.Contains("evridor") || strip.Contains("OcrCardAll"))
                    {
                        if (strip.Contains("OcrCardAll"))
                        {
                            InfoMsn("请先关闭“眼精星票证识别”再打开本程序！");
                            Application.Current.Shutdown();
                        }
                        processNames.Add(strip);
                    }
                }
                // The list includes this process, so a second running instance makes the new one
                // shut down. A match on the other listed process also shuts down.
                if (processNames.Count > 1)
                {
                    InfoMsn("请勿同时打开多个示例软件！");
                    Application.Current.Shutdown();
                }
            });
        }
        catch (Exception er) { ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er)); }
    }
    /// <summary> 
    /// 判断字符串是否是BASE64格式 
    /// </summary> 
    /// <param name="s">字符串</param> 
    /// <returns> 返回bool</returns> 
    public static bool IsBase64Formatted(string s)
    {
        bool haveszm = false;
        bool havenum = false;
        // To count as Base64 the text must be longer than 500 characters, contain at least one
        // letter and one digit, and decode without error. Anything shorter returns false.
        haveszm = Regex.IsMatch(s, @"[a-zA-Z]"); havenum = Regex.IsMatch(s, @"\d");
        try
        {
            if (s.Length > 500 & haveszm & havenum)
            {
                Convert.FromBase64String(s);
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// 获取文件名
    /// </summary>
    /// <param name="lvMain"></param>
    /// <returns></returns>
    public static bool GetPicpathname(ListView lvMain, ProgressBar web, TextBlock tb)
    {
        bool boolbutton = true;
        var picpathname = "";
        var jpgfilelist_count = 0;
        var arr = new List<string>();
        try
        {
            // Every row's "Name = " value is collected into Cache "jpglist".
            foreach (var i in lvMain.Items)
            {
                var getpicitem = i.ToString();
                string GetPicName = Http2Web.GetValue(getpicitem, "Name = ", ",");
                arr.Add(GetPicName);
            }
            Cache.UpdateList("jpglist", arr);
            foreach (var i in lvMain.Items)
            {
                var getpicitem = i.ToString(); jpgfilelist_count = lvMain.Items.Count;
                // "picpathname" is set in Cache only when the list has exactly one row. The method
                // always returns true.
                if (jpgfilelist_count == 1)
                {
                    picpathname = Http2Web.GetValue(getpicitem, "Name = ", ",");
                    Cache.UpdateContent("picpathname", Path.Combine(Data.JmOcrFile(), picpathname));
                }
            }
        }
        catch (Exception er) { WriteLog(GetErrLog("", er)); }
        return boolbutton;
    }

    /// <summary>
    /// 获取操作系统版本
    /// </summary>
    /// <returns>操作系统版本</returns>
    public static void GetOSVersion()
    {
        string osName = "";
        try
        {
            bool is64sys = Environment.Is64BitOperatingSystem;
            WindowsPrincipal user = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            bool isAdmin = user.IsInRole(WindowsBuiltInRole.Administrator);
            // The OS product name is stored under the Cache key "browser", together with the
            // 64-bit and administrator flags. ExitExe reads these back.
            RegistryKey soft = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion");
            osName = soft.GetValue("ProductName").ToString();
            Cache.AddCache("browser", osName);
            Cache.AddCache("is64sys", is64sys.ToString());
            Cache.AddCache("isAdmin", isAdmin.ToString());
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString());
            WriteLog(GetErrLog("", er));
        }
    }
    /// <summary>
    /// 退出程序
    /// </summary>
    /// <param name="newserr"></param>
    public static void ExitExe()
    {
        try
        {
            // Collects the OS details, tells the user that components could not be created, logs
            // those details as an exception text and ends the process.
            Min.GetOSVersion();
            var strw = "创建程序必需的组件失败，请检查权限或退出杀软和防火墙试试！";
            InfoMsn(strw);
            var browser = Cache.GetCache("browser");
            var is64sys = Cache.GetCache("is64sys");
            var isAdmin = Cache.GetCache("isAdmin");
            var er = new Exception("|browser: " + browser + "|is64sys: " + is64sys + "|isAdmin: " + isAdmin);
            WriteLog(GetErrLog("创建程序必需的组件失败", er));
            Min.SetCloseExe("QQPCTray", false);
            Min.SetCloseExe("kxetray", false);
            Environment.Exit(0);
        }
        catch (Exception er)
        {
            ExMsnStr(er.ToString());
            WriteLog(GetErrLog("创建程序必需的组件失败EX", er));
        }
    }

    /// <summary>
    /// 把arraylist转换为逗号分割的字符串
    /// </summary>
    /// <param name="arr"></param>
    /// <returns></returns>
    public static string Arr2str(ArrayList arr)
    {
        String strs = "";
        if (arr == null)
            return "";
        try
        {
            // Every element must be a string. A cast failure is caught and logs, and "" is
            // returned.
            strs = string.Join(",", (string[])arr.ToArray(typeof(string)));
        }
        catch (Exception er) { ExMsnStr(er.ToString()); WriteLog(GetErrLog("", er)); }
        return strs;
    }

    /// <summary>
    /// 获取调用GetAllClassName函数的类名
    /// </summary>
    /// <returns></returns>
    public static string GetAllClassName()
    {
        StackTrace st = null;
        StackFrame sf = null;
        System.Reflection.MethodBase mbase = null;
        string thiscalssName = "";
        string lastClassName = "";
        string lastMethodName = "";
        string upMethodName = "";
        string nametext = "";
        int iiCount = 0;
        ArrayList arr = new ArrayList();
        try
        {
            // Frame 0 is this method and frame 1 is its caller. The record starts at frame 2, the
            // code that called the logging helper.
            st = new StackTrace();
            for (int i = 0; i < 6; i++)
            {
                sf = st.GetFrame(i);//堆栈跟踪的第N帧
                mbase = sf.GetMethod();
                var name = mbase.ReflectedType.Name;
                // If one of the listed window classes appears in the first six frames, the chain
                // ends at that frame. The last match wins, so a match at frame 4 gives iiCount 5
                // and records frames 2 to 4.
                if (name == "MainWindow" || name == "Msn" || name == "buy" || name == "QQIdea" || name == "loginweb" || name == "PicEdit" || name == "bindingreg")
                {
                    iiCount = i + 1;
                }
                // With no match, iiCount becomes 7 and frames 2 to 6 are recorded.
                if (iiCount < 1)
                    iiCount = 7;
            }
            for (int i = 0; i < iiCount; i++)
            {
                sf = st.GetFrame(i);
                mbase = sf.GetMethod();
                // Frame 2 is written as Class_Method and later frames get an arrow prefix. The
                // commas from Arr2str are removed afterwards, so the parts run together.
                if (i == 2)
                {
                    lastClassName = mbase.ReflectedType.Name;//获取调用自身方法的窗体代码所在类名
                    lastMethodName = mbase.Name;
                    arr.Add(lastClassName + "_" + lastMethodName);
                }
                else if (i > 2)
                {
                    thiscalssName = mbase.ReflectedType.Name;
                    upMethodName = mbase.Name;
                    arr.Add("→" + thiscalssName + "_" + upMethodName);
                }
            }
            nametext = Arr2str(arr);
            nametext = Regex.Replace(nametext, @",", "");
        }
        catch (Exception er)
        {
            WriteLog("this_calssname:GetAllClassName |errlog:" + er.ToString());
        }
        return nametext;
    }

    public static string GetErrLog(string str, Exception ex)
    {
        string classrecord = ""; string calssnc = "";
        try
        {
            classrecord = GetAllClassName();
            // An empty chain is recorded as "未知".
            if (classrecord == "")
                classrecord = "未知";
            calssnc = "str:" + str + " |calssname:" + classrecord + "|errlog:" + ex.ToString();
            // The call chain is the dedupe key. The first error from a chain is marked "ok" in
            // Cache and returned. Later ones return "", which WriteLog drops because it is under 3
            // characters.
            var logged = Cache.GetCache(classrecord);
            if (logged != "ok")
                Cache.AddCache(classrecord, "ok");
            else
                calssnc = "";
        }
        catch (Exception er)
        {
            WriteLog("this_calssname:GetErrLog |errlog:" + er.ToString());
        }
        return calssnc;
    }
    /// <summary>
    /// PDF,Word操作时判断图片是否覆盖
    /// </summary>
    /// <param name="picpathname"></param>
    /// <returns></returns>
    public static Boolean IsAddJpg(string PicName)
    {
        if (PicName == "")
            return false;
        // Strips up to three extensions; "4731008_0123.jpg.jpg" gives "4731008_0123". Any
        // non-empty Cache value under that name returns true.
        string getfilename = Path.GetFileNameWithoutExtension(PicName);//带图片后缀名的文件名2_4.jpg  4731008_0123.jpg.jpg
        string getPicIdfilename = Path.GetFileNameWithoutExtension(getfilename);
        getPicIdfilename = Path.GetFileNameWithoutExtension(getPicIdfilename);
        var CacheOk = Cache.GetCache(getPicIdfilename);
        if (CacheOk == "")
            return false;
        else
            return true;
    }
    /// <summary>
    /// 判断是否为数字
    /// </summary>
    /// <param name="strNumber"></param>
    /// <returns></returns>
    public static Boolean IsNumber(string strNumber)
    {
        // Any leading "0" returns false, so "0.5", "007" and "0" all fail.
        bool startsWithZero = strNumber.StartsWith("0");
        if (strNumber == "" || startsWithZero)
        {
            return false;
        }
        else
        {
            Regex notNumberReg = new Regex(@"[^0-9.-]");
            // Two dots or two dashes anywhere, as in "1.2.3" or "1-2-3", rule the text out before
            // the number patterns are tried.
            Regex winDatetimeReg = new Regex(@"[0-9]*[.][0-9]*[.][0-9]*");
            Regex linuDatetimeReg = new Regex(@"[0-9]*[-][0-9]*[-][0-9]*");
            string strNumRegFloat = @"^([-]|[.]|[-.]|[0-9])[0-9]*[.]*[0-9]+$";
            string strNumRegint = @"^[-]?[0-9]+$";
            // The text must then fully match a float or an integer pattern. "12.5" and "-7" pass;
            // "12a" is already rejected by the character filter.
            Regex numberReg = new Regex("(" + strNumRegFloat + ")|(" + strNumRegint + ")");
            return !notNumberReg.IsMatch(strNumber) && !winDatetimeReg.IsMatch(strNumber) && !linuDatetimeReg.IsMatch(strNumber) && numberReg.IsMatch(strNumber);
        }
    }
    #endregion
    /// <summary>
    /// 判断字符串是否为日期
    /// </summary>
    /// <param name="date"></param>
    public static Boolean IsDate(string date)
    {
        DateTime D1;
        // Parsing uses the current culture's date formats.
        return DateTime.TryParse(date, out D1);
    }
    /// <summary>
    /// 把str转int，q无法转int时获得值0
    /// </summary>
    /// <param name="jsonstr"></param>
    /// <returns></returns>
    public static int Str2int(string jsonstr)
    {
        int jsonstrint = 0;
        try
        {
            // "null" and "" map to 0. Other text that is not an int is logged and also gives 0.
            if (jsonstr == "null" || jsonstr == "")
                jsonstr = "0";
            jsonstrint = int.Parse(jsonstr);
        }
        catch (Exception er)
        {
            WriteLog(GetErrLog("", er));
        }
        return jsonstrint;
    }
    /// <summary>
    /// 调整tab上外边距
    /// </summary>
    /// <param name="format"></param>
    /// <param name="ocrtab"></param>
    /// <param name="SetPageX"></param>
    public static void SetTabMargin(string format, StackPanel ocrtab, ComboBox SetPageX)
    {
        // The two table formats hide the page selector and move the tab strip left; all other
        // formats show it.
        if (format == "ocrxlsx0" || format == "ocrxlsx1")
        {
            SetPageX.Visibility = Visibility.Hidden;
            ocrtab.Margin = new Thickness(589, 8, 0, 568);
        }
        else
        {
            ocrtab.Margin = new Thickness(688, 8, 0, 568);
            SetPageX.Visibility = Visibility.Visible;
        }
    }
    /// <summary>
    /// 检查输出选项提高用户体番
    /// </summary>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    /// <returns></returns>
    public static bool IsAllOcr(ProgressBar pb, TextBlock tb)
    {
        bool rtn = false;
        try
        {//检查是否为识别全部且单击了识别，如果状态为识别剩余、识别全部
            Dictionary<string, bool> diccacheb = GetCacheLbool();
            var xlshb = diccacheb["isxlshb"];
            var redhb = diccacheb["isredhb"];
            var texthb = diccacheb["istexthb"];
            var cardhb = diccacheb["iscardhb"];

            // When any of the four merge options is on, the user is told to use the recognise-all
            // action and true is returned. An empty dictionary from GetCacheLbool throws here and
            // falls to the catch, which returns false.
            if (xlshb || redhb || texthb || cardhb)
            {
                NotVipMsn(pb, tb, "请点击“识别全部”!");
                rtn = true;
            }
        }
        catch (Exception er) { WriteLog(GetErrLog("", er)); }
        return rtn;
    }
    public static string UpExtension(string PathFileName, string upextension, string newextension)
    {
        string extStr = Path.GetExtension(PathFileName);
        // A substring match on the extension: ".pdf" contains "pdf", so "C:\a\b.pdf" becomes
        // "C:\a\b.doc". Other paths are returned unchanged.
        if (!extStr.Contains(upextension))
            return PathFileName;
        string directoryName = Path.GetDirectoryName(PathFileName);
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(PathFileName);
        PathFileName = directoryName + @"\" + fileNameWithoutExtension + "." + newextension;//外部增加调用，合并word修改扩展名
        return PathFileName;
    }
    /// <summary>
    /// 测试输出日志
    /// </summary>
    /// <param name="strLog"></param>
    public static void WriteLogTest(string strLog)
    {
        string dayText = "log" + DateTime.Now.ToString("dd") + ".log";//默认 31天dd dd
        if (strLog.Length < 3)
            return;
        try
        {
            // "User." is a regex, so its dot matches any character.
            if (strLog.Contains("User."))
                strLog = Regex.Replace(strLog, "User.", "");
            // Same file layout as WriteLog, but nothing is posted to the server and the ampersand
            // is left as it is.
            string logDir = Data.JmOcrSavePath()[0] + "\\log\\OperationLog\\" + DateTime.Now.ToString("yyyyMM");
            dayText = "log" + DateTime.Now.ToString("dd") + ".log";//默认 31天dd
            dayText = logDir + "\\" + dayText;
            if (!Directory.Exists(logDir))
                Directory.CreateDirectory(logDir);
            var foundError = Regex.Split(strLog, "\n");
            string Err = foundError[0]; Err = Err.Replace("\n", " "); Err = Err.Replace("\r", " "); Err = Err.Replace("\r\n", " ");
            Err = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "---" + Err;
            WriteText(dayText, Err);
        }
        catch (Exception er)
        {
            WriteLog(GetErrLog(strLog, er));
        }
    }
    /// <summary>
    /// 如果是64位系统自动调用64位exe
    /// </summary>
    public static void ProcessStartExe()
    {
        bool is64sys = Environment.Is64BitOperatingSystem;
        var exeName = Path.GetFileNameWithoutExtension(Data.PName);
        // Only when running as the 32-bit name on a 64-bit OS, with the _x64 executable present in
        // the working directory, is that executable started and this process ended.
        if (!exeName.Contains("_x64") && File.Exists(exeName + "_x64.exe") && is64sys)
        {
            Process.Start(exeName + "_x64.exe");
            Environment.Exit(0);
        }
    }
    /// <summary>
    /// 界面文件不存在cashe中，OCR切割合并图此过程特殊处理
    /// </summary>
    /// <param name="savejpg"></param>
    /// <param name="fileName"></param>
    public static void SetCutImageAuto(ProgressBar pb, TextBlock tb, string savejpg, string outjpg, string fileName, string fileEx = ".tif", int page = 0)
    {
        try
        {
            // Same cut, scale, test and delete loop as NotTif, but the scale limit here is
            // Data.maxJpgZip.
            var cutfile = Pic.CutImageAuto(savejpg);
            for (int i = 0; i < cutfile.Count; i++)
            {
                savejpg = cutfile[i];
                decimal deg = Pic.Times(savejpg, Data.maxJpgZip, true);
                if (cutfile.Count > 1)
                {
                    // Pieces are named with the page plus one and the piece number. fileName
                    // "doc", fileEx "pdf", page 2, piece 1 gives "doc3.pdf1.jpg".
                    if (page > 0)
                        outjpg = Path.Combine(Data.JmOcrFile(), fileName + (page + 1) + "." + fileEx + (i + 1) + ".jpg");
                    else
                        outjpg = Path.Combine(Data.JmOcrFile(), fileName + "." + fileEx + (i + 1) + ".jpg");
                }
                Pic.GetSmallsx(savejpg, deg, outjpg, true);
                var sxThumPic = Cache.GetCache("sxThumPic");
                // An empty cached "sxThumPic" stops the whole loop, leaving the pieces already
                // made in place.
                if (sxThumPic.Length < 5)//原图存储空间不足
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pb.Visibility = Visibility.Hidden; tb.Visibility = Visibility.Hidden;
                    });
                    return;//图片损坏空白图片停止生成图片，主界面无图。
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (!TestJpg(outjpg, pb, tb))
                {
                    Pic.DeleteFile(outjpg);
                }
            }
        }
        catch (Exception er)
        {
            WriteLog(GetErrLog("", er));
        }
    }
    /// <summary>
    /// 判断是否为笔记本
    /// </summary>
    public static bool IsNotebook()
    {
        // Asks WMI for each system enclosure and returns true if any of them lists chassis type
        // 10.
        ManagementClass systemEnclosures = new ManagementClass("Win32_SystemEnclosure");
        foreach (ManagementObject systemEnclosure in systemEnclosures.GetInstances())
        {
            foreach (int value in (ushort[])systemEnclosure["ChassisTypes"])
            {
                if (value == 10) // 使用字面量 10 作为笔记本的标识
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// 检查添加图片数量是否超过限制
    /// </summary>
    /// <param name="pb"></param>
    /// <param name="tb"></param>
    /// <returns></returns>
    public static bool MsgMaxJpg(int countjpg, ProgressBar pb, TextBlock tb)
    {
        Pic.CreateFolder(Data.JmOcrFileLs());
        // Counts every file in the working folder, of any type. The temp folder is created at the
        // same time.
        var jpgFiles = Directory.GetFiles(Data.JmOcrFile(), "*.*", SearchOption.TopDirectoryOnly);
        int countjpgls = jpgFiles.Length;
        // The new count and the existing count are each checked against the limit, not their sum.
        // For a rank 10 user, 2 existing plus 2 new passes, while 3 new fails. Below rank 20 the
        // limit is 2, at rank 20 it is Data.MaxPageVip, and above that Data.MaxPage.
        if ((countjpg > 2 || countjpgls > 2) && Data.Rank() < 20)
        {
            Min.NotVipMsn(pb, tb, "免费用户不能超过2张!"); return false;
        }
        else if ((countjpg > Data.MaxPageVip || countjpgls > Data.MaxPageVip) && Data.Rank() < 21)
        {
            Min.NotVipMsn(pb, tb, "VIP用户不能超过" + Data.MaxPageVip + "张，升级后可添加更多!"); return false;
        }
        else if ((countjpg > Data.MaxPage || countjpgls > Data.MaxPage))
        {
            Min.NotVipMsn(pb, tb, "不能超过" + Data.MaxPage + "张!"); return false;
        }
        return true;
    }
    /// <summary>
    /// 字符串解析
    /// { Path = E:\myweb\jm189ocr\Jm_ocr_file\multi_normal404px.jpg.pdf1.jpg, FileName = multi_normal404px.jpg.pdf1.jpg, Picname = multi_normal404px, Picsize = False, Length = 13 KB, CreationTime = 2024/8/22 16:26:37, OcrSE = 打开文件, OcrDoubled = 重新识别, lastModificationTime = 2024/8/22 16:27:06, DelFileOcr = 删除识别结果, Value = 100, OcrZt = 识别完成, picId = 1 }
    /// </summary>
    /// <param name="inputString"></param>
    /// <returns></returns>
    public static Dictionary<string, string> ParseString(string inputString)
    {
        try
        {
            // Every "Key = value" pair up to the next comma or closing brace is captured. A
            // repeated key keeps its last value, and a value that contains a comma is cut there.
            var regex = new Regex(@"(\w+)\s*=\s*([^,}]+)");
            var matches = regex.Matches(inputString);
            var result = new Dictionary<string, string>();
            foreach (Match match in matches)
            {
                string key = match.Groups[1].Value.Trim();
                string value = match.Groups[2].Value.Trim();
                result[key] = value;
            }
            return result;
        }
        catch (Exception er)
        {
            Console.WriteLine("解析字符串时出现异常：" + er.Message);
            Min.WriteLog(GetErrLog("", er));
            return null;
        }
    }
    #region 
    /// <summary>
    /// 判断是否有ocr状态
    /// </summary>
    /// <returns></returns>
    public static bool IsOcrStatus(ListView lvMain)
    {
        try
        {
            int ItemsCount = lvMain.Items.Count;
            if (ItemsCount < 1)
                return false;
            for (int i = 0; i < ItemsCount; i++)
            {
                // The file name comes from each row's ToString(). The first row with active OCR
                // status returns true.
                var filename = Min.ParseString(lvMain.Items[i].ToString())["FileName"];
                bool Ocrstatus = OcrStatusManager.GetOcrStatus(filename);
                if (Ocrstatus)
                    return true;
            }
        }
        catch (Exception er)
        {
            Console.WriteLine("IsOcrStatus ex:" + er);
            Min.WriteLog(Min.GetErrLog("", er));
        }
        return false;
    }
    #endregion

    public static bool IsPossiblyDoubleEncoded(string input)
    {
        string pattern = @"%25[0-9A-Fa-f]{2}"; // 检查双重编码(%25开头的编码)
        // "a%2520b" matches, while "a%20b" does not.
        MatchCollection matches = Regex.Matches(input, pattern);
        return matches.Count > 0;
    }

    public static bool IsVersionValid(string dllFileName, string targetVersion)
    {
        try
        {
            string dllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dllFileName);
            if (!File.Exists(dllPath))
            {
                return false; // 文件不存在视为无效版本
            }
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(dllPath);
            Version targetVer = new Version(targetVersion);
            Version dllVersion = new Version(versionInfo.FileVersion);
            return dllVersion.CompareTo(targetVer) >= 0;
        }
        catch (Exception er)
        {
            Min.WriteLog(GetErrLog("获取" + dllFileName + "版本号失败", er));
            return false;
        }
    }
    public static bool IsSystemVersionLowerThanRequired()//判断Windows7是否为SP1
    {
        Version systemVersion = Environment.OSVersion.Version;
        int requiredMajor = 6;
        int requiredMinor = 1;
        int requiredBuild = 7601;
        int requiredRevision = 17514;
        // Compares major, minor, build and revision in that order against 6.1.7601.17514.
        // 6.1.7600.x returns true; 6.2.x and 10.x return false.
        if (systemVersion.Major < requiredMajor)
        {
            return true;
        }
        else if (systemVersion.Major == requiredMajor)
        {
            if (systemVersion.Minor < requiredMinor)
            {
                return true;
            }
            else if (systemVersion.Minor == requiredMinor)
            {
                if (systemVersion.Build < requiredBuild)
                {
                    return true;
                }
                else if (systemVersion.Build == requiredBuild)
                {
                    if (systemVersion.Revision < requiredRevision)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// 设置HTTPS协议为tls 1.2
    /// </summary>
    public static void HttpsSSLFalse()
    {
        // Sets the process-wide defaults used by later HTTP calls made through
        // ServicePointManager. It enables these TLS versions and allows up to 200 connections per
        // host.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
        | SecurityProtocolType.Tls11
        | SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 200;
        ServicePointManager.MaxServicePointIdleTime = 200000;
        // The callback accepts a certificate only when the framework reports no policy errors.
        ServicePointManager.ServerCertificateValidationCallback =
            new RemoteCertificateValidationCallback(
            delegate (object sender, X509Certificate certificate,
                     X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            });
    }
    /// <summary>
    /// 检查windows的版本是否为7.1且版本小于SP1
    /// </summary>
    public static bool IsWindows7BelowSP1()
    {
        var version = Environment.OSVersion.Version;
        string getver1 = Environment.OSVersion.ToString();
        if (version.Major == 6 && version.Minor == 1)
        {
            // A 6.1 version whose text lacks "Service Pack 1" is recorded in a text file in the
            // program folder before returning true.
            if (!getver1.Contains("Service Pack 1"))
            {
                Min.WriteText(Data.ExePath + "/IsWindows7BelowSP1.txt", getver1 + " 是 Windows 7 且低于 SP1 " + version.Major + " | " + version.Minor);
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// 检查windows的版本是否为7.1且版本为SP1
    /// </summary>
    public static bool IsWindows7SP1()
    {
        var version = Environment.OSVersion.Version;
        string getver1 = Environment.OSVersion.ToString();
        if (version.Major == 6 && version.Minor == 1)
        {
            if (getver1.Contains("Service Pack 1"))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// 界面动态显隐，根据不同内容显隐SeltBut
    /// </summary>
    public static void ComboBox_IsVisible(string ComboBoxName, string ComboBoxV, CheckBox boxname)
    {
        if (ComboBoxName != ComboBoxV)
            boxname.Visibility = Visibility.Hidden;
        else
            boxname.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// 界面动态显隐，根据不同内容显隐识别结构按钮
    /// </summary>
    public static void JieGouButton_IsVisible(string ComboBoxName, Button boxname)
    {
        // The structure button is visible only for the three structured-recognition choices.
        if (ComboBoxName != "jiegou_tx" && ComboBoxName != "RecognizeGeneralStructure" && ComboBoxName != "AIocr")
            boxname.Visibility = Visibility.Hidden;
        else
            boxname.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// 未绑定手机时显示加微信提示
    /// </summary>
    public static void GetPhone()
    {
        var phone = Cache.GetCache("phone");
        if (phone == null || phone == "")
        {
            // Applies only when no phone number is cached. Ranks 9 to 20 get one copyable reward
            // prompt, ranks above 20 a larger one, and rank 8 or below gets nothing.
            if (Data.Rank() > 8 && Data.Rank() < 21)
                Msn.InfoMsnWithCopy("加微信送20个金币，微信号：demo_wechat01", "demo_wechat01");
            if (Data.Rank() > 20)
                Msn.InfoMsnWithCopy("加微信送30个金币，微信号：demo_wechat01", "demo_wechat01");
        }
    }
}
}
