/*
 * Stamps an image onto an existing result file in place: on the first page of a PDF through
 * PdfSharp, or into a .docx as a picture floating at page coordinates. For .docx, the package is
 * opened from memory and the image becomes a new media part linked from the main document part. A
 * hand-built w:r holding a wp:anchor is then appended to the first top-level paragraph by editing
 * document.xml as XML. Positions and sizes arrive in points and are converted to EMU.
 */
using System;
using System.IO;
using System.Security;
using System.Xml;
using NPOI.OpenXml4Net.OPC;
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
        /// <summary>
        /// EMUs per point (914400 per inch over 72 points); e.g. x = 100 pt becomes posOffset
        /// 1270000.
        /// </summary>
        private const int Emu = 12700;
        private const string Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

        /// <summary>
        /// Draws on the first page only and saves back over the same path. x, y, w and h go
        /// straight to PdfSharp, whose page units are points measured from the top-left corner.
        /// </summary>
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

        /// <summary>
        /// 印章按页面坐标浮动（wp:anchor）插进第一段。在NPOI的OPC包上直接改document.xml：
        /// NPOI 2.4.1的XWPF写出的wp:anchor不合格式，读进再写出还会把已有的浮动图片写坏
        /// </summary>
        public static void DocxInsertImage(string file, string image, float x, float y, float w, float h)
        {
            byte[] result;
            // The whole file is read into memory first, so nothing holds it open when it is
            // overwritten at the end.
            using (var input = Pic.FileToStream(file))
            {
                OPCPackage package = OPCPackage.Open(input);
                PackagePart main = package.GetPart(package.GetRelationshipsByType(PackageRelationshipTypes.CORE_DOCUMENT).GetRelationship(0));
                // A random name keeps the new part from colliding with existing media; the image
                // bytes are copied unchanged into a part typed image/jpeg.
                var mediaName = PackagingUriHelper.CreatePartName("/word/media/" + Min.RandStr() + ".jpeg");
                using (var media = package.CreatePart(mediaName, "image/jpeg").GetOutputStream())
                {
                    byte[] bytes = File.ReadAllBytes(image);
                    media.Write(bytes, 0, bytes.Length);
                }
                // This relationship id is what the run's a:blip r:embed refers to.
                string relId = main.AddRelationship(mediaName, TargetMode.Internal, PackageRelationshipTypes.IMAGE_PART).Id;

                var xml = new XmlDocument { PreserveWhitespace = true };
                using (var read = main.GetInputStream())
                {
                    xml.Load(read);
                }
                // The new docPr id is one above the largest existing one, and ids that do not
                // parse count as 0; e.g. ids 1 and 4 give 5, and no ids give 1.
                int id = 0;
                foreach (XmlElement docPr in xml.GetElementsByTagName("docPr", Wp))
                {
                    int.TryParse(docPr.GetAttribute("id"), out int n);
                    id = Math.Max(id, n);
                }
                var run = new XmlDocument();
                // Points are scaled to EMU and truncated, e.g. w = 50.5 gives 641350; the file
                // name is XML-escaped because it is placed in two name attributes.
                run.LoadXml(string.Format(AnchorRun, (int)(x * Emu), (int)(y * Emu), (int)(w * Emu), (int)(h * Emu), id + 1,
                    SecurityElement.Escape(Path.GetFileName(image)), relId));
                var body = xml.GetElementsByTagName("body", W)[0];
                XmlNode paragraph = null;
                // Only direct children of body are looked at, and the first w:p wins; later
                // matches are ignored.
                foreach (XmlNode child in body.ChildNodes)
                {
                    if (paragraph == null && child.LocalName == "p" && child.NamespaceURI == W)
                    {
                        paragraph = child; // 正文第一段（不进表格）
                    }
                }
                // With no top-level paragraph, an empty w:p is put at the start of body to carry
                // the picture run.
                paragraph = paragraph ?? body.PrependChild(xml.CreateElement("w", "p", W));
                paragraph.AppendChild(xml.ImportNode(run.DocumentElement, true));
                using (var write = main.GetOutputStream())
                {
                    xml.Save(write);
                }
                // The package is saved to a buffer and written over file only after the input
                // stream has been disposed.
                using (var output = new MemoryStream())
                {
                    package.Save(output);
                    result = output.ToArray();
                }
            }
            File.WriteAllBytes(file, result);
        }

        private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        // {0},{1} 位置 {2},{3} 大小（EMU） {4} docPr id {5} 名字 {6} 图片关系id
        private const string AnchorRun = "<w:r xmlns:w=\"" + W + "\" xmlns:wp=\"" + Wp + "\"" +
            " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"" +
            " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><w:drawing>" +
            "<wp:anchor distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" simplePos=\"0\" relativeHeight=\"251659264\" behindDoc=\"0\" locked=\"0\" layoutInCell=\"1\" allowOverlap=\"1\">" +
            "<wp:simplePos x=\"0\" y=\"0\"/><wp:positionH relativeFrom=\"page\"><wp:posOffset>{0}</wp:posOffset></wp:positionH>" +
            "<wp:positionV relativeFrom=\"page\"><wp:posOffset>{1}</wp:posOffset></wp:positionV><wp:extent cx=\"{2}\" cy=\"{3}\"/>" +
            "<wp:effectExtent l=\"0\" t=\"0\" r=\"0\" b=\"0\"/><wp:wrapNone/><wp:docPr id=\"{4}\" name=\"{5}\"/>" +
            "<wp:cNvGraphicFramePr><a:graphicFrameLocks noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>" +
            "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>" +
            "<pic:nvPicPr><pic:cNvPr id=\"0\" name=\"{5}\"/><pic:cNvPicPr/></pic:nvPicPr>" +
            "<pic:blipFill><a:blip r:embed=\"{6}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
            "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{2}\" cy=\"{3}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>" +
            "</pic:pic></a:graphicData></a:graphic></wp:anchor></w:drawing></w:r>";
    }
}
