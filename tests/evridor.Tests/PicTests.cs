/*
 * Checks the Pic and Min image routines on files made with Magick.NET inside a DataPlace scope.
 * Covered are page numbers parsed from file names, cutting long images, scale factors and
 * thumbnails, compression, cropping, rotation, format conversion, and inserting cropped figure
 * regions into Word and PDF files. Jpg writes a solid sky-blue JPEG of a given size and quality,
 * and Document makes the target: a one-page PDF or a one-paragraph docx. Results are checked by
 * reopening them with MagickImageInfo, NPOI XWPF or PdfSharp.
 */
using System.IO;
using System.Linq;
using evridor.User;
using ImageMagick;
using NPOI.XWPF.UserModel;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace evridor.Tests
{
    public class PicTests
    {
        public PicTests()
        {
            TestSite.Use();
        }

        private static string Jpg(string file, uint w, uint h, int quality = 90)
        {
            using (var image = new MagickImage(MagickColors.SkyBlue, w, h))
            {
                // Quality is a uint in this Magick.NET API, hence the cast from the int parameter.
                image.Quality = (uint)quality;
                image.Write(file, MagickFormat.Jpeg);
            }
            return file;
        }

        private static MagickImageInfo Info(string file) => new MagickImageInfo(file);

        // 页码：.jpg 前那个扩展名末尾的数字（SavePages/NotTif/SetCutImageAuto 起的名字）
        [Theory]
        [InlineData("a.pdf3.jpg", 3)]
        [InlineData("/tmp/x.y/doc.tif12.jpg", 12)]
        [InlineData("photo.png0.jpg", 0)]
        [InlineData("20231020_191639.jpg", 0)]
        public void FilePage_TakesNumberBeforeJpg(string name, int page)
        {
            // A name with no extension before .jpg, such as the timestamp name, gives page 0.
            Assert.Equal(page, Pic.FilePage(name));
        }

        // 长图切成不高于 Data.cutAuto 的几张，普通图原样返回，坏图 null
        [Fact]
        public void CutImageAuto_CutsLongPicture_KeepsNormal_NullWhenBroken()
        {
            using (var place = new DataPlace())
            {
                // A 400x4000 image must become 3 pieces, each no taller than Data.cutAuto, with
                // the width unchanged. Heights must add up to 4000, so no rows are lost or
                // repeated.
                var pieces = Pic.CutImageAuto(Jpg(place.File("long.jpg"), 400, 4000));
                Assert.Equal(3, pieces.Count);
                Assert.All(pieces, p => Assert.True(Info(p).Height <= Data.cutAuto && Info(p).Width == 400));
                Assert.Equal(4000u, (uint)pieces.Sum(p => Info(p).Height));

                // A 1500x2500 image needs no cut and comes back as a list holding only its own
                // path.
                string normal = Jpg(place.File("normal.jpg"), 1500, 2500);
                Assert.Equal(new[] { normal }, Pic.CutImageAuto(normal));

                File.WriteAllText(place.File("broken.jpg"), "not a picture");
                Assert.Null(Pic.CutImageAuto(place.File("broken.jpg")));
            }
        }

        [Fact]
        public void TimesAndGetSmallsx_ScaleLongSideIntoMax_EmptyCacheOnFailure()
        {
            using (var place = new DataPlace())
            {
                string big = Jpg(place.File("big.jpg"), 4000, 2000);
                // The factor fits the long side into the maximum: 3300/4000 = 0.825. A 100x50
                // image already within 3300 gives 1 when the third argument is true. With false,
                // the same image against 200 gives 200/100 = 2, an enlargement.
                Assert.Equal(0.825m, Pic.Times(big, 3300, true));
                Assert.Equal(1m, Pic.Times(Jpg(place.File("small.jpg"), 100, 50), 3300, true));
                Assert.Equal(2m, Pic.Times(place.File("small.jpg"), 200, false));

                string outjpg = place.File("out.jpg");
                // Scaling 4000 by 0.825 gives a width of 3300, and the output path is stored in
                // Cache as sxThumPic. A failed conversion stores "" there, and the key is then
                // deleted so later tests see no value.
                Pic.GetSmallsx(big, 0.825m, outjpg, true);
                Assert.Equal(outjpg, Cache.GetCache("sxThumPic"));
                Assert.Equal(3300u, Info(outjpg).Width);

                File.WriteAllText(place.File("broken.jpg"), "not a picture");
                Pic.GetSmallsx(place.File("broken.jpg"), 0.5m, place.File("out2.jpg"), true);
                Assert.Equal("", Cache.GetCache("sxThumPic"));
                Cache.Delkey("sxThumPic");
            }
        }

        [Fact]
        public void CompressionCutAndRotate_WriteWhatTheyAreAskedFor()
        {
            using (var place = new DataPlace())
            {
                string jpg = Jpg(place.File("a.jpg"), 600, 300, 100);
                // The image is written at quality 100 and compressed to 30. The read-back quality
                // is allowed to fall anywhere in 25-35.
                Pic.CompressionImage(jpg, 30);
                Assert.InRange(new MagickImage(jpg).Quality, 25u, 35u);

                // The result of 200x80 matches the last two arguments, and the file is written to
                // JmOcrFileLs.
                string cut = Pic.CutImage(jpg, 100, 50, 200, 80);
                Assert.Equal(Data.JmOcrFileLs(), Path.GetDirectoryName(cut));
                Assert.Equal(new uint[] { 200, 80 }, new[] { Info(cut).Width, Info(cut).Height });

                // Rotating a 600x300 image by 90 degrees swaps its sides to 300x600.
                string rotated = Pic.RotateImage(jpg, 90);
                Assert.Equal(new uint[] { 300, 600 }, new[] { Info(rotated).Width, Info(rotated).Height });
            }
        }

        [Fact]
        public void ConvertImageToJpg_KeepsCommonFormats_ConvertsOthers()
        {
            using (var place = new DataPlace())
            {
                string png = place.File("a.png");
                string tga = place.File("a.tga");
                using (var image = new MagickImage(MagickColors.Red, 50, 40))
                {
                    image.Write(png, MagickFormat.Png);
                    image.Write(tga, MagickFormat.Tga);
                }
                // A PNG comes back as the same path, and so does a .bmp path that does not exist.
                // A TGA is converted to a JPEG in JmOcrFileLs.
                Assert.Equal(png, Min.ConvertImageToJpg(png));
                Assert.Equal(place.File("none.bmp"), Min.ConvertImageToJpg(place.File("none.bmp")));

                string jpg = Min.ConvertImageToJpg(tga);
                Assert.Equal(Data.JmOcrFileLs(), Path.GetDirectoryName(jpg));
                Assert.Equal(MagickFormat.Jpeg, Info(jpg).Format);
            }
        }

        private static string Document(string file)
        {
            if (file.EndsWith(".pdf"))
            {
                using (var pdf = new PdfDocument())
                {
                    pdf.AddPage();
                    pdf.Save(file);
                }
                return file;
            }
            var word = new XWPFDocument();
            word.CreateParagraph().CreateRun().SetText("识别结果");
            using (var fs = File.Create(file)) word.Write(fs);
            return file;
        }

        /// <summary>
        /// There are two figure boxes in scan pixels with TimesW and TimesH of 2. Offsets are
        /// divided by these factors, and docx offsets are in EMU at 12700 per point.
        /// </summary>
        private const string Figures = "{\"words\":\"x\",\"figure\":[{\"X\":100,\"Y\":80,\"W\":200,\"H\":120,\"Deg\":0,\"TimesW\":2,\"TimesH\":2}," +
            "{\"X\":400,\"Y\":300,\"W\":100,\"H\":100,\"Deg\":0,\"TimesW\":2,\"TimesH\":2}]}";

        private static XWPFDocument Word(string file)
        {
            using (var fs = File.OpenRead(file)) return new XWPFDocument(fs);
        }

        // 识别结果里的 figure 区域从原图切下，按 TimesW/TimesH 换成磅，浮动插进 docx、画进 pdf
        [Theory]
        [InlineData(".docx")]
        [InlineData(".pdf")]
        public void Json2ArrayAddimg_PutsStampsIntoDocument(string ext)
        {
            using (var place = new DataPlace())
            {
                string doc = Document(place.File("result" + ext));
                // The docx must get two media pictures, anchored as floating with wrapNone and
                // given ids 1 and 2. The PDF page must list two image XObjects.
                Min.Json2ArrayAddimg(Figures, doc, Jpg(place.File("scan.jpg"), 800, 600), "True");

                if (ext == ".pdf")
                {
                    using (var pdf = PdfReader.Open(doc, PdfDocumentOpenMode.Import))
                    {
                        // Counts the entries in the page's /XObject resources whose referenced
                        // dictionary has /Subtype /Image.
                        var xobjects = pdf.Pages[0].Resources.Elements.GetDictionary("/XObject");
                        Assert.Equal(2, xobjects.Elements.Values.Count(v =>
                            ((PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)v).Value).Elements.GetName("/Subtype") == "/Image"));
                    }
                }
                else
                {
                    var word = Word(doc);
                    Assert.Equal(2, word.AllPictures.Count(p => p.GetPackagePart().PartName.Name.StartsWith("/word/media/")));
                    string xml = new StreamReader(word.GetPackagePart().GetInputStream()).ReadToEnd();
                    Assert.Contains("<wp:posOffset>635000</wp:posOffset>", xml); // X 100px / 2 = 50pt
                    Assert.Contains("<wp:posOffset>508000</wp:posOffset>", xml); // Y 80px / 2 = 40pt
                    // Splitting on "<wp:wrapNone" gives one more piece than there are matches,
                    // hence the minus one.
                    Assert.Equal(2, xml.Split(new[] { "<wp:wrapNone" }, 0).Length - 1);
                    Assert.Contains("id=\"1\"", xml);
                    Assert.Contains("id=\"2\"", xml);
                }
            }
        }

        // 同一秒里接着处理两张图：第二份文档要的是第二张图上的印章
        [Fact]
        public void Json2ArrayAddimg_NextPictureInSameSecond_GetsItsOwnStamp()
        {
            using (var place = new DataPlace())
            {
                // Both calls must fall inside one second of GetTimeStamp. The loop waits until the
                // millisecond is 50 or less, just after a second boundary, and retries up to three
                // times if the second has changed.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    string red = place.File("red.jpg"), blue = place.File("blue.jpg");
                    using (var image = new MagickImage(MagickColors.Red, 800, 600)) image.Write(red, MagickFormat.Jpeg);
                    using (var image = new MagickImage(MagickColors.Blue, 800, 600)) image.Write(blue, MagickFormat.Jpeg);
                    string doc1 = Document(place.File("r" + attempt + ".docx")), doc2 = Document(place.File("b" + attempt + ".docx"));
                    while (System.DateTime.UtcNow.Millisecond > 50) System.Threading.Thread.Sleep(5);
                    string second = Min.GetTimeStamp();
                    Min.Json2ArrayAddimg(Figures, doc1, red, "True");
                    Min.Json2ArrayAddimg(Figures, doc2, blue, "True");
                    if (Min.GetTimeStamp() != second) continue;

                    // Pixel (5,5) of the second document's first picture must be bluer than it is
                    // red, so it was cut from the blue scan and not from the red one.
                    var pixel = new MagickImage(Word(doc2).AllPictures[0].Data).GetPixels().GetPixel(5, 5).ToColor();
                    Assert.True(pixel.B > pixel.R, "stamp colour " + pixel);
                    return;
                }
            }
        }
    }
}
