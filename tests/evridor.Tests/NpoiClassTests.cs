using System.IO;
using evridor.User;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;
using Xunit;

namespace evridor.Tests
{
    public class NpoiClassTests
    {
        private const string TableJson = "{\"res\":{\"rowarr\":[\"1\",\"2\"],\"excelarr\":{" +
            "\"1\":[{\"mincol\":0,\"maxcol\":1,\"rowsc\":0,\"words\":\"标题\",\"type\":\"wordmsn\"}]," +
            "\"2\":[{\"mincol\":0,\"maxcol\":0,\"rowsc\":0,\"words\":\"12.5\",\"type\":\"word\"},{\"mincol\":1,\"maxcol\":1,\"rowsc\":0,\"words\":\"甲\\n乙\",\"type\":\"word\"}]}}}";

        public NpoiClassTests()
        {
            TestSite.Use();
        }

        private static IWorkbook Open(string file)
        {
            using (var fs = File.OpenRead(file))
            {
                return file.EndsWith(".xlsx") ? (IWorkbook)new XSSFWorkbook(fs) : new HSSFWorkbook(fs);
            }
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void PushAliJsonData_WritesCellsMergesAndWidthsThenAppends(string ext)
        {
            string file = Path.Combine(Path.GetTempPath(), "ali" + System.Guid.NewGuid().ToString("N") + ext);
            NpoiClass.PushAliJsonData(TableJson, "res", file);
            var sheet = Open(file).GetSheetAt(0);
            Assert.Equal("标题", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(12.5, sheet.GetRow(1).GetCell(0).NumericCellValue);
            Assert.Equal("0:0-1", Region(sheet, 0));
            Assert.True(sheet.GetColumnWidth(0) >= 2560);

            NpoiClass.PushAliJsonData(TableJson, "res", file);
            sheet = Open(file).GetSheetAt(0);
            Assert.Equal("标题", sheet.GetRow(2).GetCell(0).StringCellValue);
            Assert.Equal(12.5, sheet.GetRow(3).GetCell(0).NumericCellValue);
        }

        private static string Region(ISheet sheet, int i)
        {
            var r = sheet.GetMergedRegion(i);
            return r.FirstRow + ":" + r.FirstColumn + "-" + r.LastColumn;
        }
    }
}
