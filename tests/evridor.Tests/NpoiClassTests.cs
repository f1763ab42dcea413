/*
 * Exercises NpoiClass's Excel writers and mergers on temporary .xlsx and .xls files, then reopens
 * them with NPOI to check cell text, cell types, merged regions, row heights, borders, sheet names
 * and style counts. Book builds source workbooks, Open reopens results, Temp names files, and Line
 * and At flatten rows to strings so the assertions compare text. Most tests call a writer twice on
 * one file, to check that the second call appends below the existing rows. Hb and ListHb repeat
 * the steps of the merge routines with the same NpoiClass methods, and ListHb reaches the
 * non-public ProcessExcelFile through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using evridor.User;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;
using Xunit;

namespace evridor.Tests
{
    public class NpoiClassTests
    {
        /// <summary>
        /// The table sits under key "res". rowarr gives the row keys in order, and each excelarr
        /// entry places text over columns mincol..maxcol. Row "1" spans columns 0-1, so it should
        /// come back as merged region 0:0-1, and "12.5" should come back as a numeric cell.
        /// </summary>
        private const string TableJson = "{\"res\":{\"rowarr\":[\"1\",\"2\"],\"excelarr\":{" +
            "\"1\":[{\"mincol\":0,\"maxcol\":1,\"rowsc\":0,\"words\":\"标题\",\"type\":\"wordmsn\"}]," +
            "\"2\":[{\"mincol\":0,\"maxcol\":0,\"rowsc\":0,\"words\":\"12.5\",\"type\":\"word\"},{\"mincol\":1,\"maxcol\":1,\"rowsc\":0,\"words\":\"甲\\n乙\",\"type\":\"word\"}]}}}";

        /// <summary>
        /// Touching TestSite runs its static constructor, which points Data's URLs at the test
        /// server before any NpoiClass call.
        /// </summary>
        public NpoiClassTests()
        {
            TestSite.Use();
        }

        /// <summary>
        /// The extension picks the format: .xlsx opens as XSSF and anything else as binary HSSF.
        /// Callers use the workbook after the stream is closed.
        /// </summary>
        private static IWorkbook Open(string file)
        {
            using (var fs = File.OpenRead(file))
            {
                return file.EndsWith(".xlsx") ? (IWorkbook)new XSSFWorkbook(fs) : new HSSFWorkbook(fs);
            }
        }

        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no dashes, so each test gets its own file in
        /// the temp folder. Nothing here deletes these files.
        /// </summary>
        private static string Temp(string ext)
        {
            return Path.Combine(Path.GetTempPath(), "npoi" + Guid.NewGuid().ToString("N") + ext);
        }

        // 一行的单元格文字，用逗号连起来（数值按NPOI的ToString）
        private static string Line(ISheet sheet, int r)
        {
            // A missing row gives null, so callers can tell an absent row from an empty one.
            var row = sheet.GetRow(r);
            if (row == null) return null;
            // LastCellNum is one past the last cell index and is -1 for a row without cells, hence
            // the Max with 0. Gaps become empty strings, so cells "a" at 0 and "c" at 2 give
            // "a,,c".
            return string.Join(",", Enumerable.Range(0, Math.Max((int)row.LastCellNum, 0)).Select(c => row.GetCell(c)?.ToString() ?? ""));
        }

        // 按标题找列，取第r行的值
        private static string At(ISheet sheet, int r, string title)
        {
            var head = sheet.GetRow(0);
            // The title must match exactly, and with duplicate titles the first one wins. A
            // missing title fails the test and shows the header line in the message.
            var cell = head.Cells.FirstOrDefault(c => c.ToString() == title);
            Assert.True(cell != null, "no column " + title + " in " + Line(sheet, 0));
            // Null means row r or that cell does not exist. Tests use this to assert that a field
            // was left out.
            return sheet.GetRow(r)?.GetCell(cell.ColumnIndex)?.ToString();
        }

        // 造一个源表：行以;分隔，格以,分隔，空行表示不存在的行；能转数值的写成数值
        private static string Book(string ext, string rows)
        {
            string file = Temp(ext);
            IWorkbook wb = ext == ".xlsx" ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            ISheet sheet = wb.CreateSheet("数据");
            // "a;;b" splits into three segments, and the empty middle one skips CreateRow, so row
            // 1 stays absent.
            string[] lines = rows.Split(';');
            for (int r = 0; r < lines.Length; r++)
            {
                if (lines[r] == "") continue;
                IRow row = sheet.CreateRow(r);
                string[] cells = lines[r].Split(',');
                for (int c = 0; c < cells.Length; c++)
                {
                    // Anything that parses as double is stored as a number, so "2" reads back as a
                    // numeric cell. An empty segment, as in ",6", becomes an empty string cell.
                    if (double.TryParse(cells[c], out double d)) row.CreateCell(c).SetCellValue(d);
                    else row.CreateCell(c).SetCellValue(cells[c]);
                }
            }
            using (var fs = File.Create(file)) wb.Write(fs);
            return file;
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void PushAliJsonData_WritesCellsMergesAndWidthsThenAppends(string ext)
        {
            // The first call creates the file. Row 0 holds the title merged over columns 0-1 and
            // row 1 holds 12.5 as a number. Column width is measured in 1/256 of a character, so
            // 2560 means at least 10 characters.
            string file = Path.Combine(Path.GetTempPath(), "ali" + System.Guid.NewGuid().ToString("N") + ext);
            NpoiClass.PushAliJsonData(TableJson, "res", file);
            var sheet = Open(file).GetSheetAt(0);
            Assert.Equal("标题", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(12.5, sheet.GetRow(1).GetCell(0).NumericCellValue);
            Assert.Equal("0:0-1", Region(sheet, 0));
            Assert.True(sheet.GetColumnWidth(0) >= 2560);

            // The second call on the same file must append: the same two JSON rows land at rows 2
            // and 3 instead of overwriting rows 0 and 1.
            NpoiClass.PushAliJsonData(TableJson, "res", file);
            sheet = Open(file).GetSheetAt(0);
            Assert.Equal("标题", sheet.GetRow(2).GetCell(0).StringCellValue);
            Assert.Equal(12.5, sheet.GetRow(3).GetCell(0).NumericCellValue);
        }

        /// <summary>
        /// Formats merged region i as "firstRow:firstCol-lastCol" and leaves out the last row; a
        /// title over columns 0 and 1 in row 0 gives "0:0-1".
        /// </summary>
        private static string Region(ISheet sheet, int i)
        {
            var r = sheet.GetMergedRegion(i);
            return r.FirstRow + ":" + r.FirstColumn + "-" + r.LastColumn;
        }

        // rowsc跨行合并、行高按行数、外边框，追加后合并区随行下移
        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void PushAliJsonData_RowSpanHeightsAndOutlineFollowAppend(string ext)
        {
            // rowsc 1 on the first cell of row "1" makes that cell span two rows in column 0. Row
            // "3" spans columns 0-1 within a single row.
            const string json = "{\"res\":{\"rowarr\":[\"1\",\"2\",\"3\"],\"excelarr\":{" +
                "\"1\":[{\"mincol\":0,\"maxcol\":0,\"rowsc\":1,\"words\":\"一\\n二\\n三\",\"type\":\"word\"},{\"mincol\":1,\"maxcol\":1,\"rowsc\":0,\"words\":\"a\",\"type\":\"word\"}]," +
                "\"2\":[{\"mincol\":1,\"maxcol\":1,\"rowsc\":0,\"words\":\"b\",\"type\":\"word\"}]," +
                "\"3\":[{\"mincol\":0,\"maxcol\":1,\"rowsc\":0,\"words\":\"尾\",\"type\":\"word\"}]}}}";
            string file = Temp(ext);
            // isOutline is set in Cache only around the two writes and removed in finally, so the
            // value cannot reach later tests. The thin borders checked below are expected with it
            // on.
            Cache.UpdateContent("isOutline", "true");
            try
            {
                NpoiClass.PushAliJsonData(json, "res", file);
                NpoiClass.PushAliJsonData(json, "res", file);
            }
            finally
            {
                Cache.Delkey("isOutline");
            }
            var sheet = Open(file).GetSheetAt(0);
            // Each write adds three rows, so the second copy starts at row 3. Its row-span region
            // moves from 0-1 to 3-4 and its last row sits at 5-5, which gives two regions per
            // write.
            var regions = Enumerable.Range(0, sheet.NumMergedRegions).Select(i => sheet.GetMergedRegion(i))
                .Select(r => r.FirstRow + "-" + r.LastRow + ":" + r.FirstColumn + "-" + r.LastColumn).ToList();
            Assert.Contains("0-1:0-0", regions);
            Assert.Contains("3-4:0-0", regions);
            Assert.Contains("5-5:0-1", regions);
            Assert.Equal(4, regions.Count); // a、b各占一格，不是合并区域
            Assert.Equal("一\n二\n三,a", Line(sheet, 0));
            Assert.Equal("b", sheet.GetRow(4).GetCell(1).ToString());
            Assert.Equal("尾", sheet.GetRow(5).GetCell(0).ToString());
            // Height is in twips (1/20 point). 675 is 33.75 pt for the row that starts the
            // three-line merged cell, and 360 is 18 pt for a one-line row.
            Assert.Equal(675, sheet.GetRow(3).Height);
            Assert.Equal(360, sheet.GetRow(5).Height);
            // Borders are checked on the second copy's merged cell: the bottom edge at row 4 and
            // the top edge at row 3, both outer edges of region 3-4.
            Assert.Equal(BorderStyle.Thin, sheet.GetRow(4).GetCell(0).CellStyle.BorderBottom);
            Assert.Equal(BorderStyle.Thin, sheet.GetRow(3).GetCell(0).CellStyle.BorderTop);
        }

        [Fact]
        public void ImportCardExcel_OneRecordThenManyAppendedWithNewColumn()
        {
            string file = Temp(".xlsx");
            // Without narr, the two objects under "words" fill a single record. Their keys become
            // the header in order, the URL-encoded value is decoded, and "12345" is written as a
            // numeric cell.
            NpoiClass.ImportCardExcel(file, "{\"words\":[{\"姓名\":\"张三\"},{\"号码\":\"12345\",\"住址\":\"%E5%8C%97%E4%BA%AC\"}]}", "words");
            var sheet = Open(file).GetSheetAt(0);
            Assert.Equal("姓名,号码,住址", Line(sheet, 0));
            Assert.Equal("张三,12345,北京", Line(sheet, 1));
            Assert.Equal(CellType.Numeric, sheet.GetRow(1).GetCell(1).CellType);

            // With narr true, each object becomes its own row after row 1, so LastRowNum becomes
            // 3. The new key 性别 needs a column, so these values are looked up by title and not by
            // position.
            NpoiClass.ImportCardExcel(file, "{\"narr\":true,\"words\":[{\"姓名\":\"李四\",\"号码\":\"678\",\"性别\":\"男\"},{\"姓名\":\"王五\",\"性别\":\"女\"}]}", "words");
            sheet = Open(file).GetSheetAt(0);
            Assert.Equal(3, sheet.LastRowNum);
            Assert.Equal("张三", At(sheet, 1, "姓名"));
            Assert.Equal("李四", At(sheet, 2, "姓名"));
            Assert.Equal("678", At(sheet, 2, "号码"));
            Assert.Equal("男", At(sheet, 2, "性别"));
            Assert.Equal("王五", At(sheet, 3, "姓名"));
            Assert.Equal("女", At(sheet, 3, "性别"));
        }

        // 追加的多条记录各带一个表里没有的字段：每个字段要有自己的列
        [Fact]
        public void ImportCardExcel_AppendedRecordsWithDifferentNewFieldsKeepOwnColumns()
        {
            string file = Temp(".xlsx");
            // Each appended record brings a different field that the sheet lacks. Each field must
            // get its own column, and the row without 民族 must have no cell there, which makes At
            // return null.
            NpoiClass.ImportCardExcel(file, "{\"narr\":true,\"words\":[{\"姓名\":\"张三\"}]}", "words");
            NpoiClass.ImportCardExcel(file, "{\"narr\":true,\"words\":[{\"姓名\":\"李四\",\"民族\":\"汉\"},{\"姓名\":\"王五\",\"住址\":\"上海\"}]}", "words");
            var sheet = Open(file).GetSheetAt(0);
            Assert.Equal("汉", At(sheet, 2, "民族"));
            Assert.Equal("上海", At(sheet, 3, "住址"));
            Assert.Null(At(sheet, 3, "民族"));
        }

        // base64图片字段进图片，不进文字
        [Fact]
        public void ImportCardExcel_Base64FieldBecomesPicture()
        {
            string png;
            using (var bmp = new Bitmap(24, 24))
            using (var ms = new MemoryStream())
            {
                // The fixed seed 7 makes the noise pixels, and so the base64 text, the same on
                // every run.
                var rnd = new Random(7);
                for (int x = 0; x < 24; x++)
                    for (int y = 0; y < 24; y++)
                        bmp.SetPixel(x, y, Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)));
                bmp.Save(ms, ImageFormat.Png);
                png = Convert.ToBase64String(ms.ToArray());
            }
            string file = Temp(".xlsx");
            NpoiClass.ImportCardExcel(file, "{\"words\":[{\"姓名\":\"张三\",\"头像\":\"" + png + "\"}]}", "words");
            var wb = Open(file);
            // The base64 value must become the workbook's single picture. Its column cell may be
            // empty or absent, and the ?? "" accepts either.
            Assert.Equal(1, wb.GetAllPictures().Count);
            Assert.Equal("", At(wb.GetSheetAt(0), 1, "头像") ?? "");
        }

        [Fact]
        public void InBdFpData2ExcelV20_InvoiceToTwoSheetsThenAppends()
        {
            const string inv1 = "{\"data\":{\"fpword\":{\"发票号码\":\"12345678\",\"销售方\":\"甲公司\"},\"goods\":[{\"名称\":\"笔\",\"数量\":\"2\"},{\"名称\":\"纸\",\"数量\":\"3\"}]}}";
            const string inv2 = "{\"data\":{\"fpword\":{\"发票号码\":\"87654321\",\"销售方\":\"乙公司\"},\"goods\":[{\"名称\":\"墨\",\"数量\":\"5\"}]}}";
            string file = Temp(".xlsx");
            // The fpword fields become one row per invoice on the first sheet, and each goods
            // entry becomes one row on the second sheet. The second call appends to both sheets,
            // so goods continue at row 3.
            NpoiClass.InBdFpData2ExcelV20(file, inv1, "data");
            NpoiClass.InBdFpData2ExcelV20(file, inv2, "data");
            var wb = Open(file);
            Assert.Equal("发票信息", wb.GetSheetAt(0).SheetName);
            Assert.Equal("商品信息", wb.GetSheetAt(1).SheetName);
            var fp = wb.GetSheetAt(0);
            Assert.Equal("发票号码,销售方", Line(fp, 0));
            Assert.Equal("12345678,甲公司", Line(fp, 1));
            Assert.Equal("87654321,乙公司", Line(fp, 2));
            var goods = wb.GetSheetAt(1);
            Assert.Equal("名称,数量", Line(goods, 0));
            Assert.Equal("笔,2", Line(goods, 1));
            Assert.Equal("纸,3", Line(goods, 2));
            Assert.Equal("墨,5", Line(goods, 3));
        }

        // ExcelHb的循环本身：它在出错分支调用Min.ErrMsn(ProgressBar, TextBlock, ...)，
        // Mono下整个ExcelHb因此无法编译（TypeLoadException），这里按它的步骤调用同样的方法
        private static void Hb(string src, string hb)
        {
            // Sheet names come back with any trailing '$' removed before the read. An empty or
            // null table ends the whole loop, not just the current sheet.
            foreach (string shname in NpoiClass.ExcelSheetNames(src))
            {
                var dt = NpoiClass.ExcelToTableForXLSX(src, shname.TrimEnd('$'), 0, true, "");
                if (dt == null || dt.Rows.Count == 0) return;
                NpoiClass.DataTableHbxls(dt, hb, true, false, false);
            }
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void ExcelHb_NewThenExistingMergeFileAddsRowsAndNewColumn(string ext)
        {
            string src1 = Book(ext, "名称,数量;笔,2;纸,3");
            string src2 = Book(ext, "名称,数量,备注;墨,5,急");
            string hb = Temp(ext);
            // Book creates one sheet named 数据, and ExcelSheetNames returns it as is.
            Assert.Equal(new List<string> { "数据" }, NpoiClass.ExcelSheetNames(src1));

            Hb(src1, hb);
            Hb(src2, hb);
            // The second source adds 备注, and the merge file gains it in the header. Earlier rows
            // stay two cells long because Line stops at each row's last cell. The 5 stays numeric
            // after passing through a DataTable.
            var sheet = Open(hb).GetSheetAt(0);
            Assert.Equal("名称,数量,备注", Line(sheet, 0));
            Assert.Equal("笔,2", Line(sheet, 1));
            Assert.Equal("纸,3", Line(sheet, 2));
            Assert.Equal("墨,5,急", Line(sheet, 3));
            Assert.Equal(CellType.Numeric, sheet.GetRow(3).GetCell(1).CellType);
        }

        // 源表的样子：标题上方有表名和空行、同名标题、单字标题；合并后标题和每一行都在
        [Theory]
        [InlineData("工资表;;姓名,工资;甲,100;乙,200", "姓名,工资", "甲,100|乙,200")]
        [InlineData("金额,金额;1,2", "金额,金额1", "1,2")]
        [InlineData("名,价;笔,2", "名,价", "笔,2")]
        public void ExcelHb_SourceLayoutKeepsTitlesAndEveryRow(string source, string head, string rows)
        {
            // Cases: the table-name line and the blank row above the header are skipped; the
            // duplicate header 金额 becomes 金额1; single-character titles are kept. Data rows are
            // joined with '|' over rows 1..LastRowNum.
            string hb = Temp(".xlsx");
            Hb(Book(".xlsx", source), hb);
            Assert.True(File.Exists(hb), "merge file not written");
            var sheet = Open(hb).GetSheetAt(0);
            Assert.Equal(head, Line(sheet, 0));
            Assert.Equal(rows, string.Join("|", Enumerable.Range(1, sheet.LastRowNum).Select(r => Line(sheet, r))));
        }

        // ExcelListHb、MergeExcelFilesStr要WPF的进度条，Mono下不能调用；这里按它们的步骤对每个文件调用ProcessExcelFile
        private static XSSFWorkbook ListHb(params string[] files)
        {
            var wb = new XSSFWorkbook();
            ISheet sheet = wb.CreateSheet("合并");
            int row = 0;
            // ProcessExcelFile is private static, so it is found by reflection.
            MethodInfo process = typeof(NpoiClass).GetMethod("ProcessExcelFile", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (string file in files)
            {
                object[] args = { file, wb, sheet, row };
                // Invoke writes ref and out results back into args, so the workbook, sheet and
                // next row are read back from it. This lets the next file continue where the last
                // one ended.
                process.Invoke(null, args);
                wb = (XSSFWorkbook)args[1];
                sheet = (ISheet)args[2];
                row = (int)args[3];
            }
            return wb;
        }

        // 源表中间缺行：行照原位置复制，合并区域落在同样的行上，下一个文件接在后面
        [Fact]
        public void ExcelListHb_MissingRowKeepsMergedRegionOnItsRows()
        {
            // Row 1 is absent, and rows 2-3 are merged in column 0 before the file is saved again.
            string src = Book(".xlsx", "名称,数量;;合计,5;,6");
            IWorkbook wb = Open(src);
            wb.GetSheetAt(0).AddMergedRegion(new CellRangeAddress(2, 3, 0, 0));
            using (var fs = File.Create(src)) wb.Write(fs);

            // The first copy fills rows 0-3 and the second starts at row 4, so its row 2 lands at
            // 6 and its merged region at 6-7.
            var sheet = ListHb(src, src).GetSheetAt(0);
            Assert.Equal("合计,5", Line(sheet, 2));
            Assert.Equal(",6", Line(sheet, 3));
            Assert.Equal("合计,5", Line(sheet, 6));
            var regions = Enumerable.Range(0, sheet.NumMergedRegions).Select(i => sheet.GetMergedRegion(i))
                .Select(r => r.FirstRow + "-" + r.LastRow + ":" + r.FirstColumn + "-" + r.LastColumn).ToList();
            Assert.Equal(new List<string> { "2-3:0-0", "6-7:0-0" }, regions);
        }

        // 每种源样式只建一个新样式（不是每个单元格一个），样式仍跟着各自的单元格
        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void ExcelListHb_OneStylePerSourceStyle(string ext)
        {
            string src = Book(ext, "名称,数量,单价;笔,2,1.5;纸,3,0.5;墨,5,8");
            IWorkbook wb = Open(src);
            // Only the header cell in column 1 gets the new centred style; every other cell keeps
            // the default.
            ICellStyle center = wb.CreateCellStyle();
            center.Alignment = HorizontalAlignment.Center;
            wb.GetSheetAt(0).GetRow(0).GetCell(1).CellStyle = center;
            using (var fs = File.Create(src)) wb.Write(fs);

            var outwb = ListHb(src);
            var sheet = outwb.GetSheetAt(0);
            Assert.Equal("墨,5,8", Line(sheet, 3));
            Assert.Equal(HorizontalAlignment.Center, sheet.GetRow(0).GetCell(1).CellStyle.Alignment);
            Assert.NotEqual(HorizontalAlignment.Center, sheet.GetRow(0).GetCell(0).CellStyle.Alignment);
            // A new XSSF workbook already holds one style, so at most three allows one new style
            // per source style. A style per copied cell would give far more.
            Assert.True(outwb.NumCellStyles <= 3, outwb.NumCellStyles + " styles for 2 source styles");
        }

        [Fact]
        public void Base64SaveFile_RoundTripsBytesAndRefusesNonBase64()
        {
            string dir = Path.Combine(Path.GetTempPath(), "b64" + Guid.NewGuid().ToString("N"));
            // Each i*7 wraps modulo 256 (i=40 gives 280, stored as 24), which gives a 600-byte
            // pattern that must come back byte for byte.
            byte[] bytes = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            // 代码建的是"目录\\"：Windows下就是该目录，Mono下是另一个名字带反斜杠的目录，所以先建好
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "out.bin");
                NpoiClass.Base64SaveFile(Convert.ToBase64String(bytes), file);
                Assert.Equal(bytes, File.ReadAllBytes(file));

                string bad = Path.Combine(dir, "bad.bin");
                // The '!' is not a base64 character, so decoding must fail and no file may be
                // written.
                NpoiClass.Base64SaveFile(new string('a', 300) + "!" + new string('1', 300), bad);
                Assert.False(File.Exists(bad));
            }
            finally
            {
                // Both the directory and any directory whose name ends in a backslash are removed.
                foreach (var d in new[] { dir, dir + "\\" })
                    if (Directory.Exists(d)) Directory.Delete(d, true);
            }
        }
    }
}
