/*
 * Checks OcrStatusManager's JSON status store inside a DataPlace scope. Records are written under
 * a name plus a page digit, such as "照片.png0", and are queried with ".jpg" appended. The path and
 * last-modified time come from a "<url-encoded name>_path" entry. Tests cover recording and
 * removing, name normalisation in GetJpgName, the three cleanup routines, and recovery from a
 * corrupt store file.
 */
using System;
using System.IO;
using evridor.User;
using Xunit;

namespace evridor.Tests
{
    public class OcrStatusManagerTests
    {
        public OcrStatusManagerTests()
        {
            TestSite.Use();
        }

        // NotTif 以 “文件名.扩展名0” 登记，列表以 “….jpg” 查询；路径取 PicHandle 放进 Cache 的 “名_path”
        [Fact]
        public void UpdateOcrStatus_RecordsPathTimeAndStatus_KeepsRecognised_Removes()
        {
            using (var place = new DataPlace())
            {
                string src = place.File("照片.png");
                File.WriteAllText(src, "x");
                var time = new DateTime(2024, 8, 22, 16, 26, 37);
                // The write time is fixed so the stored last-modified text can be compared after
                // DateTime.Parse.
                File.SetLastWriteTime(src, time);
                place.Set(System.Web.HttpUtility.UrlEncode("照片", System.Text.Encoding.UTF8) + "_path", src);

                OcrStatusManager.UpdateOcrStatus("照片.png0");
                Assert.False(OcrStatusManager.GetOcrStatus("照片.png0.jpg"));
                Assert.Equal(src, OcrStatusManager.GetOcrPathname("照片.png0.jpg"));
                Assert.Equal(time, DateTime.Parse(OcrStatusManager.GetOcrLastModified("照片.png0.jpg")));

                // Once a record is marked true, a later update with false alone does not clear it.
                OcrStatusManager.UpdateOcrStatus("照片.png0", true);
                OcrStatusManager.UpdateOcrStatus("照片.png0", false);
                Assert.True(OcrStatusManager.GetOcrStatus("照片.png0.jpg"));

                // A third argument of true removes the record: status reads false, the path reads
                // "", and the store is left empty.
                OcrStatusManager.UpdateOcrStatus("照片.png0", false, true);
                Assert.False(OcrStatusManager.GetOcrStatus("照片.png0.jpg"));
                Assert.Equal("", OcrStatusManager.GetOcrPathname("照片.png0.jpg"));
                Assert.Empty(OcrStatusManager.LoadOcrStatus());
            }
        }

        // 注释给出的名字形式：完整路径、文件名.jpg、url编码文件名.jpg、双重编码、非jpg扩展名
        [Theory]
        [InlineData("/tmp/jm/20231020_191639.jpg", "20231020_191639")]
        [InlineData("20231020_191639.jpg", "20231020_191639")]
        [InlineData("%E4%B8%AD%E6%96%87.jpg", "%e4%b8%ad%e6%96%87")]
        [InlineData("%25E4%25B8%25AD%25E6%2596%2587.jpg", "%e4%b8%ad%e6%96%87")]
        [InlineData("中文.pdf3", "%e4%b8%ad%e6%96%87.pdf3")]
        [InlineData("%e4%b8%ad%e6%96%87.pdf3", "%e4%b8%ad%e6%96%87.pdf3")]
        public void GetJpgName_GivesUrlEncodedNameWithoutJpg(string name, string expected)
        {
            // Results drop the path and ".jpg" and URL-encode the name with lowercase hex. Encoded
            // or double-encoded input comes out encoded once, and an extension other than .jpg is
            // kept.
            Assert.Equal(expected, OcrStatusManager.GetJpgName(name));
        }

        [Fact]
        public void CleanUps_DropRecordsWithoutPicture_DeleteRecognisedPictures_DeleteOldStore()
        {
            using (var place = new DataPlace())
            {
                string jpgDir = Data.JmOcrFile();
                File.WriteAllText(Path.Combine(jpgDir, "中文.pdf1.jpg"), "x");
                File.WriteAllText(Path.Combine(jpgDir, "done.png0.jpg"), "x");
                OcrStatusManager.UpdateOcrStatus("中文.pdf1");
                OcrStatusManager.UpdateOcrStatus("gone.png0");
                OcrStatusManager.UpdateOcrStatus("done.png0", true);

                // The record for gone.png0 is dropped because JmOcrFile has no gone.png0.jpg.
                // Stored names are URL-encoded, which is why the first entry appears encoded.
                OcrStatusManager.DeleteFileIfOnFile();
                Assert.Equal(new[] { "%e4%b8%ad%e6%96%87.pdf1", "done.png0" },
                    OcrStatusManager.LoadOcrStatus().ConvertAll(s => s.FileName));

                // Only the recognised record's jpg and record go; the unrecognised one stays.
                OcrStatusManager.DeleteFileOK();
                Assert.False(File.Exists(Path.Combine(jpgDir, "done.png0.jpg")));
                Assert.True(File.Exists(Path.Combine(jpgDir, "中文.pdf1.jpg")));
                Assert.Single(OcrStatusManager.LoadOcrStatus());

                // A freshly written store survives, and once its write time is 49 hours back it is
                // deleted.
                OcrStatusManager.DeleteFileIfOlderThan48Hours();
                Assert.True(File.Exists(OcrStatusManager.JsonFilePath));
                File.SetLastWriteTime(OcrStatusManager.JsonFilePath, DateTime.Now.AddHours(-49));
                OcrStatusManager.DeleteFileIfOlderThan48Hours();
                Assert.False(File.Exists(OcrStatusManager.JsonFilePath));
            }
        }

        [Fact]
        public void BrokenStore_ReadsEmpty_AndNextUpdateRewritesIt()
        {
            using (var place = new DataPlace())
            {
                // The JSON is cut off. Loading gives an empty list instead of throwing, and the
                // next update writes a valid store.
                File.WriteAllText(OcrStatusManager.JsonFilePath, "[{\"FileName\": broken");
                Assert.Empty(OcrStatusManager.LoadOcrStatus());
                OcrStatusManager.UpdateOcrStatus("a.png0", true);
                Assert.True(OcrStatusManager.GetOcrStatus("a.png0.jpg"));
            }
        }
    }
}
