/*
 * xUnit tests of Data: creating and reading jmconfig.data, keeping or overwriting keys, recovering
 * a broken file, Rank and Mid falling back from Cache to the file, default save folders, face
 * image names, config.json lookups and string-to-int parsing. Each test that touches files wraps
 * itself in a DataPlace, so Cache keys and folders go back after the test.
 */
using System.IO;
using evridor.User;
using Newtonsoft.Json.Linq;
using Xunit;

namespace evridor.Tests
{
    public class DataTests
    {
        /// <summary>
        /// This has the same shape as the cookie GetHttplogin builds; Mid is expected to read 12
        /// from it.
        /// </summary>
        private const string Cookie = "DedeUserID=12;DedeUserID__ckMd5=ab34";

        public DataTests()
        {
            // xUnit makes a new instance for every test, so this runs before each one.
            TestSite.Use();
        }

        // 没有 jmconfig.data 时读出空并建好文件，写入、追加、不覆盖/覆盖都能读回
        [Fact]
        public void Jmconfig_CreateWriteAddReadBack()
        {
            using (var place = new DataPlace())
            {
                Assert.Equal("", Data.Readjson("cookie"));
                Assert.True(File.Exists(place.Config));

                Assert.True(Data.UpJmconfig("cookie", Cookie));
                Data.AddElementToJsonFile("PicAutoAngle", "True");
                // With false, an existing key keeps its value, which is why "True" is still read
                // back; the call without the flag then overwrites it.
                Data.AddElementToJsonFile("PicAutoAngle", "False", false);
                Assert.Equal("True", Data.Readjson("PicAutoAngle"));
                Data.AddElementToJsonFile("PicAutoAngle", "False");
                Assert.Equal("False", Data.Readjson("PicAutoAngle"));
                Assert.Equal(Cookie, Data.Readjson("cookie"));
            }
        }

        // 路径里的空格（C:\Users\John Smith）写进去要原样读回
        [Fact]
        public void UpJmconfig_KeepsSpacesInValues()
        {
            using (var place = new DataPlace())
            {
                string dir = Path.Combine(place.Dir, "John Smith");
                Data.UpJmconfig("FileRoot", dir);
                Data.UpJmconfig("cookie", Cookie);
                Assert.Equal(dir, Data.Readjson("FileRoot"));
            }
        }

        /// <summary>
        /// Unparseable content reads as empty, and the file is rewritten as valid JSON that has at
        /// least the FileRoot and V keys.
        /// </summary>
        [Fact]
        public void BrokenJmconfig_ReadsEmpty_AndIsRebuilt()
        {
            using (var place = new DataPlace())
            {
                File.WriteAllText(place.Config, "{\"cookie\": broken");
                Assert.Equal("", Data.Readjson("cookie"));
                var rebuilt = JObject.Parse(File.ReadAllText(place.Config));
                Assert.NotNull(rebuilt["FileRoot"]);
                Assert.NotNull(rebuilt["V"]);
            }
        }

        // 旧登录窗只存 cookie 不存 rank：读一个没有的键不能把已存的 cookie 毁掉
        [Fact]
        public void Readjson_OfMissingKey_GivesEmpty_AndKeepsOtherKeys()
        {
            using (var place = new DataPlace())
            {
                Data.UpJmconfig("cookie", Cookie);
                // An empty rank in Cache makes Rank read the file, which has no rank key, so it
                // gives 0 without touching the stored cookie.
                place.Set("rank", "");
                Assert.Equal(0, Data.Rank());
                Assert.Equal(Cookie, Data.Readjson("cookie"));
            }
        }

        // Rank：Cache 里两位以上用 Cache，否则读 jmconfig；Mid：Cache 的 cookie 无效时读 jmconfig
        [Fact]
        public void RankAndMid_FromCacheElseFromJmconfig()
        {
            using (var place = new DataPlace())
            {
                Data.UpJmconfig("rank", "50");
                Data.UpJmconfig("cookie", "DedeUserID=7;DedeUserID__ckMd5=cd");
                place.Set("rank", "100");
                place.Set("cookie", Cookie);
                // "100" in Cache has at least two digits, so it wins over the file's 50; the Cache
                // cookie likewise gives Mid 12 instead of 7.
                Assert.Equal(100, Data.Rank());
                Assert.Equal("12", Data.Mid());

                place.Set("rank", "0");
                place.Set("cookie", "");
                // "0" is only one digit and the Cache cookie is empty, so both values come from
                // the file instead: 50, and 7 from "DedeUserID=7".
                Assert.Equal(50, Data.Rank());
                Assert.Equal("7", Data.Mid());

                Data.UpJmconfig("cookie", "");
                // With the cookie empty in both Cache and the file, Mid has no id and gives an
                // empty string.
                Assert.Equal("", Data.Mid());
            }
        }

        // 有 jmconfig.data 但没有 OcrSavePath 时，取默认保存文件夹，不是工作目录下的相对路径
        [Fact]
        public void OcrSavePath_WithoutEntry_UsesDefaultFolder()
        {
            using (var place = new DataPlace())
            {
                place.Set("OcrSavePath", "");
                Data.UpJmconfig("cookie", Cookie);
                // The expected folder is built from place.Dir, which DataPlace set as both
                // MyDocPath and ocrsave.
                Assert.Equal(Path.Combine(place.Dir, Data.OcrSaveDirName), Data.OcrSavePath());
            }
        }

        // 表名是中文时去掉符号后不足十个字母，脸图名取全部
        [Fact]
        public void SetFaceName_ShortName_KeepsWholeName()
        {
            using (var place = new DataPlace())
            {
                // "ocr_表格face" reduces to "ocrface", only 7 letters, so the whole name is used
                // under the face folder in the test folder.
                Assert.Equal(Path.Combine(place.Dir, "face", "ocrface.png"), Data.SetFaceName("ocr_表格face"));
            }
        }

        // config.json 里没有的键读出空，config.json 不能被删掉
        [Fact]
        public void ReadConfigjsonV_MissingKey_GivesEmpty_AndKeepsConfig()
        {
            // No DataPlace is used here, so the config.json next to the test program is read and
            // must have sheetname set to evridor.
            Assert.Equal("", Data.ReadConfigjsonV("nokey"));
            Assert.Equal("evridor", Data.ReadConfigjsonV("sheetname"));
        }

        [Theory]
        [InlineData("42", 42)]
        [InlineData("", 0)]
        [InlineData(null, 0)]
        [InlineData("4x", 0)]
        [InlineData("12.5", 12)]
        public void DataStingToint_NumberOrZero(string value, int expected)
        {
            // The cases show that a fraction is cut off ("12.5" gives 12) and that null, empty or
            // mixed text gives 0.
            Assert.Equal(expected, Data.DataStingToint(value));
        }
    }
}
