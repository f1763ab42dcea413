/*
 * xUnit tests of Min helpers: writing the day's log, deciding whether a cell is a number or a
 * date, parsing ints, splitting list image names and building result file names, page size codes,
 * language codes stored in Cache, option flags read from Cache keys, the clock check against the
 * site, the base64 check, and reading a list item's text. Tests that change Cache use a DataPlace
 * so the keys are restored.
 */
using System;
using System.IO;
using evridor.User;
using Xunit;

namespace evridor.Tests
{
    public class MinTests
    {
        public MinTests()
        {
            TestSite.Use();
        }

        // 日志落在 JmOcrSavePath()[0]/log/OperationLog/yyyyMM/logdd.log，只记第一行，太短的不记
        [Fact]
        public void WriteLog_AppendsFirstLineToTodaysLog()
        {
            // The day's log file is shared by every run, so a unique marker lets the assertions
            // find only this run's line.
            string marker = "misc-log-" + Guid.NewGuid().ToString("N");
            Min.WriteLog(marker + "\nsecond line " + marker);
            Min.WriteLog("ab");
            string log = Path.Combine(Data.JmOcrSavePath()[0], "log", "OperationLog", DateTime.Now.ToString("yyyyMM"), "log" + DateTime.Now.ToString("dd") + ".log");
            string text = File.ReadAllText(log);
            // Each logged line carries "---" before its text.
            Assert.Contains("---" + marker, text);
            Assert.DoesNotContain("second line " + marker, text);
        }

        // 表格单元格：是数字才写成数值（0开头、日期、版本号样的保留文本）
        [Theory]
        [InlineData("12", true)]
        [InlineData("-3.5", true)]
        [InlineData(".5", true)]
        [InlineData("0123", false)]
        [InlineData("2023-10-01", false)]
        [InlineData("1.2.3", false)]
        [InlineData("12a", false)]
        [InlineData("", false)]
        [InlineData("-", false)]
        public void IsNumber(string words, bool expected)
        {
            // ".5" and "-3.5" count as numbers, but a leading zero, a date, a second dot, trailing
            // letters, or a lone "-" do not.
            Assert.Equal(expected, Min.IsNumber(words));
        }

        [Theory]
        [InlineData("2023-10-01", true)]
        [InlineData("2023/10/01 12:30", true)]
        [InlineData("abc", false)]
        [InlineData("", false)]
        public void IsDate(string words, bool expected)
        {
            // Dates with dashes or slashes are accepted, and a time after the date is allowed.
            Assert.Equal(expected, Min.IsDate(words));
        }

        [Theory]
        [InlineData("12", 12)]
        [InlineData("null", 0)]
        [InlineData("", 0)]
        [InlineData("x1", 0)]
        public void Str2int(string json, int expected)
        {
            // The text "null" gives 0, the same as empty or non-numeric input.
            Assert.Equal(expected, Min.Str2int(json));
        }

        // 列表名字与结果文件名：第1页不加页码，第2页起加在名字后
        [Theory]
        [InlineData("a.pdf3.jpg", "a", "pdf", "a3.xlsx")]
        [InlineData("doc.pdf1.jpg", "doc", "pdf", "doc.xlsx")]
        [InlineData("photo.png0.jpg", "photo", "png", "photo.xlsx")]
        [InlineData("20231020_191639.jpg", "20231020_191639", "", "20231020_191639.xlsx")]
        public void ListPicName_AndSetUpFileName(string jpg, string name, string type, string result)
        {
            // The last ".jpg" is removed and the rest splits into name, source type and page. For
            // "a.pdf3.jpg" that is a, pdf and page 3; a plain camera name gives an empty type.
            Assert.Equal(new[] { name, type }, Min.ListPicName(jpg));
            // Page 3 is added to the name ("a3.xlsx"), while pages 0 and 1 add nothing
            // ("doc.xlsx", "photo.xlsx").
            Assert.Equal(Path.Combine("/out", result), Min.SetUpFileName(jpg, "/out", "xlsx"));
            Assert.Equal(name, Min.OcrFileName(Path.GetFileNameWithoutExtension(jpg)));
        }

        [Theory]
        [InlineData("A4P", "A4", "P")]
        [InlineData("Aauto", "A4", "P")]
        [InlineData("A4L", "A4", "L")]
        [InlineData("A3P", "A3", "P")]
        [InlineData("A3L", "A3", "L")]
        [InlineData("B5", "", "")]
        public void PageSet(string set, string size, string orientation)
        {
            // "Aauto" maps to A4 portrait, and an unknown set such as "B5" gives two empty
            // strings.
            Assert.Equal(new[] { size, orientation }, Min.PageSet(set));
        }

        [Theory]
        [InlineData("中英文", "CHN_ENG")]
        [InlineData("英文", "ENG")]
        [InlineData("葡萄牙语", "POR")]
        [InlineData("火星文", "")]
        public void Language_GivesCodeAndCachesIt(string text, string code)
        {
            using (var place = new DataPlace())
            {
                // Cache is first set to "x", so the second assertion shows Language stored its
                // result, including "" for an unknown language.
                place.Set("LanguageText", "x");
                Assert.Equal(code, Min.Language(text));
                Assert.Equal(code, Data.LanguageText());
            }
        }

        // 每个选项只由自己的键决定，没设的键不影响别的选项
        [Fact]
        public void GetCacheLbool_EachOptionFromItsOwnKey()
        {
            string[] keys = { "isnum", "isdate", "tabline", "isOutline", "isxlshb", "isredhb", "istexthb", "iscardhb", "isbillhb", "PicCount", "format", "Extension" };
            using (var place = new DataPlace())
            {
                // Every key is cleared first so values left by other tests or by this machine
                // cannot change the options.
                foreach (var key in keys) place.Set(key, "");
                place.Set("isnum", "True");
                place.Set("iscardhb", "True");
                place.Set("format", "xlsx");
                place.Set("Extension", "xlsx");
                place.Set("PicCount", "21");
                var options = Min.GetCacheLbool();
                Assert.True(options["isnum"]);
                Assert.False(options["isdate"]);
                Assert.True(options["iscardhb"]);
                // ishb follows iscardhb, and is_max_xlsx_hb is true with 21 pictures and the xlsx
                // format.
                Assert.True(options["ishb"]);
                Assert.True(options["is_max_xlsx_hb"]);

                place.Set("iscardhb", "False");
                place.Set("isbillhb", "True");
                place.Set("PicCount", "20");
                options = Min.GetCacheLbool();
                // ishb turns false once iscardhb is False, even with isbillhb True, so the bill
                // flag does not feed ishb. With 20 pictures, is_max_xlsx_hb is false.
                Assert.False(options["ishb"]);
                Assert.True(options["isbillhb"]);
                Assert.False(options["is_max_xlsx_hb"]);
            }
        }

        // 本机时间与网站时间差 600 秒内算对；网站时间读不出时不提示
        [Fact]
        public void IsLocalTimestampOk_WithinTenMinutes()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.True(Min.IsLocalTimestampOk(now.ToString()));
            // Being 500 seconds behind passes, and 700 seconds either way fails.
            Assert.True(Min.IsLocalTimestampOk((now - 500).ToString()));
            Assert.False(Min.IsLocalTimestampOk((now - 700).ToString()));
            Assert.False(Min.IsLocalTimestampOk((now + 700).ToString()));
            Assert.True(Min.IsLocalTimestampOk(""));
        }

        [Fact]
        public void IsBase64Formatted_OnlyLongBase64WithLettersAndDigits()
        {
            var bytes = new byte[600];
            // The fixed seed makes the bytes the same on every run; 600 bytes give 800 base64
            // characters.
            new Random(7).NextBytes(bytes);
            string base64 = Convert.ToBase64String(bytes);
            Assert.True(Min.IsBase64Formatted(base64));
            // The 400-character prefix is rejected as too short. A leading '!' is not base64, and
            // 800 sevens have no letters, so both are rejected.
            Assert.False(Min.IsBase64Formatted(base64.Substring(0, 400)));
            Assert.False(Min.IsBase64Formatted("!" + base64.Substring(1)));
            Assert.False(Min.IsBase64Formatted(new string('7', 800)));
        }

        [Fact]
        public void ParseString_ReadsListItemText()
        {
            // The text has the form "{ Key = value, ... }", and values may hold spaces, '/', ':'
            // and Chinese text.
            var item = Min.ParseString("{ Path = /jm/Jm_ocr_file/multi_normal404px.jpg.pdf1.jpg, FileName = multi_normal404px.jpg.pdf1.jpg, Picsize = False, " +
                "CreationTime = 2024/8/22 16:26:37, OcrZt = 识别完成, picId = 1 }");
            Assert.Equal("/jm/Jm_ocr_file/multi_normal404px.jpg.pdf1.jpg", item["Path"]);
            Assert.Equal("multi_normal404px.jpg.pdf1.jpg", item["FileName"]);
            Assert.Equal("2024/8/22 16:26:37", item["CreationTime"]);
            Assert.Equal("识别完成", item["OcrZt"]);
            // The value is read back as the string "1", not as a number.
            Assert.Equal("1", item["picId"]);
        }
    }
}
