/*
 * Detects whether OCR output files are held open by another program, so a recognition job can be
 * refused before it tries to overwrite them. `FileIsOpen` probes one file by opening it for
 * read-write through the Win32 `_lopen` call and returns a status code. `IsPostOpenFile` applies
 * that probe to the .xlsx, .docx and .pdf results for one name in `Data.OcrSavePath`, and turns
 * any lock that matters for the requested output into a user message.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace evridor.User
{
    internal class FileStatus
    {
        /// <summary>
        /// Win32 API函数，通过此函数打开指定的文件，详细请查阅Win32 SDK;
        /// </summary>
        /// <param name="lpPathName">需要打开的文件的路径</param>
        /// <param name="iReadWrite">对打开文件的操作方式（读、写、独占等）</param>
        /// <returns>如果函数执行成功，结果为文件的句柄，否则为-1</returns>
        [DllImport("kernel32.dll")]
        private static extern IntPtr _lopen(string lpPathName, int iReadWrite);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);
        /// <summary>
        /// 用于测定的文件已经被打开，此时调用API函数_lopen方法的返回值
        /// </summary>
        private static readonly IntPtr HFILE_ERROR = new IntPtr(-1);

        /// <summary>
        /// Read-write access with no sharing restriction, combined by bitwise OR when opening.
        /// </summary>
        private const int OF_READWRITE = 2;
        private const int OF_SHARE_DENY_NONE = 0x40;


        /// <summary>
        /// Returns -1 when the file does not exist, 1 when it cannot be opened for read-write, 0
        /// when it can, and -2 when an exception is thrown.
        /// </summary>
        public static int FileIsOpen(string fileFullName)
        {
            try
            {
                if (!File.Exists(fileFullName))
                {
                    return -1;
                }

                // Any open failure returns -1, so a permission problem is reported the same way as
                // a file locked by another program.
                IntPtr vHandle = _lopen(fileFullName, OF_READWRITE | OF_SHARE_DENY_NONE);
                int result;
                if (vHandle == HFILE_ERROR)
                {
                    result = 1;
                }
                else
                {
                    // The probe handle is closed at once so this check never keeps the file
                    // locked.
                    CloseHandle(vHandle);
                    result = 0;
                }

                return result;
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
                return -2;
            }
        }

        public static string IsPostOpenFile(string filename, string format, string Extension)
        {
            string boolstr = "";

            string fileExit = "请在提交识别前先关闭已打开的文件：";
            try
            {
                // All three candidate outputs share the base name and live in the current
                // `OcrSavePath`.
                string xlsxf = Path.Combine(Data.OcrSavePath(), filename + ".xlsx");
                string docf = Path.Combine(Data.OcrSavePath(), filename + ".docx");
                string pdff = Path.Combine(Data.OcrSavePath(), filename + ".pdf");

                int xlsxint = FileIsOpen(xlsxf);
                int docint = FileIsOpen(docf) ;
                int pdfint = FileIsOpen(pdff) ;

                bool xlsx2 = Extension == ".xlsx"  && xlsxint == 1;
                // A PDF request also checks the .docx file, because that output is checked as well
                // whenever the requested extension is .pdf.
                bool doc2 = (Extension == ".docx" || Extension == ".pdf")  && docint == 1;
                bool pdf2 =  Extension == ".pdf"  && pdfint == 1;


                // A format containing "_hb" plus a type marker checks that type's file regardless
                // of `Extension`.
                bool hbxlsx = format.Contains("xls") && format.Contains("_hb") && xlsxint == 1;
                bool hbdoc = format.Contains("doc") && format.Contains("_hb") && docint == 1;
                bool hbpdf = format.Contains("pdf") && format.Contains("_hb") && pdfint == 1;

                // Later matches overwrite earlier ones, so only one file is named, with .pdf
                // taking precedence over .docx and .docx over .xlsx. No match leaves the empty
                // string.
                if (xlsx2 || hbxlsx)
                {
                    boolstr = fileExit + filename + ".xlsx";
                }

                if (doc2 || hbdoc)
                {
                    boolstr = fileExit + filename + ".docx";
                }

                if (pdf2 || hbpdf)
                {
                    boolstr = fileExit + filename + ".pdf";
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
                return boolstr;
            }


            return boolstr;
        }
    }
}
