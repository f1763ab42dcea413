/*
 * Reads, merges and writes Excel workbooks with NPOI, for both .xls (HSSF) and .xlsx (XSSF). One
 * path reads each sheet of a source file into a DataTable: it finds a header row, names the
 * columns and copies the rows, then appends them to a single merge workbook. A second path copies
 * whole sheets, with their styles and merged regions, into one output sheet. It stacks files
 * vertically with a running row index and reports progress through the WPF dispatcher. The
 * remaining methods turn recognition JSON into sheets, either as laid-out cell ranges with merges,
 * borders and sized rows, or as header-plus-record tables whose columns grow as new keys appear;
 * Base64 values are embedded as pictures.
 */
using Microsoft.Win32;
using NPOI;
using NPOI.HPSF;
using NPOI.HSSF.Util;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using System.IO;
using System.Windows;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Controls;
using HorizontalAlignment = NPOI.SS.UserModel.HorizontalAlignment;
using VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment;

namespace evridor.User
{
    /// <summary>
    /// Static helpers with no fields: callers pass in the workbooks, sheets and flags, and shared
    /// names and settings are read from Data and Cache.
    /// </summary>
    class NpoiClass
    {
        /// <summary>
        /// Merges each sheet of one source workbook into the merge file xlsHbPath.
        /// ExcelToTableForXLSX reads each sheet into a DataTable and DataTableHbxls appends it.
        /// Sheets are handled in workbook order. The first sheet that yields no rows ends the whole
        /// file with an error message: sheets already appended stay in the merge file, and the
        /// later ones are skipped.
        /// </summary>
        public static void ExcelHb(string pathString, string xlsHbPath, int rowsint = 0, bool isjiegou = false, bool isdate = false, bool isnum = false, string colname = "")
        {
            string errmsn = Path.GetFileName(pathString) + "取值出错，本文件数据没合并进去！";
            System.Data.DataTable dtexcel = null;
            try
            {
                // The folder named by Data.HbFile() is created up front, even when the source file
                // then turns out to be open and the method returns.
                Pic.CreateFolder(Data.HbFile());
                // A result of 1 from FileIsOpen is handled as the file being held open; the user
                // is asked to close it and nothing is merged.
                if (FileStatus.FileIsOpen(pathString) == 1)
                {
                    Min.InfoMsn("请先关闭已打开的excel文件:" + pathString);
                    return;
                }
                List<string> sheetnamelist = ExcelSheetNames(pathString);
                if (sheetnamelist != null && sheetnamelist.Count > 0)
                {
                    foreach (string shname in sheetnamelist)
                    {
                        // Trailing '$' characters are removed before the lookup. If the trimmed
                        // name is not a sheet, ExcelToTableForXLSX returns an empty table and the
                        // merge stops at the else branch below.
                        string sheetname = shname.TrimEnd('$');
                        // rowsint, isjiegou and colname steer header detection in GetHeaderRow;
                        // the same isjiegou then decides how rows are read and written.
                        dtexcel = ExcelToTableForXLSX(pathString, sheetname, rowsint, isjiegou, colname);
                        if (dtexcel != null && dtexcel.Rows.Count > 0)
                        {
                            // Each sheet is appended on its own, so a workbook with three data
                            // sheets adds three blocks to the merge file in turn.
                            DataTableHbxls(dtexcel, xlsHbPath, isjiegou, isdate, isnum);
                            Min.WriteLog("合并成功： " + pathString);
                        }
                        else
                        {
                            Min.ExMsnStr(pathString);
                            Min.WriteLog("合并失败： " + pathString);
                            Min.ErrMsn(null, null, errmsn, true);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown and logged but not rethrown, so the method returns normally
                // whether or not every sheet was appended.
                Min.ExMsnStr("合并失败:" + pathString + " | " + ex.ToString());
                Min.WriteLog(Min.GetErrLog("合并失败： " + pathString, ex));
            }
        }

        /// <summary>
        /// Returns the sheet names in tab order, or null when the file is reported open or cannot
        /// be loaded. The workbook is read completely from the stream inside the using block, so
        /// the file handle is released before the names are collected.
        /// </summary>
        public static List<string> ExcelSheetNames(string filePath)
        {
            if (FileStatus.FileIsOpen(filePath) == 1)
            {
                Min.InfoMsn("请先关闭已已打开的文档!");
                return null;
            }
            IWorkbook wb = null;
            List<string> shList = null;
            try
            {
                string ext = Path.GetExtension(filePath);
                using (var file = File.OpenRead(filePath))
                {
                    // The extension test is exact and case-sensitive. Only ".xls" selects HSSF.
                    // ".XLS", ".xlsx" and every other extension go to XSSFWorkbook, and loading a
                    // binary .xls stream that way throws, which returns null.
                    if (ext.Equals(".xls"))
                    {
                        wb = new HSSFWorkbook(file);
                    }
                    else
                    {
                        wb = new XSSFWorkbook(file);
                    }
                }
                int num_sheets = wb.NumberOfSheets;
                shList = new List<string>();
                for (int i = 0; i < num_sheets; i++)
                {
                    ISheet sheet = wb.GetSheetAt(i);
                    string sheetName = sheet.SheetName;
                    shList.Add(sheetName);
                }
            }
            catch (Exception ex)
            {
                // shList is assigned only after the workbook has loaded. A load failure therefore
                // returns null, while a failure inside the loop returns the names collected so
                // far.
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return shList;
        }

        /// <summary>
        /// Base64字符串保存为文件
        /// </summary>
        /// <param name="psContent"></param>
        /// <param name="psFileName"></param>
        public static void Base64SaveFile(string psContent, string psFileName)
        {
            // Decodes psContent and writes the bytes to psFileName, replacing any existing file.
            // The target folder is created first, but the Base64 check runs before the result of
            // that creation is examined. Invalid content therefore reports its own message even
            // when the folder could not be made.
            try
            {
                // The trailing backslash marks the value as a folder path for Pic.CreateFolder.
                string getPath = Path.GetDirectoryName(psFileName) + "\\";
                bool isCreate = Pic.CreateFolder(getPath);
                if (!Min.IsBase64Formatted(psContent))
                {
                    Min.InfoMsn("非法字符串，请联系" + Data.sheetname + "解决！");
                    return;
                }
                if (!isCreate)
                {
                    Min.InfoMsn("保存文件失败，请确认该目录是否有写入权限！");
                    return;
                }
                // The old file is deleted before decoding. A decode or write failure below
                // therefore leaves no file at all, not the previous content.
                Pic.DeleteFile(psFileName);
                byte[] streamPic = Convert.FromBase64String(psContent);
                Pic.WriterByteFile(psFileName, streamPic);
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog(psFileName, ex));
            }
        }

        /// <summary>
        /// 导出到excel
        /// </summary>
        /// <param name="dt"></param>
        public static void DataTableHbxls(System.Data.DataTable dt, string xlsfile, bool isjiegou = false, bool isdate = false, bool isnum = false)
        {
            // Appends the rows of dt to xlsfile, creating the workbook when the file does not
            // exist. A new file gets the metadata from SetxlsFileX or SetxlsFile, chosen by the
            // lower-cased extension; for an existing file that pre-built workbook is replaced by
            // the one loaded from disk. Every value is written through SetCellValueWord, so isdate
            // decides whether date-like text is normalised and numeric text becomes numeric cells.
            if (FileStatus.FileIsOpen(xlsfile) == 1)
            {
                Min.InfoMsn("请先关闭已已打开的文档!");
                return;
            }
            IWorkbook xlsfilex = null;
            string extension = Path.GetExtension(xlsfile).ToLower();
            if (extension == ".xlsx")
            {
                xlsfilex = SetxlsFileX();
            }
            else
            {
                xlsfilex = SetxlsFile();
            }
            FileStream fo = null;
            FileStream fout = null;
            try
            {
                if (!File.Exists(xlsfile))
                {
                    using (fo = new FileStream(xlsfile, FileMode.OpenOrCreate))
                    {
                        // A new file gets a single sheet named Data.TabName(); the append branch
                        // below looks that sheet up by the same name.
                        ISheet sheet = xlsfilex.CreateSheet(Data.TabName());
                        IRow row0 = sheet.CreateRow(0);
                        //写标题
                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            var cel0 = row0.CreateCell(i);
                            if (dt.Columns[i].ColumnName != null)
                            {
                                double dou;
                                string testString = dt.Columns[i].ColumnName;
                                // A column name that parses as a number, such as the "2.023E+3"
                                // form that WriteColumnNamesToDataTable gives numeric headers,
                                // leaves its header cell empty and keeps the default width. Other
                                // names get 256 * 15, which is 15 characters in NPOI's units of
                                // 1/256 character.
                                if (!double.TryParse(testString, out dou))
                                {
                                    cel0.SetCellValue(dt.Columns[i].ColumnName);
                                    sheet.SetColumnWidth(i, 256 * 15);
                                }
                            }
                        }
                        //写内容
                        for (int j = 0; j < dt.Rows.Count; j++)
                        {
                            int rowid = j;
                            // With isjiegou, data starts at row 1 under the header. Without it,
                            // ReadExcelData has read the source from row 0, so the source's own
                            // top rows are in dt, and the first of them is created at index 0,
                            // where the header was written.
                            if (isjiegou)
                            {
                                rowid = j + 1;
                            }
                            IRow row1 = sheet.CreateRow(rowid);
                            for (int k = 0; k < dt.Columns.Count; k++)
                            {
                                ICell cell = row1.CreateCell(k);
                                string words = dt.Rows[j][k].ToString();
                                SetCellValueWord(cell, words, isnum, isdate);
                            }
                        }
                        xlsfilex.Write(fo);
                        fo.Close();
                        xlsfilex.Close();
                    }
                }
                else
                {
                    using (fo = new FileStream(xlsfile, FileMode.OpenOrCreate))
                    {
                        // 加载现有的XLSX文件
                        if (Path.GetExtension(xlsfile) == ".xlsx")
                        {
                            // The workbook is reloaded from the open stream in place of the one
                            // built above. This extension test is case-sensitive, so only exactly
                            // ".xlsx" or ".xls" replaces it.
                            xlsfilex = new XSSFWorkbook(fo); // 对于.xlsx文件
                        }
                        else if (Path.GetExtension(xlsfile) == ".xls")
                        {
                            xlsfilex = new HSSFWorkbook(fo); // 对于.xls格式的文件
                        }
                        // 获取工作表
                        ISheet sheet1 = xlsfilex.GetSheetAt(0);
                        if (isjiegou)
                        {
                            // Structured mode matches columns by header text and can add header
                            // cells for new names; see AppendDataToExcel.
                            AppendDataToExcel(xlsfile, xlsfilex, fout, sheet1, dt, isnum, isdate);
                        }
                        else
                        {
                            // Plain mode appends after the last used row of the first sheet,
                            // placing values by column position with no header matching. Example:
                            // LastRowNum 41 gives rowstart 42, so dt row 0 goes to index 42.
                            int rowstart = sheet1.LastRowNum + 1;
                            fout = new FileStream(xlsfile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                            // 创建新行并添加数据
                            ISheet sheet = xlsfilex.GetSheet(Data.TabName());
                            for (int r = 0; r < dt.Rows.Count; r++)
                            {
                                IRow row = sheet.CreateRow(r + rowstart);
                                for (int j = 0; j < dt.Columns.Count; j++)
                                {
                                    string words = dt.Rows[r][j].ToString();
                                    SetCellValueWord(row.CreateCell(j), words, isnum, isdate);
                                }
                            }
                            xlsfilex.Write(fout);
                            fout.Close();
                        }
                        fo.Close();
                        xlsfilex.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog(xlsfile, ex));
            }
        }

        /// <summary>
        /// Appends dt to an existing sheet, matching DataTable columns to the header row by name
        /// and adding header cells for names not yet present. Example: sheet headers Name and Age
        /// with table columns Age and City map Age to 1 and City to 2. Each new row then gets Age
        /// in column 1 and City in column 2, and column 0 is left empty.
        /// </summary>
        public static void AppendDataToExcel(string xlsfile, IWorkbook workbook, FileStream fout, ISheet sheet1, System.Data.DataTable dt, bool isnum, bool isdate)
        {
            try
            {
                // 创建表头映射
                List<string> existheaders = GetExcelColumnNames(sheet1);
                Dictionary<string, int> columnHeaders = new Dictionary<string, int>();
                int newColumnIndex = 0;

                // Positions in the header list serve as column indexes. GetExcelColumnNames
                // enumerates only the cells that exist, so positions match sheet columns only
                // while the header row has no empty cells between titles. A repeated title keeps
                // its last position.
                foreach (string row in existheaders)
                {
                    columnHeaders[row] = newColumnIndex;
                    newColumnIndex++;
                }
                // 处理DataTable中的新列
                foreach (DataColumn column in dt.Columns)
                {
                    if (!columnHeaders.ContainsKey(column.ColumnName))
                    {
                        columnHeaders[column.ColumnName] = newColumnIndex;
                        // The header row is fetched again for every new name and is created only
                        // when the sheet has no row 0 at all.
                        IRow headerRow = sheet1.GetRow(0) ?? sheet1.CreateRow(0);
                        headerRow.CreateCell(newColumnIndex).SetCellValue(column.ColumnName);
                        newColumnIndex++;
                    }
                }
                using (fout = new FileStream(xlsfile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    // 创建新行并添加数据
                    ISheet sheet = workbook.GetSheet(Data.TabName()) ?? workbook.CreateSheet(Data.TabName());
                    // Header cells go to sheet1, the first sheet, but rows go to the sheet named
                    // Data.TabName(), which is created if missing. Appending starts one row past
                    // that sheet's last used row, so an empty table changes nothing except the
                    // header cells added above.
                    int r = sheet.LastRowNum + 1;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        IRow row = sheet.CreateRow(r + i);
                        foreach (DataColumn column in dt.Columns)
                        {
                            int cellIndex = columnHeaders[column.ColumnName];
                            // Values are looked up by column name, so the DataTable's column order
                            // does not matter here. DBNull fields reach SetCellValueWord as an
                            // empty string through ToString().
                            SetCellValueWord(row.CreateCell(cellIndex), dt.Rows[i][column.ColumnName].ToString(), isnum, isdate);
                        }
                    }
                    // 保存修改
                    workbook.Write(fout);
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog(xlsfile, ex));
            }
        }

        //获取首行标题
        private static List<string> GetExcelColumnNames(ISheet sheet)
        {
            // Returns the texts of the cells present in row 0, in cell order; a null sheet or a
            // missing row 0 gives an empty list. StringCellValue is read from every cell, so
            // header cells are expected to hold text.
            List<string> columnNames = new List<string>();

            if (sheet != null)
            {
                IRow headerRow = sheet.GetRow(0);
                if (headerRow != null)
                {
                    foreach (ICell cell in headerRow.Cells)
                    {
                        columnNames.Add(cell.StringCellValue);
                    }
                }
            }

            return columnNames;
        }
        // 函数：计算多行的最大列数
        public static int GetMaxColumnCount(ISheet sheet, int rowCount)
        {
            // Scans rows 0 to rowCount - 1 and returns the largest LastCellNum, which is one past
            // the last cell index. Example: rows whose last cells sit at indexes 2, 5 and 3 give
            // 6. Missing rows and rows without cells are skipped, and rowCount 0 gives 0.
            int maxColumns = 0;
            try
            {
                for (int row = 0; row < rowCount; row++)
                {
                    IRow currentRow = sheet.GetRow(row);
                    if (currentRow != null)
                    {
                        int lastCell = currentRow.LastCellNum;
                        if (lastCell > maxColumns)
                        {
                            maxColumns = lastCell;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return maxColumns;
        }

        /// <summary>   
        /// 将excel中的数据导入到DataTable中    
        /// </summary>    
        /// <param name="pathString"></param>    
        /// <param name="sheetName"></param>    
        /// <returns></returns>    
        public static System.Data.DataTable ExcelToTableForXLSX(string pathString, string sheetName, int rowsint, bool isjiegou = false, string colname = "")
        {
            // Loads one sheet into a DataTable in three steps. GetHeaderRow picks the header row,
            // WriteColumnNamesToDataTable adds one column per sheet column up to the widest row,
            // and ReadExcelData copies the rows. A null sheetName uses the first sheet. A named
            // sheet that does not exist returns an empty table with no columns.
            Dictionary<string, string> dicfilename = Getfilename(pathString);
            System.Data.DataTable dataTable = new System.Data.DataTable();
            IWorkbook workbook = null;
            try
            {
                ISheet sheet;
                Stream fs = Pic.FileToStream(pathString);
                // The format is chosen by substring. A path containing ".xlsx" is read as XSSF,
                // otherwise one containing ".xls" is read as HSSF; matching is case-sensitive. A
                // path with neither leaves workbook null and ends in the catch with the empty
                // table.
                if (pathString.IndexOf(".xlsx") > 0)
                    workbook = new XSSFWorkbook(fs);
                else if (pathString.IndexOf(".xls") > 0)
                    workbook = new HSSFWorkbook(fs);
                if (sheetName != null)
                {
                    sheet = workbook.GetSheet(sheetName);
                    if (sheet == null) return dataTable;
                }
                else
                {
                    sheet = workbook.GetSheetAt(0);
                }
                // PhysicalNumberOfRows counts the defined rows, so 0 keeps rowcount at 0 for an
                // empty sheet. Otherwise LastRowNum + 1 covers every index up to the last row,
                // gaps included. Example: rows defined at 0, 3 and 9 give rowcount 10.
                int rowcount = sheet.PhysicalNumberOfRows == 0 ? 0 : sheet.LastRowNum + 1;
                int maxColumnCount = GetMaxColumnCount(sheet, rowcount);
                // headerRowIndex is -1 when no row qualifies; WriteColumnNamesToDataTable then
                // generates the column names instead of reading them.
                int headerRowIndex = GetHeaderRow(sheet, rowsint, isjiegou, colname);
                dataTable = WriteColumnNamesToDataTable(sheet, dataTable, headerRowIndex, maxColumnCount);
                dataTable = ReadExcelData(dataTable, sheet, pathString, isjiegou, headerRowIndex, rowcount, maxColumnCount);
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return dataTable;
        }

        //写入表头
        public static System.Data.DataTable WriteColumnNamesToDataTable(ISheet sheet, System.Data.DataTable dt, int row_start, int maxColumnCount, Dictionary<string, string> dicdata = null)
        {
            // Adds maxColumnCount columns named from header row row_start, then one column for
            // each dicdata key not present yet. A blank header cell is named after the nearest
            // text to its left plus a counter: Name, blank, blank, Age gives Name, Name1, Name2,
            // Age. Blanks before the first title keep an empty name. With row_start -1, every
            // column gets a fixed prefix followed by its index.
            try
            {
                IRow row1st = sheet.GetRow(row_start);
                // 添加列名
                string lastValidName = null;
                int replaceCount = 1; // 替换计数器
                for (int j = 0; j < maxColumnCount; j++)
                {
                    string name = string.Empty;
                    if (row_start == -1)
                    {
                        name="新建列名"+j.ToString();
                    }
                    else
                    {
                        // row1st is null when the header index points at a missing row. GetCell
                        // then throws, and the catch ends the loop with the columns added so far.
                        ICell cell1st = row1st.GetCell(j);
                        if (cell1st != null)
                        {
                            if (cell1st.CellType == CellType.String)
                            {
                                name = cell1st.StringCellValue?.Trim();
                                // Trimming happens first, then line breaks and every Unicode
                                // punctuation character are removed. "Total." becomes "Total", and
                                // a name made only of punctuation becomes empty and is treated as
                                // blank.
                                name = Regex.Replace(name, @"[\r\n\p{P}]", ""); //只能保留文字和数字
                            }
                            else if (cell1st.CellType == CellType.Numeric)
                            {
                                // Numeric headers are written in scientific form with up to ten
                                // decimals: 2023 becomes "2.023E+3" and 5 becomes "5E+0".
                                name = cell1st.NumericCellValue.ToString("0.##########E+0");
                            }
                        }
                    }
                    // Formula, boolean, blank and error header cells also arrive here with an
                    // empty name and are filled from the last valid name.
                    if (string.IsNullOrEmpty(name))
                    {
                        if (!string.IsNullOrEmpty(lastValidName))
                        {
                            name = lastValidName + replaceCount.ToString();
                            replaceCount++;
                        }
                    }
                    else
                    {
                        lastValidName = name;
                        replaceCount = 1;
                    }
                    // Clashing names get the column index appended, so two headers both named
                    // Score at indexes 1 and 4 become Score and Score4.
                    AddColumnToDataTable(dt, name, j);
                }
                //table新建列
                if (dicdata != null)
                {
                    foreach (KeyValuePair<string, string> row in dicdata)
                    {
                        if (!dt.Columns.Contains(row.Key))
                        {
                            dt.Columns.Add(row.Key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return dt;
        }

        //读取表内容
        public static System.Data.DataTable ReadExcelData(System.Data.DataTable dt, ISheet sheet, string pathString, bool isjiegou, int row_start, int rowcount, int maxColumnCount, Dictionary<string, string> dicdata = null)
        {
            // Adds one DataRow for each sheet row from nstart to rowcount - 1. A missing row still
            // adds a row, with DBNull in every field. Only isjiegou skips the header: nstart
            // becomes row_start + 1, which is 0 when row_start is -1. Without isjiegou reading
            // starts at row 0, so title and header rows become data too. dicdata, when given,
            // writes the same constant values into its columns on every row.
            try
            {
                DataRow dataRow;
                // 读取数据
                int nstart = 0;
                if (isjiegou)
                {
                    nstart = row_start + 1;
                }
                object value = null;
                for (int i = nstart; i < rowcount; i++)
                {
                    dataRow = dt.NewRow();
                    IRow row = sheet.GetRow(i);
                    for (int j = 0; j < maxColumnCount; j++)
                    {
                        if (row != null && row.GetCell(j) != null)
                        {
                            ICell cell = row.GetCell(j);
                            // The file kind is again decided by a ".xlsx" substring. Other paths
                            // pass the cell as the general ICell argument, which reads the same
                            // cell types.
                            if (pathString.IndexOf(".xlsx") > 0)
                            {
                                value = GetValueTypeForXLSX(cell as XSSFCell);
                            }
                            else
                            {
                                value = GetValueTypeForXLSX(cellxls: cell);
                            }
                            // Null results (blank, error, or a formula with another result type)
                            // and empty strings are not assigned, so those fields stay DBNull. The
                            // columns were added by name only and are string columns, so numbers
                            // and booleans are stored as text.
                            if (value != null && value.ToString() != "")
                            {
                                dataRow[j] = value;
                            }
                        }
                    }
                    //table新建列且写入
                    if (dicdata != null)
                    {
                        foreach (KeyValuePair<string, string> pair in dicdata)
                        {
                            dataRow[pair.Key] = pair.Value;
                        }
                    }
                    dt.Rows.Add(dataRow);
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return dt;
        }

        /// <summary>
        /// 获取文件名定位
        /// </summary>
        /// <param name="pathString"></param>
        /// <returns></returns>
        public static Dictionary<string, string> Getfilename(string pathString)
        {
            // Extracts three fields from the file name without extension and returns them,
            // together with the name itself, under fixed keys. The type becomes 调剂 when the name
            // contains that word, otherwise 未知. The year is the first four digits followed by 年,
            // kept with the 年. The school is the text before the first hyphen, matched lazily, so
            // "A-B-C" yields "A". Fields with no match keep their defaults: empty school and 未知
            // year.
            string schoolname = "";
            string year = "未知";
            string tiaoji = "未知";
            string filename = Path.GetFileNameWithoutExtension(pathString);
            if (filename.Contains("调剂"))
            {
                tiaoji = "调剂";
            }
            string pattern0 = @"\d{4}年";
            Match match0 = Regex.Match(filename, pattern0);
            if (match0.Success)
            {
                year = match0.Value;
            }
            string pattern = @"^(.+?)-";
            Regex regex = new Regex(pattern);
            Match match = regex.Match(filename);
            if (match.Success)
            {
                schoolname = match.Groups[1].Value;
            }
            // The keys are fixed column labels; a caller can pass this map as dicdata to
            // WriteColumnNamesToDataTable and ReadExcelData to add them as constant columns.
            Dictionary<string, string> dic = new Dictionary<string, string>
        {
            {"录取学校（取）",schoolname},
            {"录取年份（取）",year},
            {"录取类型（取）",tiaoji},
            {"文件名称",filename},
        };
            return dic;
        }

        /// <summary>   
        /// 向DataTable中添加列    
        /// </summary>    
        /// <param name="dt"></param>    
        /// <param name="colname"></param>    
        public static System.Data.DataTable AddColumnToDataTable(System.Data.DataTable dt, string colname, int i)
        {
            // Adds colname, or colname followed by i when the plain name is already taken. The
            // suffixed name is not checked again, so if it also exists, Columns.Add throws and the
            // exception goes to the caller's catch.
            if (!dt.Columns.Contains(colname))
            {
                dt.Columns.Add(colname);
            }
            else
            {
                string colnamei = colname + i.ToString();
                dt.Columns.Add(colnamei);
            }
            return dt;
        }

        //判断起始行
        public static int GetHeaderRow(ISheet sheet, int rowsint, bool isjiegou, string colname = "")
        {
            // Finds the header row index. If isjiegou is set and rowsint is positive, rowsint is
            // returned as given. Otherwise the first row with at least two non-blank text cells
            // wins; when colname is non-empty, one of those cells must also contain colname after
            // punctuation and line breaks are stripped. Example: a title row with one merged text
            // cell is skipped and a row Name, Age, Score is chosen. -1 means no row qualified.
            int dbegin = -1;
            try
            {
                if (rowsint > 0 & isjiegou)
                {
                    return rowsint;
                }
                if (sheet != null)
                {
                    // Rows are scanned from the top and the loop breaks on the first match, so a
                    // header repeated lower in the sheet is never chosen.
                    for (int rowIndex = 0; rowIndex <= sheet.LastRowNum; rowIndex++)
                    {
                        IRow row = sheet.GetRow(rowIndex);
                        if (row != null)
                        {
                            int columnNum = 0;
                            bool flag_colname = false;
                            foreach (ICell cell in row.Cells)
                            {
                                if (cell != null)
                                {
                                    // Only cells of string type count. Numeric cells, formulas
                                    // (even those with text results) and blanks neither raise
                                    // columnNum nor satisfy colname.
                                    if (cell.CellType == CellType.String && !string.IsNullOrWhiteSpace(cell.StringCellValue))
                                    {
                                        string cell_key = Regex.Replace(cell.StringCellValue, @"[\r\n\p{P}]", ""); //只能保留文字和数字，删除所有符号、回车键
                                        if (colname != "")
                                        {
                                            if (cell_key.Contains(colname))
                                            {
                                                flag_colname = true;
                                            }
                                        }
                                        else
                                        {
                                            flag_colname = true;
                                        }
                                        columnNum++;
                                    }
                                }
                            }
                            if (flag_colname && columnNum >= 2)
                            {
                                dbegin = rowIndex;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return dbegin;
        }

        /// <summary>
        /// 获取excel中的数据类型
        /// </summary>
        /// <param name="cellxlsx"></param>
        /// <param name="cellxls"></param>
        /// <returns></returns>
        public static object GetValueTypeForXLSX(XSSFCell cellxlsx = null, ICell cellxls = null)
        {
            // Returns the cell's value as a string, double or bool, using the cached result for
            // formulas; blank, error and other types give null. The xlsx argument is checked
            // first, so a call with both uses the xlsx cell, and a call with neither returns null.
            // Date cells come back as their numeric serial value, not as a DateTime.
            if (cellxlsx != null)
            {
                switch (cellxlsx.CellType)
                {
                    case CellType.String:
                        return cellxlsx.StringCellValue;
                    case CellType.Numeric:
                        return cellxlsx.NumericCellValue;
                    case CellType.Boolean:
                        return cellxlsx.BooleanCellValue;
                    case CellType.Formula:
                        // Formulas are not recalculated; the value is the result stored in the
                        // file when it was last saved.
                        switch (cellxlsx.CachedFormulaResultType)
                        {
                            case CellType.String:
                                return cellxlsx.StringCellValue;
                            case CellType.Numeric:
                                return cellxlsx.NumericCellValue;
                            case CellType.Boolean:
                                return cellxlsx.BooleanCellValue;
                            default:
                                return null;
                        }
                    default:
                        return null;
                }
            }
            if (cellxls != null)
            {
                switch (cellxls.CellType)
                {
                    case CellType.String:
                        return cellxls.StringCellValue;
                    case CellType.Numeric:
                        return cellxls.NumericCellValue;
                    case CellType.Boolean:
                        return cellxls.BooleanCellValue;
                    case CellType.Formula:
                        switch (cellxls.CachedFormulaResultType)
                        {
                            case CellType.String:
                                return cellxls.StringCellValue;
                            case CellType.Numeric:
                                return cellxls.NumericCellValue;
                            case CellType.Boolean:
                                return cellxls.BooleanCellValue;
                            default:
                                return null;
                        }
                    default:
                        return null;
                }
            }
            return null;
        }

        //写数据内容
        public static ICell SetCellValueWord(ICell cell, string words, bool isnum, bool isdate)
        {
            // Writes text into a cell and returns the same cell. With isdate, text that Min.IsDate
            // accepts is parsed and written back through DateTime.ToString(), so the cell holds
            // text in the current culture's format rather than an Excel date. Text that
            // Min.IsNumber accepts becomes numeric. Everything else, including a null that is
            // turned into an empty string, is written as text.
            try
            {
                if (words == null)
                {
                    cell.SetCellValue(string.Empty);
                    return cell;
                }
                if (isdate && Min.IsDate(words))
                {
                    DateTime d = DateTime.Parse(words);
                    cell.SetCellValue(d.ToString());
                }
                else if (Min.IsNumber(words))
                {
                    double num = Convert.ToDouble(words);
                    int length = words.Length;
                    if (length > 15)
                    {
                        // Numeric text longer than 15 characters stays text because a double keeps
                        // only about 15 to 17 significant digits. "123456789012345678" stays text;
                        // so does "-12345678901234.5", since the sign and the point count toward
                        // the 17 characters. "3.14" becomes the number 3.14.
                        cell.SetCellValue(words);
                    }
                    else
                    {
                        cell.SetCellValue(num);
                    }
                }
                else
                {
                    cell.SetCellValue(words);
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("words:" + words, ex));
            }
            return cell;
        }

        /// <summary>
        /// 设置字体样式
        /// </summary>
        /// <param name="xlsfile"></param>
        /// <param name="cell"></param>
        /// <param name="type"></param>
        public static void SetHSSFWorkbookStyle(IWorkbook xlsfile, ICell cell, string type, bool isOutline)
        {
            // Gives the cell a new style with wrapped text, centred across the selection
            // horizontally and centred vertically. Type "wordmsn" adds a bold, red, 11-point font.
            // A new style object, and for "wordmsn" a new font, is created on every call, even
            // when the settings are identical.
            ICellStyle cellStyle = xlsfile.CreateCellStyle();
            cellStyle.WrapText = true;
            cellStyle.Alignment = HorizontalAlignment.CenterSelection;
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            if (type == "wordmsn")
            {
                IFont font = xlsfile.CreateFont();
                font.Boldweight = (short)FontBoldWeight.Bold;
                font.Color = HSSFColor.Red.Index;
                font.FontHeightInPoints = 11;
                cellStyle.SetFont(font);
            }
            cell.CellStyle = cellStyle;
        }

        /// <summary>
        /// 设置区域边框
        /// </summary>
        /// <param name="cellRangeAddress"></param>
        /// <param name="sheet"></param>
        /// <param name="wb"></param>
        public static void SetBorder(CellRangeAddress cellRangeAddress, ISheet sheet, IWorkbook wb)
        {
            // Puts a thin border on the four outer edges of the range; RegionUtil applies it to
            // the cells along each edge.
            RegionUtil.SetBorderLeft((int)BorderStyle.Thin, cellRangeAddress, sheet, wb);
            RegionUtil.SetBorderBottom((int)BorderStyle.Thin, cellRangeAddress, sheet, wb);
            RegionUtil.SetBorderRight((int)BorderStyle.Thin, cellRangeAddress, sheet, wb);
            RegionUtil.SetBorderTop((int)BorderStyle.Thin, cellRangeAddress, sheet, wb);
        }

        /// <summary>
        /// Reads jObject[str] as an int, falling back to 0 on every failure. A missing key, a JSON
        /// null, an empty value, or text that int.Parse rejects (such as "3.5" or "12a") all give
        /// 0. The first try guards the indexer, which throws when jObject is not an object; the
        /// second guards the parse.
        /// </summary>
        public static int J0Str2int(JToken jObject, string str)
        {
            string a = "";
            int returnint = 0;
            try
            {
                if (jObject[str] != null)
                {
                    a = jObject[str].ToString();
                }
                else
                {
                    returnint = 0;
                }
            }
            catch
            {
                returnint = 0;
            }
            try
            {
                if (a == "null" || a == "")
                {
                    a = "0";
                }
                returnint = int.Parse(a);
            }
            catch
            {
                returnint = 0;
            }
            return returnint;
        }

        /// <summary>
        /// 定义公共属性
        /// </summary>
        /// <returns></returns>
        public static HSSFWorkbook SetxlsFile()
        {
            // Creates an empty .xls workbook whose document and summary properties are filled from
            // Data; the creation time is set to the current time minus two months. If setting a
            // property throws, the workbook built so far is still returned. Only a failure of the
            // constructor itself returns null.
            HSSFWorkbook hssfworkbook = null;
            DocumentSummaryInformation dsi = null;
            SummaryInformation si = null;
            try
            {
                //创建HSSFWorkbook对象  
                hssfworkbook = new HSSFWorkbook();
                dsi = PropertySetFactory.CreateDocumentSummaryInformation();
                //设置摘要信息  
                dsi.Company = Data.company;
                dsi.Category = Data.sheetname;
                dsi.Manager = Data.sheetname;
                //为excel文档创建文档属性  
                hssfworkbook.DocumentSummaryInformation = dsi;
                //创建一个附加属性集来填充主题和创建信息   
                si = PropertySetFactory.CreateSummaryInformation();
                si.Subject = Data.winTitle;
                si.Title = "PDF/图片/PPT等转为excel、word";
                si.ApplicationName = Data.company;
                si.Author = Data.company;
                si.LastAuthor = Data.company;
                si.Comments = Data.sheetname;
                si.CreateDateTime = DateTime.Now.AddMonths(-2);
                //为Excel设置文档的附加属性  
                hssfworkbook.SummaryInformation = si;
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return hssfworkbook;
        }

        /// <summary>
        /// The .xlsx counterpart: a new XSSFWorkbook with core properties set, most of them to
        /// Data.winTitle. No sheet is created; callers add their own before writing.
        /// </summary>
        public static XSSFWorkbook SetxlsFileX()
        {
            XSSFWorkbook xlsx = null;
            try
            {
                xlsx = new XSSFWorkbook();
                POIXMLProperties props = xlsx.GetProperties();
                // Set document metadata
                props.CoreProperties.Creator = Data.company;
                props.CoreProperties.Created = DateTime.Now;
                props.CoreProperties.Subject = Data.winTitle;
                props.CoreProperties.Keywords = Data.winTitle;
                props.CoreProperties.Identifier = Data.winTitle;
                props.CoreProperties.Description = "PDF/图片/PPT等转为excel、word";
                props.CoreProperties.Title = Data.winTitle;
                props.CoreProperties.Revision = Data.winTitle;
                props.CoreProperties.ContentStatus = Data.winTitle;
                props.CoreProperties.Category = Data.sheetname;
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return xlsx;
        }

        //写入excel
        public static void PushAliJsonData(string alijson, string jsonkey, string excelfile)
        {
            // Builds or extends a workbook from recognition JSON through AliJson2Excel and saves
            // it to excelfile. An empty file name, a file reported open, and JSON containing the
            // exact text "rowcou":0, are refused. That last test is a plain substring match, so
            // the spacing must be exactly that. An existing file has already been loaded into the
            // workbook by AliJson2Excel and is written back over itself.
            if (excelfile == "" || excelfile == null)
            {
                Min.WriteLog("PushAliJsonData文件名生成失败");
                Min.InfoMsn("文件名生成失败!");
                return;
            }
            if (FileStatus.FileIsOpen(excelfile) == 1)
            {
                Min.InfoMsn("请先关闭已已打开的文档!");
                return;
            }

            if (alijson.Contains("\"rowcou\":0,"))
            {
                Min.InfoMsn("识别为空，请打开“图片编辑”查看图片是否能看清楚字!");
                return;
            }
            IWorkbook workbook = null;
            FileStream fout = null;
            try
            {
                //注：如果出现写入中被滞留的流需要使用到
                workbook = AliJson2Excel(alijson, jsonkey, excelfile);
                if (!File.Exists(excelfile))
                {
                    // File.OpenWrite creates the file here, because this branch runs only when it
                    // does not exist yet.
                    using (FileStream fs = File.OpenWrite(excelfile))
                    {
                        workbook.Write(fs);
                    }
                }
                else
                {
                    fout = new FileStream(excelfile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    fout.Flush();
                    workbook.Write(fout);
                    fout.Close();
                }
            }
            catch (Exception ex)
            {
                fout?.Close();
                Min.InfoMsn("本地保存文件失败，将重新从官网下载程序后卸载重装或联系jm189.cn解决！");
                Min.OpenUrl(Data.dowmcounturl);
                Min.WriteLog(Min.GetErrLog(excelfile, ex));
            }
        }

        //json转excel
        public static IWorkbook AliJson2Excel(string alijson, string jsonkey, string excelfile)
        {
            // Lays out recognised table cells on the first sheet of excelfile, or on a new sheet
            // of a fresh workbook. jsonObject[jsonkey]["rowarr"] lists row keys, and
            // ["excelarr"][key] holds that row's cells, each with mincol, maxcol, rowsc, words and
            // type. Each cell is written, styled and recorded as a range. SetColumnSizes then
            // merges the ranges and applies borders, widths and heights in one pass.
            IWorkbook workbook = null;
            ISheet sheet = null;
            JObject jsonObject = null;
            JArray rowarr = null;
            Stream xlsfile = null;
            int rowstart = 0;
            int rowend = 0;
            IRow row = null;
            List<int[]> cell_Range = new List<int[]>();
            string extension = Path.GetExtension(excelfile).ToLower();
            try
            {
                // All four flags must be in the cached dictionary; a missing key throws, and the
                // catch returns the workbook without the new rows.
                Dictionary<string, bool> diccacheb = Min.GetCacheLbool();
                bool isnum = diccacheb["isnum"]; //是否转为数值型
                bool isdate = diccacheb["isdate"]; //是否转为数值日期
                bool tabline = diccacheb["tabline"]; //首行是否粗体
                bool isOutline = diccacheb["isOutline"]; //是否添加外边框
                if (File.Exists(excelfile))
                {
                    xlsfile = Pic.FileToStream(excelfile);
                    if (extension == ".xlsx")
                    {
                        workbook = new XSSFWorkbook(xlsfile); //对于.xlsx文件
                    }
                    else
                    {
                        workbook = new HSSFWorkbook(xlsfile); //对于.xls格式的文件
                    }
                    sheet = workbook.GetSheetAt(0);
                    // With an existing file its rows are kept, and the new block starts one row
                    // past the last used one.
                    rowstart = sheet.LastRowNum + 1;
                }
                else
                {
                    if (extension == ".xlsx")
                    {
                        workbook = SetxlsFileX();
                    }
                    else
                    {
                        workbook = SetxlsFile();
                    }
                    sheet = workbook.CreateSheet(Data.TabName());
                }
                // The casts require jsonObject[jsonkey] to be an object with an array under
                // rowarr; any other shape throws into the catch.
                jsonObject = (JObject)JsonConvert.DeserializeObject(alijson);
                rowarr = (JArray)jsonObject[jsonkey]["rowarr"];
                int colWidth = 0;
                for (int i = 0; i < rowarr.Count; i++)
                {
                    string rowarok = rowarr[i].ToString();
                    // JSON row keys are 1-based. With rowstart 10, key "1" lands at index 10 and
                    // key "3" at 12; for a new file rowstart is 0, so key "1" is row 0.
                    int row_k = Min.Str2int(rowarok) - 1 + rowstart;
                    JArray rowArray = (JArray)jsonObject[jsonkey]["excelarr"][rowarok];
                    row = sheet.CreateRow(row_k);
                    foreach (JToken row_v in rowArray)
                    {
                        int mincol = J0Str2int(row_v, "mincol");
                        int numm_kh = J0Str2int(row_v, "rowsc");
                        // rowsc is the number of extra rows the cell spans: 0 gives a one-row
                        // cell, and 2 covers row_k to row_k + 2.
                        rowend = row_k + numm_kh;
                        int maxcol = J0Str2int(row_v, "maxcol");

                        ICell cell = row.CreateCell(mincol);
                        string words = row_v["words"].ToString();
                        // The verbatim string @"\n" is the two characters backslash and n, not a
                        // line break. Those escape sequences are removed, while real line breaks
                        // stay and are counted below.
                        words = words.Replace(@"\n", ""); //清空这些特殊符号
                        string[] lines = words.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                        int newlineCount = lines.Length; //计算换行符的数量
                        // Width uses the longest line split on '\n' only, capped at 50 characters;
                        // height uses the number of lines from the split on all three break forms.
                        int longestLineLength = GetLongestLineLength(words); //获取最长行的长度
                        string type = row_v["type"].ToString();
                        int[] wh = CalculateLayout(newlineCount, longestLineLength);
                        int wheight = wh[0];
                        colWidth = wh[1];
                        // CalculateLayout caps the height at 30000, so the value always fits in a
                        // short (maximum 32767).
                        short wheightsl = short.Parse(wheight.ToString());
                        cell = SetCellValueWord(cell, words, isnum, isdate);
                        // The last row of a vertical span is created if missing, so the merged
                        // range and its borders have a row to attach to.
                        if (sheet.GetRow(rowend) == null)
                        {
                            sheet.CreateRow(rowend);
                        }
                        SetHSSFWorkbookStyle(workbook, cell, type, isOutline);
                        // Range record layout read by SetColumnSizes: first row, last row, first
                        // column, last column, width, rowsc, height.
                        cell_Range.Add(new int[] { row_k, rowend, mincol, maxcol, colWidth, numm_kh, wheightsl });
                    }
                }
                SetColumnSizes(sheet, cell_Range, isOutline, workbook, row);
            }
            catch (Exception ex)
            {
                // On any failure the user is told to choose xlsx output, and the workbook built so
                // far is returned; PushAliJsonData then writes it.
                string errmsn = "写入出错，请将在“输出格式”下拉中选择“xlsx”";
                Min.InfoMsn(errmsn);
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog(errmsn, ex));
            }
            return workbook;
        }

        //文字换行提取
        public static int GetLongestLineLength(string str)
        {
            // Returns the length of the longest '\n'-separated line, capped at 50; null or empty
            // text gives 10. A '\r' left at a line end by "\r\n" counts as one character. Example:
            // two lines of 2 and 6 characters give 6.
            if (string.IsNullOrEmpty(str))
            {
                return 10;
            }
            string[] lines = str.Split(new[] { '\n' }, StringSplitOptions.None);
            int maxlength = 0;
            foreach (string line in lines)
            {
                int length = line.Length;
                if (length > maxlength) maxlength = length;
            }
            if (maxlength > 50)
            {
                maxlength = 50;
            }
            return maxlength;
        }

        /// <summary>
        /// A value key for a cell position, equal when both coordinates match. The hash multiplies
        /// Row by 397 before the XOR with Col, because multiplication binds tighter. (1,0) and
        /// (0,1) therefore hash to 397 and 1 instead of colliding.
        /// </summary>
        private struct CellAddress : IEquatable<CellAddress>
        {
            public readonly int Row;
            public readonly int Col;

            public CellAddress(int row, int col)
            {
                Row = row;
                Col = col;
            }
            public override bool Equals(object obj) =>
            obj is CellAddress other && Equals(other);

            public bool Equals(CellAddress other) =>
                Row == other.Row && Col == other.Col;

            public override int GetHashCode() =>
                Row * 397 ^ Col;
        }

        // 合并同类项并调整列宽
        public static void SetColumnSizes(ISheet sheet, List<int[]> list, bool isOutline, IWorkbook xlsfile, IRow row)
        {
            // Applies every range record from AliJson2Excel: a border and merge for each range,
            // then sizes for each column and row. Where ranges share a column or row, the largest
            // value wins. Ranges over columns 0-1 at width 2560 and over column 1 at 3500 give
            // column 0 width 2560 and column 1 width 3500. Heights apply to every row of a span,
            // so a three-row block at 675 gives three rows of 675 twips each.
            Dictionary<int, int> columnWidthMap = new Dictionary<int, int>();
            Dictionary<int, short> rowHeightMap = new Dictionary<int, short>();
            foreach (var item in list)
            {
                int rowStart = item[0];
                int endr = item[1];
                int startCol = item[2];
                int endCol = item[3];
                int colWidth = item[4];
                // Index 6 holds the height already converted to short in AliJson2Excel; the span
                // itself comes from indexes 0 and 1.
                short wheightsl = short.Parse(item[6].ToString());
                // 更新列宽映射
                for (int col = startCol; col <= endCol; col++)
                {
                    if (!columnWidthMap.ContainsKey(col))
                    {
                        columnWidthMap[col] = 0; // 初始化列宽
                    }
                    columnWidthMap[col] = Math.Max(columnWidthMap[col], colWidth); // 更新为最大宽度
                }
                // 更新行高映射
                for (int rowIndex = rowStart; rowIndex <= endr; rowIndex++)
                {
                    if (!rowHeightMap.ContainsKey(rowIndex))
                    {
                        rowHeightMap[rowIndex] = 0; // 初始化高度
                    }
                    rowHeightMap[rowIndex] = Math.Max(rowHeightMap[rowIndex], wheightsl); // 更新为最大高度
                }
                CellRangeAddress cellRangeAddress = new CellRangeAddress(rowStart, endr, startCol, endCol);
                if (isOutline)
                {
                    RegionUtil.SetBorderLeft((int)BorderStyle.Thin, cellRangeAddress, sheet, xlsfile);
                    RegionUtil.SetBorderBottom((int)BorderStyle.Thin, cellRangeAddress, sheet, xlsfile);
                    RegionUtil.SetBorderRight((int)BorderStyle.Thin, cellRangeAddress, sheet, xlsfile);
                    RegionUtil.SetBorderTop((int)BorderStyle.Thin, cellRangeAddress, sheet, xlsfile);
                }
                // NumberOfCells is rows times columns, so a one-cell range gets its border but is
                // not merged.
                if (cellRangeAddress.NumberOfCells > 1) //单个单元格不合并
                {
                    sheet.AddMergedRegion(cellRangeAddress);
                }
            }
            // 设置行高
            foreach (var entry in rowHeightMap)
            {
                // Rows in the height map, such as the inner rows of a span, may not exist yet, so
                // they are created before the height is set.
                row = sheet.GetRow(entry.Key) ?? sheet.CreateRow(entry.Key);
                row.Height = entry.Value;
            }
            // 设置列宽
            foreach (var entry in columnWidthMap)
            {
                sheet.SetColumnWidth(entry.Key, entry.Value);
            }
        }

        // 计算单元格的高和宽
        public static int[] CalculateLayout(int newlineCount, int longestLineLength)
        {
            // Converts text size into {height, width} in NPOI units. Width is 70 per character in
            // 1/256-character column units, clamped to 2560..55600 (10 to about 217 characters).
            // Height is 225 twips (11.25 points) per line, clamped to 360..30000. Example: 3 lines
            // with a longest line of 20 characters give height 675 and width 1400, which is raised
            // to 2560. GetLongestLineLength returns at most 50, so width from that caller tops out
            // at 3500.
            int height;
            int width = longestLineLength * 70;
            width = Math.Max(2560, Math.Min(width, 55600));
            height = newlineCount * 15 * 15;
            height = Math.Max(360, Math.Min(height, 30000));
            return new[] { height, width };
        }

        /// <summary>
        /// excel写入jsondata
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="josnstr"></param>
        /// <param name="jsonkey"></param>
        public static void ImportCardExcel(string filename, string josnstr, string jsonkey)
        {
            // Writes form JSON as records under a header row. Unless jsonObject["narr"] reads
            // "True" (a JSON true converts to that string), jsonObject[jsonkey] is an array of
            // objects. That array is flattened into one record, later keys overwriting earlier
            // ones, and InTitelsData1 writes it as one row. When narr is true, InTitelsDataN
            // writes one row for each element of jsonObject[jsonkey].
            if (FileStatus.FileIsOpen(filename) == 1)
            {
                Min.InfoMsn("请先关闭已已打开的文档!");
                return;
            }
            IWorkbook xlsfilex = null;
            ISheet sheet = null;
            string isflag = "";
            string extension = Path.GetExtension(filename).ToLower();
            try
            {
                if (extension == ".xlsx")
                {
                    xlsfilex = SetxlsFileX();
                }
                else
                {
                    xlsfilex = SetxlsFile();
                }
                JObject jsonObject = (JObject)JsonConvert.DeserializeObject(josnstr);
                JObject newjson = new JObject();
                JArray jcols = null;
                // narr is looked up by name first, so a missing property leaves isflag empty and
                // selects the single-record path.
                if (jsonObject.Properties().Any(p => p.Name == "narr"))
                {
                    isflag = jsonObject["narr"].ToString();
                }
                if (isflag != "True")
                {
                    jcols = (JArray)jsonObject[jsonkey];
                    foreach (JObject jcol in jcols)
                    {
                        foreach (JProperty property in jcol.Properties())
                        {
                            string value = property.Value.ToString();
                            // Values that are not Base64 are URL-decoded as UTF-8, so "a%20b"
                            // becomes "a b" and a '+' also becomes a space. Base64 values, which
                            // may contain '+', are kept as they are.
                            if (!Min.IsBase64Formatted(value))
                            {
                                value = System.Web.HttpUtility.UrlDecode(value, Encoding.UTF8);
                            }
                            if (newjson[property.Name] == null)
                            {
                                newjson.Add(property.Name, value);
                            }
                            else
                            {
                                newjson[property.Name] = value;
                            }
                        }
                    }
                }
                if (File.Exists(filename))
                {
                    int rowstart = 0;
                    Dictionary<int, int> rowsnum = new Dictionary<int, int>();
                    // GetExcelBowidCount reopens the file and returns one entry mapping the loaded
                    // workbook to {last row index of sheet 0: 0}. The loops only unpack that
                    // entry, so the file's content replaces the pre-built workbook.
                    Dictionary<IWorkbook, Dictionary<int, int>> sheetsarr = GetExcelBowidCount(filename);
                    foreach (KeyValuePair<IWorkbook, Dictionary<int, int>> pair in sheetsarr)
                    {
                        xlsfilex = pair.Key;
                        rowsnum = pair.Value;
                        foreach (KeyValuePair<int, int> pairr in rowsnum)
                        {
                            rowstart = pairr.Key;
                        }
                    }
                    sheet = xlsfilex.GetSheetAt(0);
                    // rowstart is the last used row index, and the writers put the new row at
                    // rowstart + 1. If the sheet holds only its header, rowstart is 0 and the
                    // writers treat it as new, rebuilding row 0 from the record's keys.
                    if (isflag == "True")
                    {
                        InTitelsDataN(sheet, jsonObject, jsonkey, rowstart, xlsfilex, extension);
                    }
                    else
                    {
                        InTitelsData1(sheet, newjson, Data.sheetname, rowstart, xlsfilex, extension);
                    }
                }
                else
                {
                    // A new file's single sheet is named Data.sheetname. InTitelsData1 compares
                    // its sheetname argument with that same value to know the record is already
                    // flat.
                    sheet = xlsfilex.CreateSheet(Data.sheetname);
                    if (isflag == "True")
                    {
                        InTitelsDataN(sheet, jsonObject, jsonkey, 0, xlsfilex, extension);
                    }
                    else
                    {
                        InTitelsData1(sheet, newjson, Data.sheetname, 0, xlsfilex, extension);
                    }
                }
                //注：如果出现写入中被滞留的流需要使用到
                using (FileStream fs = File.OpenWrite(filename))
                {
                    xlsfilex.Write(fs);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Min.InfoMsn("保存为excel异常!");
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        //判断图片/base64/字符串等写入单元格
        public static void InExcelBase64orWord(string base64orWord, IWorkbook iworkbook, ISheet sheet, IRow row, string extension, int colid1)
        {
            // Writes one value into column colid1 of row. Base64 text becomes an embedded picture
            // while the cell itself stays empty. Numeric text becomes a number unless it is longer
            // than 15 characters, anything else is written as text, and null gives an empty string
            // cell.
            try
            {
                ICell cell = row.CreateCell(colid1);
                if (base64orWord == null)
                {
                    cell.SetCellValue(string.Empty);
                    return;
                }
                if (Min.IsBase64Formatted(base64orWord))
                {
                    // The bytes are registered as PNG in .xlsx and as JPEG in .xls; only the .xls
                    // placement also receives the row so it can set its height.
                    if (extension == ".xlsx")
                    {
                        InBase64ToJpgXlsx(base64orWord, iworkbook, sheet, colid1);
                    }
                    else
                    {
                        InBase64ToJpgXls(base64orWord, iworkbook, sheet, row, colid1);
                    }
                }
                else
                {
                    if (Min.IsNumber(base64orWord))
                    {
                        double num = Convert.ToDouble(base64orWord);
                        int length = base64orWord.Length;
                        if (length > 15)
                        {
                            cell.SetCellValue(base64orWord);
                        }
                        else
                        {
                            cell.SetCellValue(num);
                        }
                    }
                    else
                    {
                        cell.SetCellValue(base64orWord);
                    }
                }
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        //json数组输出excel
        public static void InTitelsData1(ISheet sheet, JObject json1, string sheetname = "fpword", int baseRow = 0, IWorkbook iworkbook = null, string extension = "")
        {
            //这里要先判断原excel有无数据
            int rowCount = 0;
            // Writes one record as a row under a header. When sheetname equals Data.sheetname,
            // json1 is the record itself; otherwise the record is json1[sheetname], for example
            // json1["fpword"]. A baseRow below 1 means a fresh sheet: row 0 is created, the header
            // is taken from the record's keys, and the data goes to row 1. Otherwise the header is
            // read from row 0 and the record goes to baseRow + 1, with InExcelWord adding columns
            // for unknown keys.
            IRow row = null;
            IRow row1 = null;
            int getexcelColcount = 0;
            Dictionary<int, Dictionary<int, string>> getExcelTitle = new Dictionary<int, Dictionary<int, string>>();
            HashSet<string> getTitArr = new HashSet<string>();
            JObject row_json = null;
            try
            {
                if (sheetname == Data.sheetname)
                {
                    row_json = json1;
                }
                else
                {
                    // The cast requires that named property to be a JSON object; anything else
                    // throws into the catch and nothing is written.
                    row_json = (JObject)json1[sheetname];
                }
                if (baseRow < 1)
                {
                    row1 = sheet.CreateRow(0);
                    rowCount = 1;
                    //获取标题和列
                    getExcelTitle = GetTitleStrArr(rowJob: row_json);
                    // The outer key of the title map is a column count. First() needs the map to
                    // have an entry, so an existing sheet without a row 0 ends in the catch.
                    getexcelColcount = getExcelTitle.Keys.First() - 1;
                    getTitArr = DictToHashSet(getExcelTitle);
                }
                else
                {
                    row1 = sheet.GetRow(0);
                    rowCount = baseRow + 1;
                    getExcelTitle = GetExcelTitle(sheet);
                    getexcelColcount = getExcelTitle.Keys.First() - 1;
                    getTitArr = DictToHashSet(getExcelTitle);
                }
                row = sheet.CreateRow(rowCount);
                //开始写入excel，判断表头名字是否在已有记录中
                InExcelWord(sheet: sheet, extension: extension, iworkbook: iworkbook, rowtitle: row1, row: row, baseRow: baseRow, cellarr: row_json, gettitarr: getTitArr, getexcelColcount: getexcelColcount);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Min.InfoMsn("json转数组异常!");
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// 多行记录多列标题的追加写入excel
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="arr"></param>
        /// <param name="sheetname"></param>
        /// <param name="baseRow"></param>
        /// <param name="iworkbook"></param>
        /// <param name="extension"></param>
        public static void InTitelsDataN(ISheet sheet, JObject arr, string sheetname = "goods", int baseRow = 0, IWorkbook iworkbook = null, string extension = "")
        {
            // Writes each element of arr[sheetname] as its own row. On a fresh sheet the header is
            // the union of keys across all elements, in first-seen order, and rows go to 1, 2, 3
            // and so on. On an existing sheet the header comes from row 0 and rows go to baseRow +
            // 1 + i. Example: baseRow 7 with three elements fills rows 8, 9 and 10.
            int rowCount = 0;
            int getexcelColcount = 0;
            IRow rowtitle = null;
            IRow row = null;
            Dictionary<int, Dictionary<int, string>> getExcelTitle = new Dictionary<int, Dictionary<int, string>>();
            HashSet<string> getTitArr = new HashSet<string>();
            try
            {
                // arr[sheetname] must be a JSON array, such as the "goods" list; any other shape
                // throws into the catch and no row is written.
                JArray goodsArray = (JArray)arr[sheetname];
                if (baseRow > 0)
                {
                    getExcelTitle = GetExcelTitle(sheet);
                    getexcelColcount = getExcelTitle.Keys.First() - 1;
                    getTitArr = DictToHashSet(getExcelTitle);
                }
                else
                {
                    getExcelTitle = GetTitleStrArr(rowarr: goodsArray);
                    getexcelColcount = getExcelTitle.Keys.First() - 1;
                    getTitArr = DictToHashSet(getExcelTitle);
                }
                for (int i = 0; i < goodsArray.Count; i++)
                {
                    string row_v = goodsArray[i].ToString();
                    // Each element is reparsed from its JSON text into a JObject, so every element
                    // has to be an object.
                    JObject row_json = (JObject)JsonConvert.DeserializeObject(row_v);
                    if (baseRow < 1)
                    {
                        // On a fresh sheet, row 0 is recreated on every pass and InExcelWord
                        // writes the whole header again from getTitArr, so the header is the same
                        // after each element.
                        rowtitle = sheet.CreateRow(0);
                        rowCount = i + 1;
                    }
                    else
                    {
                        rowtitle = sheet.GetRow(0);
                        rowCount = baseRow + 1 + i;
                    }
                    row = sheet.CreateRow(rowCount);
                    //开始写入excel，判断表头名字是否在已有记录中
                    InExcelWord(sheet: sheet, extension: extension, iworkbook: iworkbook, rowtitle: rowtitle, row: row, baseRow: baseRow, cellarr: row_json, gettitarr: getTitArr, getexcelColcount: getexcelColcount);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        //开始写入excel，判断表头名字是否在已有记录中 
        public static void InExcelWord(JObject cellarr, HashSet<string> gettitarr, IRow rowtitle, IRow row, int baseRow, int getexcelColcount, IWorkbook iworkbook = null, ISheet sheet = null, string extension = "")
        {
            // Fills row from the record cellarr, putting each value under the header cell whose
            // text equals its key. On a fresh sheet (baseRow < 1) it first writes gettitarr as the
            // header, so every key finds a column. On an existing sheet an unknown key becomes a
            // new header cell and is added to gettitarr, so later rows reuse that column. A key
            // that matches several header cells is written to each of them.
            string rowexporttitle = "";
            string rowwords = "";
            try
            {
                int colTitIdN = 0;
                //写标题
                if (baseRow < 1)
                {
                    foreach (string rowtit in gettitarr)
                    {
                        rowtitle.CreateCell(colTitIdN).SetCellValue(rowtit);
                        colTitIdN += 1;
                    }
                }
                //写记录
                foreach (KeyValuePair<string, JToken> row_v in cellarr)
                {
                    rowexporttitle = row_v.Key;
                    rowwords = row_v.Value.ToString();
                    int colid1 = -1; //是否已经存在的列，不存在就追加列
                    // The 照片 field holds crop parameters rather than text; FigureToBase64 turns
                    // them into Base64 image data, which InExcelBase64orWord then embeds.
                    if (rowexporttitle == "照片")
                    {
                        rowwords = FigureToBase64(rowwords);
                    }
                    if (baseRow > 0 && !(gettitarr.Contains(rowexporttitle)))
                    {
                        colTitIdN += 1;
                        // LastCellNum is one past the last cell index, so with titles at columns 0
                        // to 5 the new title goes to column 6.
                        int colid = rowtitle.LastCellNum;
                        rowtitle.CreateCell(colid).SetCellValue(rowexporttitle);
                        gettitarr.Add(rowexporttitle);
                        InExcelBase64orWord(rowwords, iworkbook, sheet, row, extension, colid);
                    }
                    else
                    {
                        foreach (ICell colname in rowtitle.Cells)
                        {
                            if (colname.StringCellValue == rowexporttitle)
                            {
                                colid1 = colname.ColumnIndex;
                                InExcelBase64orWord(rowwords, iworkbook, sheet, row, extension, colid1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        //判断是否为图片/文字 
        public static string FigureToBase64(string figurestr)
        {
            // Expects JSON with x and y as floats and w, h and angle as ints. It passes the
            // rectangle and the image path cached under "upjpgname" to Pic.CutImage, passes that
            // result and angle to Pic.RotateImage, and returns Http2Web.PicBase64 of the final
            // file. A missing key makes a cast throw; InExcelWord catches it, and the rest of that
            // record is left unwritten.
            string upjpg = Cache.GetCache("upjpgname");
            JObject jsonString = JObject.Parse(figurestr);
            float x = (float)jsonString["x"];
            float y = (float)jsonString["y"];
            int w = (int)jsonString["w"];
            int h = (int)jsonString["h"];
            int angle = (int)jsonString["angle"];
            string cutjpgfile = Pic.CutImage(upjpg, x, y, w, h);
            string returnjpgfile = Pic.RotateImage(cutjpgfile, angle);
            return Http2Web.PicBase64(returnjpgfile);
        }

        //单据数据写入EXCEL--e二次调整版
        public static void InBdFpData2ExcelV20(string filename, string josnstr, string jsonkey)
        {
            // Writes one document's JSON to a two-sheet workbook. jsonObject[jsonkey]["fpword"]
            // becomes one row on the first sheet, and each item of jsonObject[jsonkey]["goods"]
            // becomes a row on the second. For an existing file, both sheets' last row indexes are
            // read so each part appends under its own data. A new file gets both sheets created in
            // that order, which the GetSheetAt(0) and GetSheetAt(1) calls rely on.
            if (FileStatus.FileIsOpen(filename) == 1)
            {
                Min.InfoMsn("请先关闭已已打开的文档!");
                return;
            }
            IWorkbook xlsfilex = null;
            ISheet sheet = null;
            ISheet sheet1 = null;
            int rowstart = 0;
            int rowgoodstart = 0;
            string extension = Path.GetExtension(filename).ToLower();
            try
            {
                if (extension == ".xlsx")
                {
                    xlsfilex = SetxlsFileX();
                }
                else
                {
                    xlsfilex = SetxlsFile();
                }
                JObject jsonObject = (JObject)JsonConvert.DeserializeObject(josnstr);
                JObject newjson = (JObject)jsonObject[jsonkey];
                if (File.Exists(filename))
                {
                    Dictionary<int, int> rowsnum = new Dictionary<int, int>();
                    // Passing 0 and 1 makes GetExcelBowidCount also report the last row of the
                    // second sheet; an existing file with only one sheet throws at that lookup and
                    // ends in the catch.
                    Dictionary<IWorkbook, Dictionary<int, int>> sheetsarr = GetExcelBowidCount(filename, 0, 1);
                    foreach (KeyValuePair<IWorkbook, Dictionary<int, int>> pair in sheetsarr)
                    {
                        xlsfilex = pair.Key;
                        rowsnum = pair.Value;
                        foreach (KeyValuePair<int, int> pairr in rowsnum)
                        {
                            rowstart = pairr.Key;
                            rowgoodstart = pairr.Value;
                        }
                    }
                    sheet = xlsfilex.GetSheetAt(0);
                    sheet1 = xlsfilex.GetSheetAt(1);
                    // Both writers fill the same loaded workbook, which is saved once below.
                    InTitelsData1(sheet, newjson, "fpword", rowstart, xlsfilex, extension);
                    InTitelsDataN(sheet1, newjson, "goods", rowgoodstart, xlsfilex, extension);
                }
                else
                {
                    sheet = xlsfilex.CreateSheet("发票信息");
                    sheet1 = xlsfilex.CreateSheet("商品信息");
                    InTitelsData1(sheet, newjson, "fpword", 0, xlsfilex, extension);
                    InTitelsDataN(sheet1, newjson, "goods", 0, xlsfilex, extension);
                }
                //注：如果出现写入中被滞留的流需要使用到
                using (FileStream fs = File.OpenWrite(filename))
                {
                    xlsfilex.Write(fs);
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        //获取第一列标题
        public static Dictionary<int, Dictionary<int, string>> GetExcelTitle(ISheet sheet)
        {
            // Reads row 0 into {LastCellNum: {index: text}}, with one entry for each index up to
            // LastCellNum - 1. Missing cells map to null, and other cells to their ToString()
            // text. A sheet without row 0 returns an empty map.
            Dictionary<int, Dictionary<int, string>> namesarr = new Dictionary<int, Dictionary<int, string>>();
            Dictionary<int, string> column_arr = new Dictionary<int, string>();
            try
            {
                IRow headerRow = sheet.GetRow(0);
                int column1_leg = headerRow?.LastCellNum ?? 0; //覆盖更新列数
                if (headerRow != null)
                {
                    for (int i = 0; i < column1_leg; i++)
                    {
                        ICell cell = headerRow.GetCell(i);
                        string columnName = cell != null ? cell.ToString() : null;
                        column_arr.Add(i, columnName);
                    }
                    // The single outer key is the column count; callers read it with Keys.First()
                    // and subtract 1.
                    namesarr.Add(column1_leg, column_arr);
                }
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return namesarr;
        }

        //获取表格的参数
        public static Dictionary<int, Dictionary<int, string>> GetTitleStrArr(JArray rowarr = null, JObject rowJob = null)
        {
            // Collects header titles from JSON as {maxCount: {0: key, 1: key, ...}}. The inner map
            // holds each distinct key once, numbered in first-seen order, and maxCount is the
            // largest property count of any single record. Example: records {a,b} and {b,c,d} give
            // {3: {0:a, 1:b, 2:c, 3:d}}. An empty array, or no argument at all, leaves maxCount at
            // int.MinValue with no titles.
            Dictionary<int, Dictionary<int, string>> titstrarr = new Dictionary<int, Dictionary<int, string>>();
            Dictionary<int, string> titArr = new Dictionary<int, string>();
            try
            {
                int j = -1;
                string getArrKey = "";
                int maxCount = int.MinValue; // 用于存储最大值
                if (rowarr != null)
                {
                    foreach (JToken rowvalue in rowarr)
                    {
                        int count = rowvalue.Count();
                        if (count > maxCount)
                        {
                            maxCount = count;
                        }
                        JObject rowvalue_arr = (JObject)JsonConvert.DeserializeObject(rowvalue.ToString());
                        foreach (KeyValuePair<string, JToken> row_v in rowvalue_arr)
                        {
                            getArrKey = row_v.Key;
                            if (!titArr.ContainsValue(getArrKey))
                            {
                                j += 1;
                                titArr.Add(j, getArrKey);
                            }
                        }
                    }
                }
                else if (rowJob != null)
                {
                    int count = rowJob.Count;
                    if (count > maxCount)
                    {
                        maxCount = count;
                    }
                    foreach (KeyValuePair<string, JToken> row_v in rowJob)
                    {
                        getArrKey = row_v.Key;
                        if (!titArr.ContainsValue(getArrKey))
                        {
                            j += 1;
                            titArr.Add(j, getArrKey);
                        }
                    }
                }
                titstrarr.Add(maxCount, titArr);
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            return titstrarr;
        }

        //转字段列表
        public static HashSet<string> DictToHashSet(Dictionary<int, Dictionary<int, string>> getExcelTitle)
        {
            // Flattens every title text into one set. Duplicates collapse, and null titles from
            // GetExcelTitle are kept as a single null entry.
            HashSet<string> titles = new HashSet<string>();
            foreach (var dict in getExcelTitle.Values)
            {
                foreach (var value in dict.Values)
                {
                    titles.Add(value);
                }
            }
            return titles;
        }

        //获取excel记录行号和格式
        public static Dictionary<IWorkbook, Dictionary<int, int>> GetExcelBowidCount(string filename, int sheetindex1 = 0, int sheetindex2 = 0)
        {
            // Loads filename and returns one entry mapping the workbook to {last row of
            // sheetindex1: last row of sheetindex2}; the second value is 0 unless sheetindex2 is
            // above 0. A missing file returns null. Callers write into the returned workbook
            // directly. LastRowNum is a 0-based index, so a header plus four data rows gives 4.
            IWorkbook workbook = null;
            Stream xlsfile = null;
            int rowstart = 0;
            int rowgoodstart = 0;
            if (!File.Exists(filename))
            {
                return null;
            }
            xlsfile = Pic.FileToStream(filename);
            string extension = Path.GetExtension(filename).ToLower();
            if (extension == ".xlsx")
            {
                workbook = new XSSFWorkbook(xlsfile); //对于.xlsx文件
            }
            else
            {
                workbook = new HSSFWorkbook(xlsfile); //对于.xls格式的文件
            }
            ISheet sheet = workbook.GetSheetAt(sheetindex1);
            rowstart = sheet.LastRowNum;
            // A sheetindex2 of 0 means no second sheet is read, so sheet 0 cannot be chosen as the
            // second sheet.
            if (sheetindex2 > 0)
            {
                ISheet sheet2 = workbook.GetSheetAt(sheetindex2);
                rowgoodstart = sheet2.LastRowNum;
            }
            Dictionary<IWorkbook, Dictionary<int, int>> sheetsarr = new Dictionary<IWorkbook, Dictionary<int, int>>();
            Dictionary<int, int> rowsnum = new Dictionary<int, int>();
            rowsnum.Add(rowstart, rowgoodstart);
            sheetsarr.Add(workbook, rowsnum);
            return sheetsarr;
        }

        /// <summary>
        /// 图片类：base64转jpg文件
        /// </summary>
        /// <param name="base64Image"></param>
        public static void InBase64ToJpgXls(string base64Image, IWorkbook workbook, ISheet sheet, IRow row, int col1)
        {
            // Decodes the Base64 image into an .xls workbook and anchors it over one cell. The
            // anchor spans columns col1 to col1 + 1 and rows LastRowNum to LastRowNum + 1, or rows
            // 1 to 2 while the last row index is 1 or less. Example: a record just written at
            // index 5 gives an anchor from row 5 to row 6. The row height is set to 1000 twips (50
            // points) to make room for the picture.
            int row1 = 0;
            int row2 = 0;
            int col2 = 0;
            int row12 = 0;
            if (!Min.IsBase64Formatted(base64Image))
            {
                return;
            }
            try
            {
                byte[] getbytebase64 = Convert.FromBase64String(base64Image);
                // AddPicture stores the bytes in the workbook and returns the index that
                // CreatePicture uses to refer to them.
                int pictureIndex = workbook.AddPicture(getbytebase64, PictureType.JPEG);
                IDrawing patriarch = sheet.CreateDrawingPatriarch();
                row.Height = 1000;

                row1 = sheet.LastRowNum;
                if (row1 > 1)
                {
                    row12 = row1;
                    row2 = row1 + 1;
                }
                else
                {
                    row12 = 1;
                    row2 = 2;
                }
                col2 = col1 + 1;
                IClientAnchor anchor = workbook.GetCreationHelper().CreateClientAnchor();
                anchor.Col1 = col1;
                anchor.Col2 = col2;
                anchor.Row1 = row12;
                anchor.Row2 = row2;
                IPicture picture = patriarch.CreatePicture(anchor, pictureIndex);
                picture.Resize(1, 1);
            }
            catch (Exception ex)
            {
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        /// <summary>
        ///图片类：base64转jpg文件
        /// </summary>
        /// <param name="base64Image"></param>
        public static void InBase64ToJpgXlsx(string base64Image, IWorkbook workbook, ISheet sheet, int col1)
        {
            // The .xlsx version of the same placement; it registers the bytes as PNG and leaves
            // the row height unchanged. All four anchor offsets are 0, so the picture starts at
            // the top-left corner of cell (row12, col1) before Resize is applied.
            int row1 = 0;
            int row2 = 0;
            int col2 = 0;
            int row12 = 0;
            if (!Min.IsBase64Formatted(base64Image))
            {
                return;
            }
            try
            {
                byte[] getbytebase64 = Convert.FromBase64String(base64Image);
                int pictureIndex = workbook.AddPicture(getbytebase64, PictureType.PNG);
                XSSFDrawing patriarch = (XSSFDrawing)sheet.CreateDrawingPatriarch();
                row1 = sheet.LastRowNum;
                if (row1 > 1)
                {
                    row12 = row1;
                    row2 = row1 + 1;
                }
                else
                {
                    row12 = 1;
                    row2 = 2;
                }
                col2 = col1 + 1;
                XSSFClientAnchor anchor = new XSSFClientAnchor(0, 0, 0, 0, col1, row12, col2, row2);
                XSSFPicture picture = (XSSFPicture)patriarch.CreatePicture(anchor, pictureIndex);
                picture.Resize(1, 1);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Min.WriteLog(Min.GetErrLog("", ex));
            }
        }

        // 提取第一个sheet的数据到第一个sheet
        public static void MergeExcelFilesStr(OpenFileDialog fileDialog, string outputFilePath, ProgressBar pb, TextBlock tb)
        {
            // Stacks the data of every file selected in fileDialog into one sheet named
            // Data.sheetname of a new .xlsx workbook, then saves it to outputFilePath, replacing
            // any file there. The output is XSSF whatever the extension of outputFilePath.
            // globalRowIndex is shared with ProcessExcelFile through ref, so each file starts
            // right below the previous one. UI updates go through Dispatcher.Invoke, so pb and tb
            // can be updated from a worker thread.
            XSSFWorkbook outputWorkbook = new XSSFWorkbook();
            ISheet outputSheet = outputWorkbook.CreateSheet(Data.sheetname);
            int globalRowIndex = 0;

            try
            {
                // 获取所有Excel文件的路径
                int length = fileDialog.FileNames.Length;

                for (int i = 0; i < length; i++)
                {
                    // Progress is computed before the file is processed, so it shows the share of
                    // files already done. With 4 files the bar shows 0, 25, 50 and 75%, and 100%
                    // only after saving.
                    double progressValue = ((double)i * 100) / length;
                    int progressPercent = (int)progressValue;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pb.Visibility = Visibility.Visible;
                        tb.Visibility = Visibility.Visible;
                        tb.Text = string.Format("正在合并,请稍候...{0}%", progressPercent);
                        pb.Value = progressValue;
                    });
                    string filePath = fileDialog.FileNames[i];
                    ProcessExcelFile(filePath, ref outputWorkbook, ref outputSheet, ref globalRowIndex);
                }

                // 保存输出文件
                using (FileStream fileWriter = new FileStream(outputFilePath, FileMode.Create))
                {
                    outputWorkbook.Write(fileWriter);
                }
                // 合并完成后更新进度
                Application.Current.Dispatcher.Invoke(() =>
                {
                    tb.Text = "合并完成!";
                    pb.Value = 100;
                });
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("合并Excel文件时出错", ex));
            }
            finally
            {
                // 关闭输出Excel文件
                outputWorkbook.Close();
            }
        }

        // 处理单个Excel文件
        private static void ProcessExcelFile(string filePath, ref XSSFWorkbook outputWorkbook, ref ISheet outputSheet, ref int globalRowIndex)
        {
            // Appends the data region of every sheet of one file to outputSheet and advances
            // globalRowIndex by the rows each sheet contributed. The source is always turned into
            // an XSSFWorkbook first, with .xls content converted by ConvertHSSFtoXSSF, so styles
            // are later cloned between two workbooks of the same kind. Only globalRowIndex changes
            // through its ref. A missing file, or any failure while reading, is logged and the
            // file is skipped.
            try
            {
                if (!File.Exists(filePath))
                {
                    Min.WriteLog("文件不存在: " + filePath);
                    return;
                }

                IWorkbook workbook = null;
                string extension = Path.GetExtension(filePath).ToLower();

                try
                {
                    // 通过文件头判断格式
                    byte[] buffer = new byte[8];
                    using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        file.Read(buffer, 0, buffer.Length);
                    }

                    using (Stream stream = File.OpenRead(filePath))
                    {
                        // Excel 2003 (.xls) 文件头为 D0 CF 11 E0
                        if (buffer[0] == 0xD0 && buffer[1] == 0xCF && buffer[2] == 0x11 && buffer[3] == 0xE0)
                        {
                            // 处理 .xls 格式（Excel 2003）
                            workbook = new HSSFWorkbook(stream);
                            workbook = ConvertHSSFtoXSSF((HSSFWorkbook)workbook);
                        }
                        else
                        {
                            // 尝试作为 .xlsx 格式（Excel 2007+）
                            try
                            {
                                workbook = new XSSFWorkbook(stream);
                            }
                            catch (Exception)
                            {
                                // 如果 .xlsx 失败，尝试 .xls 格式
                                stream.Position = 0;
                                // Reached when the XSSF attempt fails; the stream was rewound just
                                // above because that attempt moved its position.
                                workbook = new HSSFWorkbook(stream);
                                workbook = ConvertHSSFtoXSSF((HSSFWorkbook)workbook);
                            }
                        }
                    }

                    // 获取所有excel表名并获得全部sheet信息
                    List<string> sheetnamelist = ExcelSheetNames(filePath);
                    // The sheet names come from ExcelSheetNames, which opens the file a second
                    // time. If it returns null (file reported open or unreadable), this foreach
                    // throws, and the inner catch logs and skips the file.
                    foreach (string shname in sheetnamelist)
                    {
                        // After trailing '$' characters are trimmed, a name that no longer exists
                        // falls back to the first sheet through the null-coalescing lookup.
                        string sheetname = shname.TrimEnd('$');
                        // 获取当前sheet
                        ISheet currentSheet = workbook.GetSheet(sheetname) ?? workbook.GetSheetAt(0);
                        // 检测实际数据区域
                        DataDetectionResult detectionResult = DetectDataRegion(currentSheet);
                        // 处理数据并获取样式缓存
                        Dictionary<short, ICellStyle> styleCache;
                        // dataRows counts every row from the first to the last data row, blank
                        // ones included, so the next sheet starts directly after this block.
                        int dataRows = ProcessSheetData(currentSheet, outputSheet, globalRowIndex, detectionResult, out styleCache);
                        // 处理合并单元格
                        AdjustMergedRegions(currentSheet, outputSheet, globalRowIndex, detectionResult, dataRows);
                        // 更新行计数器
                        globalRowIndex += dataRows;
                    }
                }
                catch (Exception ex)
                {
                    Min.WriteLog("处理文件 " + filePath + " 时出错: " + ex.Message);
                }
                finally
                {
                    workbook?.Close();
                }
            }
            catch (Exception ex)
            {
                Min.WriteLog("访问文件 " + filePath + " 时出错: " + ex.Message);
            }
        }
        // .xls工作簿转为.xlsx工作簿
        private static XSSFWorkbook ConvertHSSFtoXSSF(HSSFWorkbook hssfWorkbook)
        {
            // Copies each .xls sheet into a new .xlsx workbook under the same name. Cell values
            // are copied by type, with formulas as formula text and other types as ToString().
            // Merged regions are copied as well. Styles are reduced to alignment plus fill colour
            // and pattern; fonts, borders, number formats, row heights and column widths are not
            // copied. One target style is created for each source style index across all sheets.
            XSSFWorkbook xssfWorkbook = new XSSFWorkbook();
            Dictionary<short, ICellStyle> styleCache = new Dictionary<short, ICellStyle>();
            // 复制每个sheet
            for (int i = 0; i < hssfWorkbook.NumberOfSheets; i++)
            {
                ISheet originalSheet = hssfWorkbook.GetSheetAt(i);
                ISheet newSheet = xssfWorkbook.CreateSheet(originalSheet.SheetName);
                // 复制行和单元格
                for (int rowIndex = 0; rowIndex <= originalSheet.LastRowNum; rowIndex++)
                {
                    IRow originalRow = originalSheet.GetRow(rowIndex);
                    // Missing rows are skipped rather than compacted, so every row keeps its
                    // original index in the new sheet.
                    if (originalRow == null) continue;

                    IRow newRow = newSheet.CreateRow(rowIndex);

                    // 复制单元格
                    foreach (ICell originalCell in originalRow.Cells)
                    {
                        ICell newCell = newRow.CreateCell(originalCell.ColumnIndex);

                        // 根据单元格类型复制值
                        switch (originalCell.CellType)
                        {
                            case CellType.String:
                                newCell.SetCellValue(originalCell.StringCellValue);
                                break;
                            case CellType.Numeric:
                                newCell.SetCellValue(originalCell.NumericCellValue);
                                break;
                            case CellType.Boolean:
                                newCell.SetCellValue(originalCell.BooleanCellValue);
                                break;
                            case CellType.Formula:
                                newCell.SetCellFormula(originalCell.CellFormula);
                                break;
                            default:
                                newCell.SetCellValue(originalCell.ToString());
                                break;
                        }
                        // 复制样式（每种原样式只建一个）
                        ICellStyle originalStyle = originalCell.CellStyle;
                        if (!styleCache.ContainsKey(originalStyle.Index))
                        {
                            ICellStyle newStyle = xssfWorkbook.CreateCellStyle();
                            newStyle.Alignment = originalStyle.Alignment;
                            newStyle.VerticalAlignment = originalStyle.VerticalAlignment;
                            newStyle.FillForegroundColor = originalStyle.FillForegroundColor;
                            newStyle.FillPattern = originalStyle.FillPattern;
                            styleCache[originalStyle.Index] = newStyle;
                        }
                        newCell.CellStyle = styleCache[originalStyle.Index];
                    }
                }
                // 复制合并区域
                for (int j = 0; j < originalSheet.NumMergedRegions; j++)
                {
                    CellRangeAddress mergedRegion = originalSheet.GetMergedRegion(j);
                    // Merged regions keep their original addresses because the rows kept their
                    // indexes.
                    newSheet.AddMergedRegion(mergedRegion);
                }

            }
            return xssfWorkbook;
        }
        // 处理工作表数据
        private static int ProcessSheetData(ISheet inputSheet, ISheet outputSheet, int outputStartRow, DataDetectionResult detectionResult, out Dictionary<short, ICellStyle> styleCache)
        {
            // Copies rows FirstDataRow to LastDataRow of inputSheet to outputSheet, starting at
            // outputStartRow, and returns how many output rows the block takes. Missing source
            // rows still count, so the block keeps its shape. Example: data at rows 2 to 6 with
            // row 4 missing and outputStartRow 10 fills rows 10, 11, 13 and 14, leaves 12
            // undefined, and returns 5. A sheet without data copies nothing and returns 0.
            styleCache = new Dictionary<short, ICellStyle>();
            int rowsProcessed = 0;
            if (!detectionResult.HasData) return rowsProcessed;

            // 复制行和单元格
            for (int inputRow = detectionResult.FirstDataRow; inputRow <= detectionResult.LastDataRow; inputRow++)
            {
                IRow sourceRow = inputSheet.GetRow(inputRow);
                if (sourceRow == null)
                {
                    rowsProcessed++; // 缺失的行留空，行号与合并区域保持一致
                    continue;
                }

                IRow newRow = outputSheet.CreateRow(outputStartRow + rowsProcessed);

                // 复制行属性
                if (sourceRow.Height != -1)
                {
                    newRow.Height = sourceRow.Height;
                }

                // 复制单元格
                for (int j = sourceRow.FirstCellNum; j < sourceRow.LastCellNum; j++)
                {
                    ICell srcCell = sourceRow.GetCell(j);
                    if (srcCell == null) continue;

                    // 创建目标单元格
                    ICell newCell = newRow.CreateCell(j, srcCell.CellType);

                    // 复制单元格值
                    switch (srcCell.CellType)
                    {
                        case CellType.String:
                            newCell.SetCellValue(srcCell.StringCellValue);
                            break;
                        case CellType.Numeric:
                            // Date-formatted numbers are written as DateTime. The style copied
                            // below carries the date format, so the cell still displays as a date.
                            if (DateUtil.IsCellDateFormatted(srcCell))
                            {
                                newCell.SetCellValue(srcCell.DateCellValue);
                            }
                            else
                            {
                                newCell.SetCellValue(srcCell.NumericCellValue);
                            }
                            break;
                        case CellType.Boolean:
                            newCell.SetCellValue(srcCell.BooleanCellValue);
                            break;
                        case CellType.Formula:
                            try
                            {
                                newCell.SetCellFormula(srcCell.CellFormula);
                            }
                            catch
                            {
                                // If the formula text cannot be set on the new cell, the cached
                                // numeric result is written instead.
                                newCell.SetCellValue(srcCell.NumericCellValue); // 回退
                            }
                            break;
                        case CellType.Blank:
                            newCell.SetCellType(CellType.Blank);
                            break;
                        case CellType.Error:
                            newCell.SetCellErrorValue(srcCell.ErrorCellValue);
                            break;
                        default:
                            newCell.SetCellValue(srcCell.ToString());
                            break;
                    }

                    // 复制单元格样式（按源样式缓存，避免重复创建）
                    short srcStyleIndex = srcCell.CellStyle.Index;
                    // Styles are cached by source style index for this call only. The cache is
                    // recreated for each sheet, so the same source style on another sheet or file
                    // produces another output style. CloneStyleFrom also brings fonts and number
                    // formats.
                    if (!styleCache.ContainsKey(srcStyleIndex))
                    {
                        ICellStyle newStyle = outputSheet.Workbook.CreateCellStyle();
                        newStyle.CloneStyleFrom(srcCell.CellStyle);
                        // 保持换行符转换
                        newStyle.WrapText = srcCell.CellStyle.WrapText;
                        styleCache[srcStyleIndex] = newStyle;
                    }
                    newCell.CellStyle = styleCache[srcStyleIndex];
                }

                rowsProcessed++;
            }

            return rowsProcessed;
        }

        /// <summary>
        /// Finds the first and last rows that have at least one cell with non-blank text. Rows
        /// between them are not tested, so blank rows inside the data stay in the region, while
        /// blank or merely formatted rows at the top and bottom are left out. Example: rows 0-1
        /// empty, data in 2-7 and a formatted blank row 8 give 2..7. With no such row both stay -1
        /// and HasData is false.
        /// </summary>
        private static DataDetectionResult DetectDataRegion(ISheet sheet)
        {
            int firstDataRow = -1;
            int lastDataRow = -1;

            for (int i = 0; i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);
                if (row == null) continue;

                // 检查是否为有效数据行（至少有一个非空单元格）
                bool isBlankRow = true;
                // A row without cells has FirstCellNum and LastCellNum of -1, so the loop does not
                // run and the row counts as blank.
                for (int j = row.FirstCellNum; j < row.LastCellNum; j++)
                {
                    if (row.GetCell(j) != null && !string.IsNullOrWhiteSpace(row.GetCell(j).ToString()))
                    {
                        isBlankRow = false;
                        break;
                    }
                }

                if (!isBlankRow)
                {
                    if (firstDataRow == -1) firstDataRow = i;
                    lastDataRow = i;
                }
            }

            return new DataDetectionResult
            {
                FirstDataRow = firstDataRow,
                LastDataRow = lastDataRow,
                HasData = firstDataRow != -1
            };
        }


        /// <summary>
        /// Re-creates the input sheet's merged regions on the output sheet, shifted by the same
        /// offset as the rows. Example: FirstDataRow 2 and outputStartRow 10 give offset 8, so a
        /// region over rows 3-4 and columns 0-2 becomes rows 11-12 with the columns unchanged. A
        /// region that would start above the block or end at or past outputStartRow + dataRows,
        /// such as one in blank rows above the data, is dropped.
        /// </summary>
        private static void AdjustMergedRegions(ISheet inputSheet, ISheet outputSheet, int outputStartRow, DataDetectionResult detectionResult, int dataRows)
        {
            try
            {
                // 获取输入表和输出表的合并区域集合
                List<CellRangeAddress> inputMergedRegions = GetMergedRegions(inputSheet);
                List<CellRangeAddress> outputMergedRegions = GetMergedRegions(outputSheet);
                // 处理输入 Sheet 中的每个合并区域
                foreach (CellRangeAddress mergedRegion in inputMergedRegions)
                {
                    // 全局偏移量 = 当前输出起始行 - 数据检测起始行
                    int globalOffset = outputStartRow - detectionResult.FirstDataRow;
                    // 全局行号转换
                    CellRangeAddress newMergedRegion = new CellRangeAddress(
                        mergedRegion.FirstRow + globalOffset,
                        mergedRegion.LastRow + globalOffset,
                        mergedRegion.FirstColumn,
                        mergedRegion.LastColumn
                    );
                    // 验证行范围有效性
                    if (newMergedRegion.FirstRow < outputStartRow ||
                        newMergedRegion.LastRow >= outputStartRow + dataRows ||
                        newMergedRegion.FirstRow > newMergedRegion.LastRow)
                    {
                        continue;
                    }
                    // 检查是否已存在该合并区域（输出 Sheet 中）
                    bool alreadyMerged = outputMergedRegions
                        .Any(existing => existing.Equals(newMergedRegion));
                    // 仅在输出 Sheet 中不存在时添加
                    if (!alreadyMerged)
                    {
                        // outputMergedRegions was read once before the loop, so the duplicate
                        // check sees regions from earlier sheets and files but not those added in
                        // this loop.
                        outputSheet.AddMergedRegion(newMergedRegion);
                    }
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }

        }
        // 获取合并区域集合的辅助方法
        private static List<CellRangeAddress> GetMergedRegions(ISheet sheet)
        {
            // Copies the regions into a list so the caller works on a fixed snapshot while it adds
            // regions to other sheets.
            List<CellRangeAddress> regions = new List<CellRangeAddress>();
            for (int i = 0; i < sheet.NumMergedRegions; i++)
            {
                regions.Add(sheet.GetMergedRegion(i));
            }
            return regions;
        }

        // 数据区域检测结果
        private class DataDetectionResult
        {
            /// <summary>
            /// Both row indexes are inclusive; they are -1, and HasData is false, when the sheet
            /// has no cell with non-blank text.
            /// </summary>
            public int FirstDataRow { get; set; }
            public int LastDataRow { get; set; }
            public bool HasData { get; set; }
        }
        /// <summary>
        /// 提取excel数据快速合并测试(保存完整样式)
        /// </summary>
        /// <param name="hbexcelfilename"></param>
        /// <param name="pb"></param>
        /// <param name="tb"></param>
        public static void ExcelListHb(string hbexcelfilename, ProgressBar pb, TextBlock tb)
        {
            // Runs the same stacking merge as MergeExcelFilesStr, but takes its inputs from the
            // cache list "ocrfilenameList" and deletes the output file first. Progress is computed
            // inside the dispatcher call; Dispatcher.Invoke is synchronous, so the closure still
            // sees the current i. The progress controls are hidden after the try block, even when
            // merging failed and the catch ran.
            Pic.DeleteFile(hbexcelfilename);
            try
            {
                XSSFWorkbook outputWorkbook = new XSSFWorkbook();
                ISheet outputSheet = outputWorkbook.CreateSheet(Data.sheetname);
                int globalRowIndex = 0;
                string extension = Path.GetExtension(hbexcelfilename);
                List<string> excellist = Cache.GetCacheList("ocrfilenameList");
                int docxcount = excellist.Count;
                double value = 0;
                for (int i = 0; i < docxcount; i++)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pb.Visibility = Visibility.Visible;
                        tb.Visibility = Visibility.Visible;
                        value = ((double)i * 100) / docxcount;
                        int valuei = (int)value;
                        tb.Text = "正在合并,请稍候..." + valuei.ToString() + "%";
                        // 使用 Dispatcher.Invoke 更新 UI
                        pb.Dispatcher.Invoke(() =>
                        {
                            pb.SetValue(ProgressBar.ValueProperty, value);
                        },
                        System.Windows.Threading.DispatcherPriority.Background); // 设置优先级
                    });

                    ProcessExcelFile(excellist[i], ref outputWorkbook, ref outputSheet, ref globalRowIndex);
                }
                // FileMode.Create truncates any existing file at this path before the workbook is
                // written.
                using (FileStream fileWriter = new FileStream(hbexcelfilename, FileMode.Create))
                {
                    outputWorkbook.Write(fileWriter);
                }
            }
            catch (Exception ex)
            {
                Min.ExMsnStr(ex.ToString());
                Min.WriteLog(Min.GetErrLog("", ex));
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                pb.Visibility = Visibility.Hidden;
                tb.Visibility = Visibility.Hidden;
            });
        }
    }
}
