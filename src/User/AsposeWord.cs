using System.IO;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using NPOI.XWPF.UserModel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace evridor.User
{
    /// <summary>
    /// 在识别结果PDF、Word中插入图片（印章），单位为磅，原文件保存
    /// </summary>
    internal class AsposeWord
    {
        private const int Emu = 12700;

        public static void PdfAddImage(string file, string image, float x, float y, float w, float h)
        {
            using (PdfDocument document = PdfReader.Open(file, PdfDocumentOpenMode.Modify))
            {
                using (XGraphics gfx = XGraphics.FromPdfPage(document.Pages[0]))
                using (XImage ximage = XImage.FromFile(image))
                {
                    gfx.DrawImage(ximage, x, y, w, h);
                }
                document.Save(file);
            }
        }

        public static void DocxInsertImage(string file, string image, float x, float y, float w, float h)
        {
            XWPFDocument document;
            using (var stream = Pic.FileToStream(file))
            {
                document = new XWPFDocument(stream);
            }
            var paragraph = document.Paragraphs.Count > 0 ? document.Paragraphs[0] : document.CreateParagraph();
            var run = paragraph.CreateRun();
            using (var picture = File.OpenRead(image))
            {
                run.AddPicture(picture, (int)PictureType.JPEG, Path.GetFileName(image), (int)(w * Emu), (int)(h * Emu));
            }
            // 嵌入式图片改为按页面坐标浮动
            var drawing = run.GetCTR().GetDrawingList()[0];
            var inline = drawing.inline[0];
            drawing.inline.Clear();
            drawing.anchor.Add(new CT_Anchor
            {
                simplePos = new CT_Point2D(),
                positionH = new CT_PosH { relativeFrom = ST_RelFromH.page, posOffset = (int)(x * Emu) },
                positionV = new CT_PosV { relativeFrom = ST_RelFromV.page, posOffset = (int)(y * Emu) },
                extent = inline.extent,
                effectExtent = new CT_EffectExtent(),
                wrapNone = new CT_WrapNone(),
                docPr = inline.docPr,
                cNvGraphicFramePr = inline.cNvGraphicFramePr,
                graphic = inline.graphic,
                allowOverlap = true,
                layoutInCell = true
            });
            using (var output = File.Create(file))
            {
                document.Write(output);
            }
        }
    }
}
