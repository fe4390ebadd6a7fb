/*
 * Tests the built Img2Pdf.exe by starting it under mono as a child process, giving it images drawn
 * in a temporary folder, and inspecting what it writes: PDFs through iTextSharp's PdfReader, and
 * EPUBs as zip archives through SharpZipLib and XmlDocument. RunImg2Pdf returns standard output
 * and standard error as one string, and the tests search that text for progress lines and error
 * messages. The output file is named after its source and placed beside it, so folder "x" gives
 * "x.pdf" or "x.epub". xUnit creates a new instance for each test, so each test gets its own
 * strRoot, and Dispose deletes that folder afterwards.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using iTextSharp.text.pdf;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Img2Pdf_tests
{
    /// <summary>
    /// Runs the built Img2Pdf.exe under mono, the way a user starts it, on images drawn here.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The executable is expected in the test assembly's own output directory.
        /// </summary>
        private static string strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Img2Pdf.exe");
        /// <summary>
        /// This is an instance field, so each test instance gets a fresh Guid and no two tests
        /// share files.
        /// </summary>
        private string strRoot = Path.Combine(Path.GetTempPath(), "img2pdf-" + Guid.NewGuid().ToString("N"));
        public void Dispose()
        {
            // Some tests never create strRoot, for example NoArgumentPrintsHelp, so the folder is
            // deleted only if it exists.
            if (Directory.Exists(strRoot))
            {
                Directory.Delete(strRoot, true);
            }
        }
        private static string RunImg2Pdf(params string[] arrArgs)
        {
            // Each argument is wrapped in double quotes so that temp paths containing spaces stay
            // one argument; with no arguments the command line is just the quoted exe path.
            ProcessStartInfo objInfo = new ProcessStartInfo("mono", "\"" + strExe + "\" " + string.Join(" ", Array.ConvertAll(arrArgs, strArg => "\"" + strArg + "\"")));
            objInfo.UseShellExecute = false;
            objInfo.RedirectStandardInput = true;
            objInfo.RedirectStandardOutput = true;
            objInfo.RedirectStandardError = true;
            Process objProcess = Process.Start(objInfo);
            // Closing stdin gives the program end of input, so it does not sit waiting on the
            // keyboard.
            objProcess.StandardInput.Close();
            // Standard output comes first in the returned text and standard error follows, so a
            // test can match text from either stream.
            string strOutput = objProcess.StandardOutput.ReadToEnd() + objProcess.StandardError.ReadToEnd();
            objProcess.WaitForExit();
            return strOutput;
        }
        private string NewFolder(string strName)
        {
            // A name such as "book/sub" makes a nested folder; CreateDirectory also creates
            // missing parents and does not fail if the folder already exists.
            string strDir = Path.Combine(strRoot, strName);
            Directory.CreateDirectory(strDir);
            return strDir;
        }
        /// <summary>
        /// Saves an image of intWidth x intHeight, its left half in objLeft and its right half in objRight.
        /// </summary>
        private static void SaveImage(string strPath, int intWidth, int intHeight, Color objLeft, Color objRight)
        {
            using (Bitmap objBmp = new Bitmap(intWidth, intHeight))
            {
                using (Graphics objGraphics = Graphics.FromImage(objBmp))
                {
                    objGraphics.Clear(objLeft);
                    // The right fill starts at intWidth / 2 and is intWidth - intWidth / 2 wide,
                    // so odd widths are covered too: for width 5 the left keeps columns 0-1 and
                    // the right covers columns 2-4.
                    objGraphics.FillRectangle(new SolidBrush(objRight), intWidth / 2, 0, intWidth - intWidth / 2, intHeight);
                }
                // Any path not ending in ".png" is saved as JPEG, which is lossy, so colour checks
                // elsewhere use thresholds rather than exact values.
                objBmp.Save(strPath, strPath.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
            }
        }
        private static Bitmap ReadEpubImage(string strEpub, string strName)
        {
            using (ZipFile objZip = new ZipFile(strEpub))
            {
                // The entry is copied into memory before the zip is disposed, and the MemoryStream
                // is left open because a GDI+ Bitmap keeps reading from its source stream.
                MemoryStream objMemory = new MemoryStream();
                objZip.GetInputStream(objZip.GetEntry("CONTENT/image/" + strName)).CopyTo(objMemory);
                return new Bitmap(objMemory);
            }
        }
        private static string ReadEpubText(string strEpub, string strName)
        {
            using (ZipFile objZip = new ZipFile(strEpub))
            {
                // Text entries are looked up by their full name from the archive root, such as
                // "mimetype" or "package.opf".
                return new StreamReader(objZip.GetInputStream(objZip.GetEntry(strName))).ReadToEnd();
            }
        }
        [Fact]
        public void NoArgumentPrintsHelp()
        {
            string strOutput = RunImg2Pdf();
            Assert.Contains("Syntax :", strOutput);
            Assert.Contains("d : landscape, portrait, split_ltr(1) or split_rtl(2) (for double page), 'landscape' by default", strOutput);
            Assert.Contains("g : grayscale (4, 8, 16 or 256), none by default", strOutput);
            Assert.Contains("o : output format (pdf or epub), 'pdf' by default", strOutput);
        }
        [Fact]
        public void FolderBecomesPdfWithOnePagePerImage()
        {
            string strDir = NewFolder("book");
            SaveImage(Path.Combine(strDir, "03.png"), 900, 300, Color.Blue, Color.Blue);
            SaveImage(Path.Combine(strDir, "01.png"), 300, 450, Color.Red, Color.Red);
            SaveImage(Path.Combine(strDir, "02.jpg"), 900, 300, Color.Green, Color.Green);
            SaveImage(Path.Combine(NewFolder("book/sub"), "01.png"), 300, 450, Color.Red, Color.Red);
            File.WriteAllText(Path.Combine(NewFolder("book/empty"), "notes.txt"), "no image");
            // inner.zip is built from "sub" without recursion and with no filter, so it holds only
            // sub's 01.png.
            new FastZip().CreateZip(Path.Combine(strDir, "inner.zip"), Path.Combine(strDir, "sub"), false, "");
            // With -d=portrait the two wide pages are 600x200 each: they still take a page each.
            string strOutput = RunImg2Pdf("-w=600", "-h=800", "-d=portrait", strDir);
            // Files are processed in name order, not in the order they were created.
            Assert.Matches(@"> 01\.png\s+> 02\.jpg\s+> 03\.png", strOutput);
            // The summary line gives the source path and the number of pages written.
            Assert.Contains("> " + strDir + " -> 3", strOutput);
            PdfReader objReader = new PdfReader(strDir + ".pdf");
            Assert.Equal(3, objReader.NumberOfPages);
            for (int intPage = 1; intPage <= 3; intPage++)
            {
                // Every page has the -w by -h size, whatever the image's shape.
                Assert.Equal(600f, objReader.GetPageSize(intPage).Width);
                Assert.Equal(800f, objReader.GetPageSize(intPage).Height);
            }
            // The subfolder and the zip inside the folder each get their own PDF inside the
            // folder, while the folder holding only a text file gets none.
            Assert.Equal(1, new PdfReader(Path.Combine(strDir, "sub.pdf")).NumberOfPages);
            Assert.Equal(1, new PdfReader(Path.Combine(strDir, "inner.pdf")).NumberOfPages);
            Assert.False(File.Exists(Path.Combine(strDir, "empty.pdf")));
        }
        [Fact]
        public void ZipBecomesPdfAndTempFolderIsRemoved()
        {
            string strDir = NewFolder("content");
            SaveImage(Path.Combine(NewFolder("content/chapter"), "01.jpg"), 300, 450, Color.Red, Color.Red);
            SaveImage(Path.Combine(strDir, "02.png"), 300, 450, Color.Blue, Color.Blue);
            File.WriteAllText(Path.Combine(strDir, "readme.txt"), "not an image");
            string strZip = Path.Combine(strRoot, "comic.zip");
            new FastZip().CreateZip(strZip, strDir, true, "");
            string strOutput = RunImg2Pdf(strZip);
            // Extraction reports each image; readme.txt is skipped and never named.
            Assert.Contains("> uncompress -> 01.jpg", strOutput);
            Assert.DoesNotContain("readme.txt", strOutput);
            Assert.Contains("> " + strZip + " -> 2", strOutput);
            Assert.Equal(2, new PdfReader(Path.Combine(strRoot, "comic.pdf")).NumberOfPages);
            // The program unpacks into "temp-comic" beside the exe, and that folder must be gone
            // once the run ends.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(strExe), "temp-comic")));
        }
        [Fact]
        public void EpubHoldsPackageAndNavigation()
        {
            string strDir = NewFolder("novel");
            SaveImage(Path.Combine(strDir, "01.png"), 300, 450, Color.Red, Color.Red);
            SaveImage(Path.Combine(strDir, "02.png"), 300, 450, Color.Blue, Color.Blue);
            RunImg2Pdf("-o=epub", strDir);
            using (ZipFile objZip = new ZipFile(strDir + ".epub"))
            {
                // The EPUB container format requires the mimetype entry to be first and stored
                // uncompressed.
                Assert.Equal("mimetype", objZip[0].Name);
                Assert.Equal(CompressionMethod.Stored, objZip[0].CompressionMethod);
                Assert.NotNull(objZip.GetEntry("META-INF/container.xml"));
            }
            Assert.Equal("application/epub+zip", ReadEpubText(strDir + ".epub", "mimetype"));
            XmlDocument objOpf = new XmlDocument();
            objOpf.LoadXml(ReadEpubText(strDir + ".epub", "package.opf"));
            XmlNamespaceManager objNs = new XmlNamespaceManager(objOpf.NameTable);
            objNs.AddNamespace("opf", "http://www.idpf.org/2007/opf");
            objNs.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            objNs.AddNamespace("ncx", "http://www.daisy.org/z3986/2005/ncx/");
            // The title comes from the source folder's name.
            Assert.Equal("novel", objOpf.SelectSingleNode("//dc:title", objNs).InnerText);
            Assert.Equal("img2pdf", objOpf.SelectSingleNode("//dc:publisher", objNs).InnerText);
            // Images are renamed in sequence and stored as .jpg even when the source is PNG, with
            // one P page per image.
            foreach (string strHref in new string[] { "CONTENT/image/I0001.jpg", "CONTENT/image/I0002.jpg", "CONTENT/xhtml/P0001.xml", "CONTENT/xhtml/P0002.xml" })
            {
                Assert.NotNull(objOpf.SelectSingleNode("//opf:manifest/opf:item[@href='" + strHref + "']", objNs));
            }
            Assert.Equal(2, objOpf.SelectNodes("//opf:spine/opf:itemref", objNs).Count);
            // The cover is not in the spine; it is reached only through the guide, so the spine
            // holds just the two pages.
            Assert.Null(objOpf.SelectSingleNode("//opf:spine/opf:itemref[@idref='COVER']", objNs));
            Assert.Equal("CONTENT/xhtml/COVER.xml", objOpf.SelectSingleNode("//opf:guide/opf:reference/@href", objNs).Value);
            XmlDocument objNcx = new XmlDocument();
            // With no resolver, any external DTD the NCX refers to is not fetched while loading.
            objNcx.XmlResolver = null;
            objNcx.LoadXml(ReadEpubText(strDir + ".epub", "navigation.ncx"));
            // There is one navPoint per page.
            Assert.Equal(2, objNcx.SelectNodes("//ncx:navPoint", objNs).Count);
        }
        [Fact]
        public void PageImageKeepsItsAspectRatio()
        {
            string strDir = NewFolder("tall");
            SaveImage(Path.Combine(strDir, "01.png"), 1000, 1500, Color.Red, Color.Red);
            RunImg2Pdf("-o=epub", "-w=600", "-h=800", strDir);
            Bitmap objImg = ReadEpubImage(strDir + ".epub", "I0001.jpg");
            // A 1000x1500 image fitted into 600x800 scales by min(0.6, 0.533) = 0.533, which gives
            // 533x800.
            Assert.Equal(new Size(533, 800), objImg.Size);
        }
        [Fact]
        public void DoublePagesAreRotatedKeptOrSplit()
        {
            string strDir = NewFolder("spread");
            // The spread is wider than it is tall: red on the left, blue on the right.
            SaveImage(Path.Combine(strDir, "01.png"), 600, 400, Color.Red, Color.Blue);
            string strEpub = strDir + ".epub";
            RunImg2Pdf("-o=epub", "-w=600", "-h=800", strDir);
            Bitmap objImg = ReadEpubImage(strEpub, "I0001.jpg");
            // In the default landscape mode the wide page is rotated into portrait, and the blue
            // right half ends up at the top while the red left half is at the bottom.
            Assert.True(objImg.Width < objImg.Height);
            Assert.True(objImg.GetPixel(objImg.Width / 2, objImg.Height / 4).B > 200);
            Assert.True(objImg.GetPixel(objImg.Width / 2, objImg.Height * 3 / 4).R > 200);
            RunImg2Pdf("-o=epub", "-w=600", "-h=800", "-d=portrait", strDir);
            // In portrait mode the 600x400 image already fits inside 600x800, so its size is
            // unchanged.
            Assert.Equal(new Size(600, 400), ReadEpubImage(strEpub, "I0001.jpg").Size);
            RunImg2Pdf("-o=epub", "-w=600", "-h=800", "-d=split_ltr", strDir);
            // The 300x400 halves are scaled to 600x800, so (300, 400) is the centre of each page;
            // split_ltr puts the red left half first.
            Assert.True(ReadEpubImage(strEpub, "I0001.jpg").GetPixel(300, 400).R > 200);
            Assert.True(ReadEpubImage(strEpub, "I0002.jpg").GetPixel(300, 400).B > 200);
            RunImg2Pdf("-o=epub", "-w=600", "-h=800", "-d=split_rtl", strDir);
            // split_rtl reverses the order, putting the blue right half first.
            Assert.True(ReadEpubImage(strEpub, "I0001.jpg").GetPixel(300, 400).B > 200);
            Assert.True(ReadEpubImage(strEpub, "I0002.jpg").GetPixel(300, 400).R > 200);
            RunImg2Pdf("-o=epub", "-w=0", "-h=0", "-d=split", strDir);
            // "-d=split" is accepted, and with width and height 0 the second half keeps its own
            // 300x400 size.
            Assert.Equal(new Size(300, 400), ReadEpubImage(strEpub, "I0002.jpg").Size);
        }
        [Fact]
        public void GreyLevelsAndContrastReducePixels()
        {
            string strDir = NewFolder("grey");
            // The left half is grey 100 and the right half grey 200.
            SaveImage(Path.Combine(strDir, "01.png"), 200, 300, Color.FromArgb(100, 100, 100), Color.FromArgb(200, 200, 200));
            string strEpub = strDir + ".epub";
            RunImg2Pdf("-o=epub", "-w=200", "-h=300", "-g=4", strDir);
            Bitmap objImg = ReadEpubImage(strEpub, "I0001.jpg");
            // With 4 levels, 100 lands near 80 and 200 near 160; the ±4 range allows for JPEG
            // drift.
            Assert.InRange(objImg.GetPixel(50, 150).G, 76, 84);
            Assert.InRange(objImg.GetPixel(150, 150).G, 156, 164);
            RunImg2Pdf("-o=epub", "-w=200", "-h=300", "-g=4", "-c=1", strDir);
            objImg = ReadEpubImage(strEpub, "I0001.jpg");
            // Contrast 1 shifts each value down one level: 80 becomes 0 and 160 becomes 80.
            Assert.InRange(objImg.GetPixel(50, 150).G, 0, 4);
            Assert.InRange(objImg.GetPixel(150, 150).G, 76, 84);
            // This overwrites 01.png with a coloured image; 256 levels must still give R, G and B
            // nearly equal.
            SaveImage(Path.Combine(strDir, "01.png"), 200, 300, Color.Red, Color.Blue);
            RunImg2Pdf("-o=epub", "-w=200", "-h=300", "-g=256", strDir);
            Color objPixel = ReadEpubImage(strEpub, "I0001.jpg").GetPixel(50, 150);
            Assert.InRange(objPixel.R - objPixel.B, -3, 3);
            Assert.InRange(objPixel.G - objPixel.B, -3, 3);
        }
        [Fact]
        public void WrongArgumentsPrintErrors()
        {
            string strDir = NewFolder("pages");
            SaveImage(Path.Combine(strDir, "01.png"), 300, 450, Color.Red, Color.Red);
            string strText = Path.Combine(strRoot, "list.txt");
            File.WriteAllText(strText, "not a zip");
            Assert.Contains("ERROR : source does not exists : " + strDir + "x", RunImg2Pdf(strDir + "x"));
            Assert.Contains("ERROR : source is not a zip file : " + strText, RunImg2Pdf(strText));
            Assert.Contains("ERROR : width is invalid : wide", RunImg2Pdf("-w=wide", strDir));
            // A bad width stops the run before any PDF is written.
            Assert.False(File.Exists(strDir + ".pdf"));
            // "-i" only prints a notice, then the run goes on and fails because no source was
            // given.
            Assert.Matches(@"interactive mode is no longer supported\s[\s\S]*ERROR : source does not exists : ", RunImg2Pdf("-i"));
            // "-d" alone is two characters long and is rejected as too short.
            Assert.Contains("invalid parameter, too short (2)", RunImg2Pdf("-d", strDir));
            // A second plain argument after the source is rejected.
            Assert.Contains("invalid parameter", RunImg2Pdf(strDir, strText));
            // None of these failing runs left a PDF in strRoot.
            Assert.Empty(Directory.GetFiles(strRoot, "*.pdf"));
        }
    }
}
