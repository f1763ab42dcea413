/*
 * File and image helpers built on ImageMagick. They cover file copy and delete that report failure
 * as 0 or false, loading that leaves files unlocked, and conversion of TIFF frames or document
 * pages into numbered JPEGs. Non-PDF documents are first converted to PDF by LibreOffice's
 * soffice, then read at 150 dpi. Each page or frame is flattened on white, written under
 * Data.JmOcrFileLs() and handed with its index to Min.SetCutImageAuto. Further helpers make new
 * JPEGs for long-image splitting, scaled thumbnails, crops and rotations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;

namespace evridor.User
{
    /// <summary>
    /// 文件与图片处理
    /// </summary>
    internal class Pic
    {
        /// <summary>
        /// 创建文件夹，调用后文件夹存在即返回true（此处不写日志，WriteLog本身要用它）
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool CreateFolder(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Exceptions such as an invalid path or missing permission give false, with the
                // message going to the console only.
                return Directory.Exists(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine("CreateFolder_ex:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 复制文件，成功1，失败0
        /// </summary>
        public static int CopyFile(string src, string dst, bool overwrite)
        {
            try
            {
                // With overwrite false, an existing dst throws and the method returns 0.
                File.Copy(src, dst, overwrite);
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("CopyFile_ex:" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// 删除文件，成功（或文件本不存在）1，失败0
        /// </summary>
        public static int DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("DeleteFile_ex:" + ex.Message);
                return 0;
            }
        }

        public static void WriterByteFile(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// 读入内存流，文件不被占用
        /// </summary>
        public static Stream FileToStream(string path)
        {
            return new MemoryStream(File.ReadAllBytes(path));
        }

        /// <summary>
        /// 读取图片供界面显示，文件不被占用
        /// </summary>
        public static ImageSource GetImage(string file)
        {
            var bitmap = new BitmapImage();
            using (var stream = FileToStream(file))
            {
                bitmap.BeginInit();
                // OnLoad decodes everything inside EndInit, so the stream can be disposed right
                // away; Freeze makes the bitmap usable from other threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// 取页码：.jpg前面那个扩展名末尾的数字，a.pdf3.jpg为3，没有为0
        /// </summary>
        public static int FilePage(string name)
        {
            // E.g. for scan.tif12.jpg the inner name is scan.tif12, its extension is .tif12, and
            // 12 is parsed; a plain a.jpg has no inner extension and gives 0. Digits beyond int
            // range make int.Parse throw.
            var ext = Path.GetExtension(Path.GetFileNameWithoutExtension(name ?? ""));
            var page = Regex.Match(ext, @"\d+$").Value;
            return page == "" ? 0 : int.Parse(page);
        }

        /// <summary>
        /// 按质量重新压缩jpg
        /// </summary>
        public static void CompressionImage(string jpg, int quality)
        {
            using (var image = new MagickImage(jpg))
            {
                // Writes back over jpg itself; quality is ImageMagick's JPEG quality, normally
                // 1–100.
                image.Quality = (uint)quality;
                image.Write(jpg, MagickFormat.Jpeg);
            }
        }

        /// <summary>
        /// 长图自动切割：高于Data.cutAuto且高至少是宽两倍时切成不高于Data.cutAuto的几张，否则返回原图，图片损坏返回null
        /// </summary>
        public static List<string> CutImageAuto(string jpg)
        {
            try
            {
                using (var image = new MagickImage(jpg))
                {
                    int width = (int)image.Width;
                    int height = (int)image.Height;
                    var list = new List<string>();
                    // Both conditions must fail before cutting, so a 3000×5000 image stays whole
                    // because 5000 is under twice its width.
                    if (height <= Data.cutAuto || height < width * 2)
                    {
                        list.Add(jpg);
                        return list;
                    }
                    // Ceiling divisions: if cutAuto were 2000, a 1000×4501 image gives count 3 and
                    // pieceHeight 1501. That makes strips of 1501, 1501 and the remaining 1499
                    // rows.
                    int count = (height + Data.cutAuto - 1) / Data.cutAuto;
                    int pieceHeight = (height + count - 1) / count;
                    string name = Path.GetFileNameWithoutExtension(jpg);
                    for (int i = 0; i < count; i++)
                    {
                        int top = i * pieceHeight;
                        // Each strip is cropped from a fresh clone so the source stays whole for
                        // the next offset. ResetPage clears the offset the crop leaves, so the
                        // JPEG starts at 0,0.
                        using (var piece = (MagickImage)image.Clone())
                        {
                            piece.Crop(new MagickGeometry(0, top, (uint)width, (uint)Math.Min(pieceHeight, height - top)));
                            piece.ResetPage();
                            // Strips are named after the source, so cutting another image with the
                            // same base name overwrites them.
                            string cutjpg = Path.Combine(Data.JmOcrFileLs(), name + "_cut" + (i + 1) + ".jpg");
                            piece.Write(cutjpg, MagickFormat.Jpeg);
                            list.Add(cutjpg);
                        }
                    }
                    return list;
                }
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(jpg, ex));
                // null, unlike the one-item list, tells the caller the image could not be read.
                return null;
            }
        }

        /// <summary>
        /// 缩放比例：长边缩进max内的比例，limitOne时不超过1
        /// </summary>
        public static decimal Times(string jpg, int max, bool limitOne)
        {
            var info = new MagickImageInfo(jpg);
            // Reads only the header info. E.g. max 1000 on a 4000×3000 image gives 0.25; on a
            // 500×400 image it gives 2, or 1 with limitOne.
            decimal times = (decimal)max / Math.Max(info.Width, info.Height);
            return limitOne ? Math.Min(times, 1m) : times;
        }

        /// <summary>
        /// 按比例生成jpg，成功Cache的sxThumPic为生成的文件，失败为空
        /// </summary>
        public static void GetSmallsx(string src, decimal times, string outjpg, bool overwrite)
        {
            // Cleared first, so any failure below leaves it empty rather than naming an earlier
            // thumbnail.
            Cache.UpdateContent("sxThumPic", "");
            try
            {
                // Without overwrite, an existing outjpg is reused as it is, whatever scale it was
                // made at.
                if (!overwrite && File.Exists(outjpg))
                {
                    Cache.UpdateContent("sxThumPic", outjpg);
                    return;
                }
                using (var image = new MagickImage(src))
                {
                    // A factor of exactly 1 only re-encodes the image as JPEG; e.g. 0.25 turns
                    // 4000×3000 into 1000×750.
                    if (times != 1m)
                    {
                        // Percentage 会被取整成整数百分比，按算好的宽高缩放
                        image.Resize(new MagickGeometry((uint)Math.Round(image.Width * times), (uint)Math.Round(image.Height * times)) { IgnoreAspectRatio = true });
                    }
                    image.Write(outjpg, MagickFormat.Jpeg);
                }
                Cache.UpdateContent("sxThumPic", outjpg);
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(src, ex));
            }
        }

        /// <summary>
        /// 旋转deg度后保存为outjpg
        /// </summary>
        public static void RotateImg(string src, int deg, string outjpg)
        {
            using (var image = new MagickImage(src))
            {
                // White fills the corners uncovered by rotations that are not multiples of 90
                // degrees; the canvas grows to hold the rotated image.
                image.BackgroundColor = MagickColors.White;
                image.Rotate(deg);
                image.Write(outjpg, MagickFormat.Jpeg);
            }
        }

        /// <summary>
        /// 裁剪出一块，返回新jpg
        /// </summary>
        public static string CutImage(string jpg, float x, float y, int w, int h)
        {
            string cutjpg = Path.Combine(Data.JmOcrFileLs(), Min.RandStr() + "_cut.jpg");
            using (var image = new MagickImage(jpg))
            {
                // x and y are truncated toward zero, e.g. 10.9 becomes 10, and ResetPage drops the
                // crop offset. The output name is random, so repeated cuts do not overwrite each
                // other.
                image.Crop(new MagickGeometry((int)x, (int)y, (uint)w, (uint)h));
                image.ResetPage();
                image.Write(cutjpg, MagickFormat.Jpeg);
            }
            return cutjpg;
        }

        /// <summary>
        /// 旋转angle度，返回新jpg
        /// </summary>
        public static string RotateImage(string jpg, int angle)
        {
            string rotatejpg = Path.Combine(Data.JmOcrFileLs(), Min.RandStr() + "_rotate.jpg");
            RotateImg(jpg, angle, rotatejpg);
            return rotatejpg;
        }

        /// <summary>
        /// tif每一帧转为JmOcrFile里的“文件名+页码.jpg”
        /// </summary>
        public static void ConvertTiff2Jpeg(ListView lvMain, ProgressBar pb, TextBlock tb, string path)
        {
            try
            {
                using (var frames = new MagickImageCollection(path))
                {
                    // All frames load at once; SavePages builds the output names from
                    // RemoveJpgSymbol(path).
                    SavePages(frames, pb, tb, Http2Web.RemoveJpgSymbol(path));
                }
            }
            catch (Exception ex)
            {
                // Unreadable or unsupported files are reported through ErrMsn and logged rather
                // than thrown.
                Min.ErrMsn(pb, tb, "添加文件或图片失败，可能格式不支持", true);
                Min.WriteLog(Min.GetErrLog(path, ex));
            }
        }

        /// <summary>
        /// 文档每页转为JmOcrFile里的“文件名+页码.jpg”，Word、PPT先用LibreOffice转PDF
        /// </summary>
        public static void FileToPic(ListView lvMain, string src, string lsPath, ProgressBar pb, TextBlock tb, string FileE)
        {
            string pdf = src;
            try
            {
                // Any extension other than .pdf, in any letter case, goes through LibreOffice. An
                // empty result means the conversion failed or soffice was not found.
                if (Path.GetExtension(src).ToLower() != ".pdf")
                {
                    pdf = OfficeToPdf(src);
                    if (pdf == "")
                    {
                        Min.InfoMsn("Word、PPT文件需先安装LibreOffice才能添加，或先另存为PDF再添加！");
                        return;
                    }
                }
                // Density has to be in the read settings because it sets the resolution at which
                // PDF pages are rasterised.
                var settings = new MagickReadSettings { Density = new Density(150) };
                using (var pages = new MagickImageCollection(pdf, settings))
                {
                    // Page files are named after lsPath's file name, not after the PDF actually
                    // read.
                    SavePages(pages, pb, tb, Path.GetFileName(lsPath));
                }
            }
            catch (Exception ex)
            {
                Min.ErrMsn(pb, tb, "添加文件失败，PDF需要Ghostscript组件或文件已损坏", true);
                Min.WriteLog(Min.GetErrLog(src, ex));
            }
        }

        private static void SavePages(MagickImageCollection pages, ProgressBar pb, TextBlock tb, string fileFullName)
        {
            string fileName = Path.GetFileNameWithoutExtension(fileFullName);
            string fileEx = Path.GetExtension(fileFullName).TrimStart('.');
            Cache.UpdateContent("filecount", pages.Count.ToString());
            for (int page = 0; page < pages.Count; page++)
            {
                // Page numbers are 1-based and appended to the full name: index 2 of report.pdf
                // gives report.pdf3.jpg, the form FilePage reads back. savejpg goes under
                // JmOcrFileLs and outjpg under JmOcrFile.
                string savejpg = Path.Combine(Data.JmOcrFileLs(), fileFullName + (page + 1) + ".jpg");
                string outjpg = Path.Combine(Data.JmOcrFile(), fileFullName + (page + 1) + ".jpg");
                pages[page].BackgroundColor = MagickColors.White;
                // JPEG has no alpha channel, so transparency is composited onto the white
                // background before writing.
                pages[page].Alpha(AlphaOption.Remove);
                pages[page].Write(savejpg, MagickFormat.Jpeg);
                Min.SetCutImageAuto(pb, tb, savejpg, outjpg, fileName, fileEx, page);
            }
        }

        private static string OfficeToPdf(string src)
        {
            try
            {
                // LibreOffice writes <source name>.pdf into outdir; both paths are quoted so
                // spaces survive.
                var start = new ProcessStartInfo("soffice", "--headless --convert-to pdf --outdir \"" + Data.JmOcrFileLs() + "\" \"" + src + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process process;
                try
                {
                    // Process.Start throws Win32Exception when the executable cannot be found.
                    process = Process.Start(start);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // soffice不在PATH上：Windows的LibreOffice安装程序不加PATH，再找Program Files下的LibreOffice\program\soffice.exe
                    string soffice = new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" }
                        .Select(name => Environment.GetEnvironmentVariable(name)).Where(folder => !string.IsNullOrEmpty(folder))
                        .Select(folder => Path.Combine(folder, "LibreOffice", "program", "soffice.exe")).FirstOrDefault(File.Exists);
                    // If no candidate is found, the original exception is rethrown, and the outer
                    // catch logs it before returning "".
                    if (soffice == null)
                    {
                        throw;
                    }
                    start.FileName = soffice;
                    process = Process.Start(start);
                }
                using (process)
                {
                    process.WaitForExit();
                }
                string pdf = Path.Combine(Data.JmOcrFileLs(), Path.GetFileNameWithoutExtension(src) + ".pdf");
                // Success is judged only by the expected PDF existing, e.g. D:\docs\b.docx yields
                // b.pdf under JmOcrFileLs.
                return File.Exists(pdf) ? pdf : "";
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(src, ex));
                return "";
            }
        }
    }
}
