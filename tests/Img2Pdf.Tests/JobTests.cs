using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using iTextSharp.text.pdf;
using Xunit;

namespace Img2Pdf_tests
{
    /// <summary>
    /// Runs the built Img2Pdf.exe under mono, the way a user starts it, on images drawn here.
    /// </summary>
    public class JobTests : IDisposable
    {
        private string strRoot = Path.Combine(Path.GetTempPath(), "img2pdf-" + Guid.NewGuid().ToString("N"));
        public void Dispose()
        {
            Directory.Delete(strRoot, true);
        }
        private static string RunImg2Pdf(params string[] arrArgs)
        {
            string strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Img2Pdf.exe");
            ProcessStartInfo objInfo = new ProcessStartInfo("mono", "\"" + strExe + "\" " + string.Join(" ", Array.ConvertAll(arrArgs, strArg => "\"" + strArg + "\"")));
            objInfo.UseShellExecute = false;
            objInfo.RedirectStandardInput = true;
            objInfo.RedirectStandardOutput = true;
            objInfo.RedirectStandardError = true;
            Process objProcess = Process.Start(objInfo);
            objProcess.StandardInput.Close();
            string strOutput = objProcess.StandardOutput.ReadToEnd() + objProcess.StandardError.ReadToEnd();
            objProcess.WaitForExit();
            return strOutput;
        }
        private string NewFolder(string strName)
        {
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
                    objGraphics.FillRectangle(new SolidBrush(objRight), intWidth / 2, 0, intWidth - intWidth / 2, intHeight);
                }
                objBmp.Save(strPath, strPath.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
            }
        }
        [Fact]
        public void FolderBecomesPdfWithOnePagePerImage()
        {
            string strDir = NewFolder("book");
            SaveImage(Path.Combine(strDir, "01.png"), 300, 450, Color.Red, Color.Red);
            SaveImage(Path.Combine(strDir, "02.jpg"), 600, 400, Color.Green, Color.Green);
            string strOutput = RunImg2Pdf("-w=600", "-h=800", strDir);
            Assert.Contains("> 01.png", strOutput);
            Assert.Contains("> 02.jpg", strOutput);
            Assert.Contains(strDir + " -> 2", strOutput);
            PdfReader objReader = new PdfReader(strDir + ".pdf");
            Assert.Equal(2, objReader.NumberOfPages);
            for (int intPage = 1; intPage <= 2; intPage++)
            {
                Assert.Equal(600f, objReader.GetPageSize(intPage).Width);
                Assert.Equal(800f, objReader.GetPageSize(intPage).Height);
            }
        }
    }
}
