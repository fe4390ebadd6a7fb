/*
 * Calls Img2Pdf_lib directly, inside the test process and without the executable, to check three
 * things. It checks parameter validation through Lib.CheckStringParams, grey-level reduction
 * through Lib.ToGrayScale on a small uniform bitmap, and the package and navigation XML that
 * EpubDocument builds. The EPUB test writes a real file, deletes it, and then reads the Opf and
 * Ncx documents that the object still holds in memory.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using Img2Pdf_lib;
using Xunit;

namespace Img2Pdf_tests
{
    /// <summary>
    /// Calls the rules that the jobs rest on: the parameter check, the grey levels and the EPUB writer.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// An empty expected message means no exception. The rows also show that an empty height,
        /// width or double-page value passes, so the error then names the next bad value.
        /// </summary>
        [Theory]
        [InlineData("missing", "768", "1024", "landscape", "0", "0", "pdf", "source does not exists : ")]
        [InlineData("file", "768", "1024", "landscape", "0", "0", "pdf", "source is not a zip file : ")]
        [InlineData("folder", "7x", "1024", "landscape", "0", "0", "pdf", "width is invalid : 7x")]
        [InlineData("folder", "768", "", "landscape", "0", "0", "pdf", "")]
        [InlineData("folder", "", "tall", "landscape", "0", "0", "pdf", "height is invalid : tall")]
        [InlineData("folder", "768", "1024", "split_up", "0", "0", "pdf", "double page parameter is invalid (landscape, portrait, split_ltr or split_rtl) : split_up")]
        [InlineData("folder", "768", "1024", "", "2", "0", "pdf", "grayscale is invalid : 2")]
        [InlineData("folder", "768", "1024", "portrait", "16", "5", "pdf", "contrast is invalid : 5")]
        [InlineData("folder", "768", "1024", "split_rtl", "256", "4", "mobi", "output is invalid : mobi")]
        public void CheckStringParamsNamesTheWrongValue(string strSource, string strWidth, string strHeight, string strDblPage, string strGrayscale, string strContrast, string strOutput, string strMessage)
        {
            // "folder" maps to the temp folder, which always exists; "file" maps to the test
            // assembly, an existing file that is not a zip; anything else maps to a fresh path
            // that does not exist.
            string strPath = strSource == "folder" ? Path.GetTempPath() : strSource == "file" ? typeof(RuleTests).Assembly.Location : Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N"));
            // Record.Exception returns null when nothing is thrown.
            Exception objError = Record.Exception(() => Lib.CheckStringParams(strPath, strWidth, strHeight, strDblPage, strGrayscale, strContrast, strOutput));
            if (strMessage.Length == 0)
            {
                Assert.Null(objError);
            }
            else
            {
                // The message is matched as a prefix, because the path part of messages such as
                // "source does not exists : " varies.
                Assert.StartsWith(strMessage, objError.Message);
            }
        }
        /// <summary>
        /// Each row gives the level count, the contrast, the input grey and the expected grey: for
        /// example, 4 levels turn 100 into 80 at contrast 0 and into 0 at contrast 1.
        /// </summary>
        [Theory]
        [InlineData(4, 0, 100, 80)]
        [InlineData(4, 4, 80, 80)]
        [InlineData(4, 1, 100, 0)]
        [InlineData(4, 2, 100, 80)]
        [InlineData(4, 1, 250, 255)]
        [InlineData(16, 1, 190, 176)]
        [InlineData(16, 1, 205, 208)]
        public void ToGrayScalePicksTheNearestLevelAndShiftsItDown(int intLevel, int intContrast, int intGrey, int intExpected)
        {
            // The bitmap is 24-bit with no alpha channel and is filled with a single grey, so
            // every pixel should end the same.
            using (Bitmap objBmp = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
            {
                for (int intX = 0; intX < 3; intX++)
                {
                    for (int intY = 0; intY < 2; intY++)
                    {
                        objBmp.SetPixel(intX, intY, Color.FromArgb(intGrey, intGrey, intGrey));
                    }
                }
                Lib.ToGrayScale(objBmp, intLevel, intContrast);
                // Checking the last pixel, (2, 1), shows that the conversion reached the far
                // corner.
                Assert.Equal(Color.FromArgb(intExpected, intExpected, intExpected), objBmp.GetPixel(2, 1));
            }
        }
        [Fact]
        public void EpubItemsGetIdsPathsAndOneCoverGuide()
        {
            // A unique file name keeps parallel runs apart.
            string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".epub");
            EpubDocument objEpub = new EpubDocument(strPath);
            objEpub.AddCss("style.css", "body{}");
            objEpub.AddImage("I0001.jpg", new byte[] { 1, 2, 3 });
            objEpub.AddXhtml("P0001.xml", "<html/>");
            objEpub.AddXhtmlCover("COVER.xml", "<html/>");
            objEpub.AddXhtmlCover("COVER2.xml", "<html/>");
            objEpub.Title = "Title";
            objEpub.Creator = "Author";
            // Close writes the file; Opf and Ncx remain readable afterwards, so the file is
            // deleted at once.
            objEpub.Close();
            File.Delete(strPath);
            XmlNamespaceManager objNs = new XmlNamespaceManager(new NameTable());
            objNs.AddNamespace("opf", "http://www.idpf.org/2007/opf");
            objNs.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            objNs.AddNamespace("ncx", "http://www.daisy.org/z3986/2005/ncx/");
            // CSS items get S-numbered ids and paths under CONTENT/css.
            XmlElement objCss = (XmlElement)objEpub.Opf.SelectSingleNode("//opf:item[@id='S0001']", objNs);
            Assert.Equal("CONTENT/css/style.css", objCss.GetAttribute("href"));
            Assert.Equal("text/css", objCss.GetAttribute("media-type"));
            Assert.Equal("CONTENT/image/I0001.jpg", ((XmlElement)objEpub.Opf.SelectSingleNode("//opf:item[@id='I0001']", objNs)).GetAttribute("href"));
            Assert.Equal("P0001", ((XmlElement)objEpub.Opf.SelectSingleNode("//opf:spine/opf:itemref", objNs)).GetAttribute("idref"));
            Assert.Single(objEpub.Opf.SelectNodes("//opf:spine/opf:itemref", objNs));
            // Both covers are added with the id COVER, but only one guide is written, and it
            // points at the first cover.
            Assert.Equal(2, objEpub.Opf.SelectNodes("//opf:item[@id='COVER']", objNs).Count);
            Assert.Single(objEpub.Opf.SelectNodes("//opf:guide", objNs));
            Assert.Equal("CONTENT/xhtml/COVER.xml", objEpub.Opf.SelectSingleNode("//opf:guide/opf:reference/@href", objNs).Value);
            Assert.Equal("Title", objEpub.Opf.SelectSingleNode("//dc:title", objNs).InnerText);
            Assert.Equal("Author", objEpub.Ncx.SelectSingleNode("//ncx:docAuthor/ncx:text", objNs).InnerText);
            // The package identifier is reused as the NCX dtb:uid.
            Assert.Equal(objEpub.Identifier, objEpub.Ncx.SelectSingleNode("//ncx:meta[@name='dtb:uid']/@content", objNs).Value);
        }
    }
}
