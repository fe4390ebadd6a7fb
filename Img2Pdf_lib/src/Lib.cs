/*
 * Turns a folder of images, or a zip of them, into a PDF or EPUB written beside the source, with a
 * page per image or per half-image. CheckStringParams vets the raw option strings. CreateDoc
 * builds a JPEG encoder and opens the document. It sends a zip to AddImagesFromZip, which unpacks
 * its images into a scratch folder, or a folder straight to AddImagesFromDir. That method sorts
 * the files, runs each through GetResizeImages (which uses GetInternalSize and ToGrayScale),
 * re-encodes the result as JPEG and appends it. Subfolders and zips inside a folder then get their
 * own documents, and progress goes out through the static EventLog.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Reflection;
using iTextSharp.text;
using iTextSharp.text.xml;
using iTextSharp.text.pdf;
using ICSharpCode.SharpZipLib.Zip;

namespace Img2Pdf_lib
{
    /// <summary>
    /// Every member is static, so there is no instance state; the level tables and EventLog are
    /// shared by every call in the process.
    /// </summary>
    public class Lib
    {
        /// <summary>
        /// Handler shape for EventLog: one progress line per call, such as an image name,
        /// "uncompress -&gt; name", a "source -&gt; pages" summary, or an empty line after each
        /// document.
        /// </summary>
        public delegate void Log(string strMessage);
        /// <summary>
        /// Checks the raw option strings and throws an Exception naming the first bad one; it
        /// converts and returns nothing. Width, height and the double-page mode may be empty, but
        /// grayscale, contrast and output must each match one of their listed values exactly,
        /// letter case included.
        /// </summary>
        public static void CheckStringParams(string strSource, string strWidth, string strHeight, string strDblPage, string strGrayscale, string strContrast, string strOutput)
        {
            if (!Directory.Exists(strSource) && !File.Exists(strSource))
            {
                throw new Exception("source does not exists : " + strSource);
            }
            // A file source must end in .zip in any letter case; a folder passes with no further
            // check.
            if (File.Exists(strSource) && Path.GetExtension(strSource).ToLower() != ".zip")
            {
                throw new Exception("source is not a zip file : " + strSource);
            }
            // The value is parsed only as a test and then discarded. An empty string is allowed,
            // while text like "12a", or a number beyond the int range such as "99999999999", is
            // reported as an invalid width.
            try
            {
                if (strWidth.Length > 0)
                {
                    int.Parse(strWidth);
                }
            }
            catch (Exception) { throw new Exception("width is invalid : " + strWidth); }
            try
            {
                if (strHeight.Length > 0)
                {
                    int.Parse(strHeight);
                }
            }
            catch (Exception) { throw new Exception("height is invalid : " + strHeight); }
            // An empty mode passes; GetResizeImages then treats wide images as it does for
            // "landscape".
            if (strDblPage.Length > 0)
            {
                if (strDblPage != "landscape" && strDblPage != "portrait" && strDblPage != "split" && strDblPage != "split_ltr" && strDblPage != "split_rtl")
                {
                    throw new Exception("double page parameter is invalid (landscape, portrait, split_ltr or split_rtl) : " + strDblPage);
                }
            }
            // 0 and 256 are valid too: 256 becomes a colour matrix in GetResizeImages, while 4, 8
            // and 16 go to ToGrayScale. 0 leaves colours untouched.
            if (strGrayscale != "0" && strGrayscale != "4" && strGrayscale != "8" && strGrayscale != "16" && strGrayscale != "256")
            {
                throw new Exception("grayscale is invalid : " + strGrayscale);
            }
            // Contrast is how many palette steps ToGrayScale may move a pixel darker, from 0 to 4.
            if (strContrast != "0" && strContrast != "1" && strContrast != "2" && strContrast != "3" && strContrast != "4")
            {
                throw new Exception("contrast is invalid : " + strContrast);
            }
            if (strOutput != "pdf" && strOutput != "epub")
            {
                throw new Exception("output is invalid : " + strOutput);
            }
        }
        /// <summary>
        /// Static, so each subscriber hears messages from all conversions in the process until it
        /// unsubscribes.
        /// </summary>
        public static event Log EventLog;
        /// <summary>
        /// Raises EventLog when a handler is attached; with none, messages are dropped without
        /// error.
        /// </summary>
        public static void OnLog(string strMessage)
        {
            if (EventLog != null)
            {
                EventLog(strMessage);
            }
        }
        /// <summary>
        /// Converts one source and then, for a folder, each subfolder and zip inside it, each into
        /// its own file; it always returns 0. strFormat must be "pdf" or "epub" for a file to be
        /// written; any other value still walks subfolders. intWidth and intHeight are the pixel
        /// box images are fitted into, and for PDF also the page size.
        /// </summary>
        public static int CreateDoc(string strFormat, string strSource, int intWidth, int intHeight, string strDblPage, int intGrayscale, int intContrast)
        {
            bool bFile = true;
            if (Directory.Exists(strSource))
            {
                bFile = false;
            }
            string strDest = "";
            string strName = "";
            if (bFile)
            {
                FileInfo objFileInfo = new FileInfo(strSource);
                strName = Path.GetFileNameWithoutExtension(objFileInfo.Name);
                // Output goes next to the zip with the extension swapped: .../books/vol1.zip with
                // "pdf" gives .../books/vol1.pdf.
                strDest = objFileInfo.Directory.FullName + "/" + strName + "." + strFormat;
            }
            else
            {
                DirectoryInfo objDirInfo = new DirectoryInfo(strSource);
                strName = objDirInfo.Name;
                // A folder's output sits in its parent: .../books/vol1 gives .../books/vol1.epub.
                // Outputs for nested folders therefore land inside the folder being processed.
                strDest = objDirInfo.Parent.FullName + "/" + strName + "." + strFormat;
            }
            // One JPEG encoder and one quality setting serve every page, so PNG sources are
            // re-encoded as JPEG too; GetEncoder throws before any file is created if JPEG is
            // unavailable.
            ImageCodecInfo objEncoder = GetEncoder("image/jpeg");
            EncoderParameters objEncoderParams = new EncoderParameters(1);
            objEncoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
            if (strFormat == "pdf")
            {
                // PDF
                iTextSharp.text.Rectangle objRect = new iTextSharp.text.Rectangle(intWidth, intHeight);
                // The page is intWidth by intHeight in PDF units with no margins, so an image
                // fitted to the same numbers can fill a page.
                Document objPdf = new Document(objRect, 0, 0, 0, 0);
                Stream objPdfStream = new FileStream(strDest, FileMode.Create);
                PdfWriter objPdfWriter = PdfWriter.GetInstance(objPdf, objPdfStream);
                objPdfWriter.SetFullCompression();
                // The document must be open before any page is added.
                objPdf.Open();
                int intPages = 0;
                try
                {
                    // intPages is assigned only after the add call returns. If that call throws,
                    // the count stays 0, and the finally block deletes the partial file before the
                    // error propagates.
                    if (bFile)
                    {
                        intPages += AddImagesFromZip(strFormat, objPdf, objEncoder, objEncoderParams, strSource, intWidth, intHeight, strDblPage, intGrayscale, intContrast);
                    }
                    else
                    {
                        intPages += AddImagesFromDir(strFormat, objPdf, objEncoder, objEncoderParams, strSource, intWidth, intHeight, strDblPage, intGrayscale, intContrast);
                    }
                }
                finally
                {
                    // iTextSharp raises an error when closing a document with no pages. An empty
                    // result is therefore discarded by closing the raw stream and deleting the
                    // file.
                    if (intPages > 0)
                    {
                        objPdf.Close();
                        OnLog(strSource + " -> " + intPages.ToString());
                        OnLog("");
                    }
                    else
                    {
                        objPdfStream.Flush();
                        objPdfStream.Close();
                        File.Delete(strDest);
                    }
                }
            }
            else if (strFormat == "epub")
            {
                // EPUB
                EpubDocument objEpub = new EpubDocument(strDest);
                // The title comes from the zip or folder name. The EPUB is closed in every case,
                // even with zero pages, and nothing is deleted.
                objEpub.Description = "auto generated document";
                objEpub.Title = strName;
                objEpub.Publisher = "img2pdf";
                int intPages = 0;
                try
                {
                    if (bFile)
                    {
                        intPages += AddImagesFromZip(strFormat, objEpub, objEncoder, objEncoderParams, strSource, intWidth, intHeight, strDblPage, intGrayscale, intContrast);
                    }
                    else
                    {
                        intPages += AddImagesFromDir(strFormat, objEpub, objEncoder, objEncoderParams, strSource, intWidth, intHeight, strDblPage, intGrayscale, intContrast);
                    }
                }
                finally
                {
                    objEpub.Close();
                    OnLog(strSource + " -> " + intPages.ToString());
                    OnLog("");
                }
            }
            // This runs after the current document is finished. Every subfolder and every .zip
            // directly inside this folder becomes its own document, and subfolders recurse
            // further. Zips stored inside zips are never opened, since extraction keeps only
            // images.
            if (!bFile)
            {
                string[] arrSubDir = Directory.GetDirectories(strSource);
                foreach (string strDir in arrSubDir)
                {
                    CreateDoc(strFormat, strDir, intWidth, intHeight, strDblPage, intGrayscale, intContrast);
                }
                string[] arrSubZip = Directory.GetFiles(strSource, "*.zip");
                foreach (string strFile in arrSubZip)
                {
                    CreateDoc(strFormat, strFile, intWidth, intHeight, strDblPage, intGrayscale, intContrast);
                }
            }
            return 0;
        }
        /// <summary>
        /// Adds every .jpg, .jpeg or .png directly in strSource (not in subfolders) to objDoc and
        /// returns the page count, which exceeds the image count when spreads are split. objDoc
        /// must be a Document for "pdf" or an EpubDocument for "epub"; any other format counts
        /// pages but adds nothing.
        /// </summary>
        private static int AddImagesFromDir(string strFormat , object objDoc, ImageCodecInfo objEncoder, EncoderParameters objEncoderParams, string strSource, int intWidth, int intHeight, string strDblPage, int intGrayscale, int intContrast)
        {
            int intPages = 0;
            string[] arrFiles = Directory.GetFiles(strSource);
            // Array.Sort compares whole paths as text, so page order follows names: 10.jpg sorts
            // before 2.jpg, while zero-padded names keep numeric order.
            Array.Sort(arrFiles);
            foreach (string strFile in arrFiles)
            {
                string strExt = Path.GetExtension(strFile);
                if (strExt.ToLower() == ".jpeg" || strExt.ToLower() == ".jpg" || strExt.ToLower() == ".png")
                {
                    OnLog(Path.GetFileName(strFile));
                    // Ownership of the loaded image passes to GetResizeImages, which disposes it
                    // on every path and so releases the lock FromFile holds on the file.
                    System.Drawing.Image objImg = System.Drawing.Image.FromFile(strFile);
                    Bitmap[] arrBmp = GetResizeImages(objImg, intWidth, intHeight, strDblPage, intGrayscale, intContrast);
                    byte[][] arrBuffer = new byte[arrBmp.Length][];
                    // The page number is bumped before each bitmap is added, so EPUB pages are
                    // numbered from 1 across the whole document, not per image.
                    int intMax = arrBuffer.Length - 1;
                    for (int intBuffer = 0; intBuffer <= intMax; intBuffer++)
                    {
                        intPages += 1;
                        MemoryStream objMemory = new MemoryStream();
                        // Each bitmap is encoded to JPEG bytes and disposed at once, so only the
                        // one or two bitmaps of the current image are alive at a time.
                        arrBmp[intBuffer].Save(objMemory, objEncoder, objEncoderParams);
                        arrBuffer[intBuffer] = objMemory.ToArray();
                        arrBmp[intBuffer].Dispose();
                        if (strFormat == "pdf")
                        {
                            AddImageToPdf((Document)objDoc, arrBuffer[intBuffer]);
                        }
                        else if (strFormat == "epub")
                        {
                            AddImageToEpub(intPages,(EpubDocument)objDoc, arrBuffer[intBuffer]);
                        }
                    }
                }
            }
            return intPages;
        }
        /// <summary>
        /// Unpacks the image entries of a zip into a scratch folder beside the running program,
        /// adds them through AddImagesFromDir, then deletes the folder. Folder paths inside the zip
        /// are dropped, so entries a/01.jpg and b/01.jpg land on one file and the later entry wins.
        /// Page order follows file names, not zip order.
        /// </summary>
        private static int AddImagesFromZip (string strFormat ,object objDoc, ImageCodecInfo objEncoder, EncoderParameters objEncoderParams, string strSource, int intWidth, int intHeight, string strDblPage, int intGrayscale, int intContrast )
        {
            string strExe = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string strTemp = strExe + "/temp-" + Path.GetFileNameWithoutExtension(strSource);
            // A folder left over from an earlier run with the same zip name is cleared first, so
            // old pages cannot slip in.
            if (Directory.Exists(strTemp))
            {
                Directory.Delete(strTemp, true);
            }
            Directory.CreateDirectory(strTemp);
            ZipInputStream objZipStream = new ZipInputStream(File.OpenRead(strSource));
            ZipEntry objZipEntry;
            while ((objZipEntry = objZipStream.GetNextEntry()) != null)
            {
                // Directory entries are skipped, and only image extensions are written out.
                if (objZipEntry.IsFile)
                {
                    string strExt = Path.GetExtension(objZipEntry.Name);
                    if (strExt.ToLower() == ".jpeg" || strExt.ToLower() == ".jpg" || strExt.ToLower() == ".png")
                    {
                         OnLog("uncompress -> " + Path.GetFileName(objZipEntry.Name));
                         byte[] arrBuffer = new byte[4096];
                         int intSize;
                         FileStream objFile = new FileStream(strTemp + "/" + Path.GetFileName(objZipEntry.Name), System.IO.FileMode.Create, System.IO.FileAccess.Write);
                         // Read returns data of the current entry only and gives 0 at its end, so
                         // this loop copies exactly one entry in 4096-byte chunks.
                         while ((intSize = objZipStream.Read(arrBuffer, 0, arrBuffer.Length)) > 0)
                         {
                             objFile.Write(arrBuffer, 0, intSize);
                         }
                         objFile.Flush();
                         objFile.Close();
                    }
                }
            }
            objZipStream.Close();
            int intReturn = AddImagesFromDir(strFormat ,objDoc, objEncoder, objEncoderParams, strTemp, intWidth, intHeight, strDblPage, intGrayscale, intContrast);
            if (Directory.Exists(strTemp))
            {
                Directory.Delete(strTemp, true);
            }
            return intReturn; 
        }
        /// <summary>
        /// Starts a fresh page and places the JPEG bytes on it centred. GetResizeImages has already
        /// fitted the bitmap to the page box, so no scaling is done here. Always returns true.
        /// </summary>
        private static bool AddImageToPdf(Document objPdf, byte[] arrImage)
        {
            iTextSharp.text.Image objImg = iTextSharp.text.Image.GetInstance(arrImage);
            objImg.Alignment = iTextSharp.text.Element.ALIGN_MIDDLE;
            // One page per image: images low enough to share a page would otherwise be stacked.
            objPdf.NewPage();
            objPdf.Add(objImg);
            return true;
        }
        /// <summary>
        /// Adds one EPUB page: the image as I&lt;id&gt;.jpg and an XHTML page P&lt;id&gt;.xml
        /// showing it. The id is intPage padded to four digits, so page 7 gives I0007.jpg and
        /// P0007.xml; past 9999 the id grows to five digits. The img src points into ../image/
        /// relative to the page. The first page's markup is also registered as the cover.
        /// </summary>
        private static bool AddImageToEpub(int intPage, EpubDocument objEpub, byte[] arrImage)
        {
            string strPageId = intPage.ToString().PadLeft(4, '0');
            string strPageText = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>";
            strPageText += "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.1//EN\" \"http://www.w3.org/TR/xhtml11/DTD/xhtml11.dtd\">";
            strPageText += "<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"en-US\">";
            strPageText += "<head><title>Page</title><meta http-equiv=\"Content-Type\" content=\"application/xhtml+xml; charset=utf-8\"></meta></head>";
            strPageText += "<body style=\"margin:0px;padding;0px;\"><div style=\"text-align:center;\"><img src=\"../image/I" + strPageId + ".jpg\" alt=\"image\" title=\"image\"/></div></body>";
            strPageText += "</html>";
            objEpub.AddImage("I" + strPageId + ".jpg", arrImage); 
            objEpub.AddXhtml("P" + strPageId + ".xml", strPageText);
            if (intPage == 1)
            {
                objEpub.AddXhtmlCover("COVER.xml", strPageText);
            }
            return true;
        }
        /// <summary>
        /// Turns one loaded image into one or two bitmaps ready to encode, and always disposes
        /// objOriginal. A wide image (width greater than height) is split in two for the split
        /// modes, kept wide for "portrait", and turned upright for any other mode, including empty.
        /// Square and tall images go straight to resizing. The 256-grey mode is applied while
        /// drawing; the 4, 8 and 16 modes are applied afterwards by ToGrayScale.
        /// </summary>
        private static Bitmap[] GetResizeImages(System.Drawing.Image objOriginal, int intRedimWidth, int intRedimHeight, string strDblPage, int intGrayscale, int intContrast)
        {
            ImageAttributes objAttrib = new ImageAttributes();
            #region grayscale
            // Standard luminance weights: each row is the share of red, green or blue copied into
            // all three output channels, so every pixel turns grey while alpha is kept. objAttrib
            // is passed to the resize draws, so this takes effect on every path.
            if (intGrayscale == 256)
            {
                ColorMatrix objMatrix = new ColorMatrix(new float[][]{
                    new float[] { 0.3f, 0.3f, 0.3f, 0, 0 },
                    new float[] { .59f, .59f, .59f, 0, 0 },
                    new float[] { .11f, .11f, .11f, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { 0, 0, 0, 0, 1 }
                });
                objAttrib.SetColorMatrix(objMatrix);
            }
            #endregion
            #region Double page detection
            if (objOriginal.Width > objOriginal.Height && strDblPage != "portrait")
            {
                if (strDblPage == "split" || strDblPage == "split_rtl" || strDblPage == "split_ltr")
                {
                    #region Split, calcul de la taille de l'image interne
                    // The box is twice as wide so that each half gets the full page width. With a
                    // 600x800 page, a 2000x1400 spread is fitted into 1200x800: 800 x 2000/1400
                    // rounds to 1143, which is under 1200, so the spread becomes 1143x800.
                    Size objNewSize = GetInternalSize(intRedimWidth * 2, intRedimHeight, objOriginal.Width, objOriginal.Height);
                    #endregion
                    // On va d'abord resizer l'image complète
                    #region Redimensionne l'image
                    Bitmap objTemp = new Bitmap(objNewSize.Width, objNewSize.Height);
                    Graphics objGD1 = Graphics.FromImage(objTemp);
                    objGD1.CompositingQuality = CompositingQuality.HighQuality;
                    objGD1.SmoothingMode = SmoothingMode.None;
                    objGD1.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    objGD1.Clear(System.Drawing.Color.White);
                    //Proceed with new size of the GDI drawing
                    objGD1.DrawImage(objOriginal, new System.Drawing.Rectangle(0, 0, objNewSize.Width, objNewSize.Height), 0, 0, objOriginal.Width, objOriginal.Height, GraphicsUnit.Pixel, objAttrib);
                    objGD1.Dispose();
                    // Clean up the original, no longer needed        
                    objOriginal.Dispose();
                    #endregion
                    // Puis on va la scinder en deux images de telle manière à avoir la page de gauche et la page de droite
                    #region Split
                    // À present, on a l'image complète
                    // On s'occupe de l'image de gauche
                    Bitmap objPage1 = new Bitmap(objTemp.Width / 2, intRedimHeight == 0 ? objTemp.Height : intRedimHeight);
                    Graphics objGD2 = Graphics.FromImage(objPage1);
                    // Select and configure output style
                    objGD2.CompositingQuality = CompositingQuality.HighQuality;
                    objGD2.SmoothingMode = SmoothingMode.None;
                    objGD2.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Each half is the page height tall when one is set, and any part the fitted
                    // spread does not cover stays white from Clear. A 3000x1000 spread in a
                    // 1200x800 box becomes 1200x400, so each 600x800 half has the picture in its
                    // top 400 rows.
                    objGD2.Clear(System.Drawing.Color.White);
                    //Proceed with new size of the GDI drawing
                    objGD2.DrawImage(objTemp, 0, 0, objTemp.Width, objTemp.Height);
                    objGD2.Dispose();
                    // À présent on s'occupe de l'image de droite
                    Bitmap objPage2 = new Bitmap(objTemp.Width / 2, intRedimHeight == 0 ? objTemp.Height : intRedimHeight);

                    Graphics objGD3 = Graphics.FromImage(objPage2);
                    // Select and configure output style
                    objGD3.CompositingQuality = CompositingQuality.HighQuality;
                    objGD3.SmoothingMode = SmoothingMode.None;
                    objGD3.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    objGD3.Clear(System.Drawing.Color.White);
                    //Proceed with new size of the GDI drawing        
                    objGD3.DrawImage(objTemp, -objTemp.Width / 2, 0, objTemp.Width, objTemp.Height);
                    objGD3.Dispose();
                    objTemp.Dispose();
                    #endregion
                    #region grayscale
                    // The 4, 8 and 16 levels are applied to each half; 0 and 256 need nothing more
                    // here.
                    switch(intGrayscale)
                    {
                        case 4:
                        case 8:
                        case 16:
                            ToGrayScale(objPage1, intGrayscale, intContrast);
                            ToGrayScale(objPage2, intGrayscale, intContrast);
                            break;                        
                    }
                    #endregion
                    Bitmap[] arrBitmap = new Bitmap[2];
                    // "split_rtl" puts the right half first; "split" and "split_ltr" keep left
                    // then right.
                    if (strDblPage == "split_rtl")
                    {
                        arrBitmap[0] = objPage2;
                        arrBitmap[1] = objPage1;
                    }
                    else
                    {
                        arrBitmap[0] = objPage1;
                        arrBitmap[1] = objPage2;
                    }
                    return arrBitmap;
                }
                else
                {
                    #region transforme en page portrait
                    // The new bitmap swaps width and height. Rotating by 270 degrees and drawing
                    // at x = -Width places the picture exactly inside it, a quarter turn that
                    // brings the original's right edge to the top. The rotated bitmap then
                    // replaces objOriginal and goes through the normal resize.
                    Bitmap objDbl = new Bitmap(objOriginal.Height, objOriginal.Width);
                    Graphics objGD0 = Graphics.FromImage(objDbl);
                    // Select and configure output style
                    objGD0.CompositingQuality = CompositingQuality.HighQuality;
                    objGD0.SmoothingMode = SmoothingMode.None;
                    objGD0.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    objGD0.RotateTransform(270);
                    objGD0.DrawImage(objOriginal, 0 - objOriginal.Width, 0, objOriginal.Width, objOriginal.Height);
                    objGD0.Dispose();
                    objOriginal.Dispose();
                    objOriginal = objDbl;
                    #endregion
                }
            }
            #endregion
            #region Calcul de la taille de l'image interne
            // The non-split path fits the image into intWidth by intHeight, with both at 0 keeping
            // the original size. The bitmap is exactly the fitted size, not padded to the page.
            Size objNewSize1 = GetInternalSize(intRedimWidth, intRedimHeight, objOriginal.Width, objOriginal.Height);
            #endregion
            // Puis on va resizer l'image
            #region Redimensionne l'image
            Bitmap objTemp1 = new Bitmap(objNewSize1.Width, objNewSize1.Height);
            Graphics objGD4 = Graphics.FromImage(objTemp1);
            objGD4.CompositingQuality = CompositingQuality.HighQuality;
            objGD4.SmoothingMode = SmoothingMode.None;
            objGD4.InterpolationMode = InterpolationMode.HighQualityBicubic;
            objGD4.Clear(System.Drawing.Color.White);
            //Proceed with new size of the GDI drawing
            objGD4.DrawImage(objOriginal, new System.Drawing.Rectangle(0, 0, objNewSize1.Width, objNewSize1.Height), 0, 0, objOriginal.Width, objOriginal.Height, GraphicsUnit.Pixel, objAttrib);
            objGD4.Dispose();
            #endregion
            #region grayscale
            switch (intGrayscale)
            {
                case 4:
                    ToGrayScale(objTemp1, intGrayscale, intContrast);
                    break;
                case 8:
                    ToGrayScale(objTemp1, intGrayscale, intContrast);
                    break;
                case 16:
                    ToGrayScale(objTemp1, intGrayscale, intContrast);
                    break;
            }
            #endregion
            Bitmap[] arrBitmap1 = new Bitmap[1];
            arrBitmap1[0] = objTemp1;
            // Disposes the loaded image, or the rotated copy that replaced it.
            objOriginal.Dispose();
            return arrBitmap1;
        }
        /// <summary>
        /// Returns a size with the original's aspect ratio that fits inside the intRedimWidth by
        /// intRedimHeight box; both at 0 means keep the original size. The limiting side is chosen
        /// by comparing the box's shape with the image's. Sides are rounded by Convert.ToInt32,
        /// which rounds to the nearest integer and sends halves to even.
        /// </summary>
        private static Size GetInternalSize(int intRedimWidth, int intRedimHeight, int intOriginalWidth, int intOriginalHeight)
        {
            if ((intRedimWidth == 0) && (intRedimHeight == 0))
            {
                return new Size(intOriginalWidth, intOriginalHeight);
            }
            double dblRatio = (double)intOriginalWidth / intOriginalHeight;
            if (intRedimWidth < intRedimHeight)
            {
                if (intOriginalWidth < intOriginalHeight)
                {
                    // For a tall image in a tall box, it tries the full width and falls back to
                    // the full height if that overflows. With a 600x800 box and a 1000x1500 image,
                    // 600 / (2/3) gives a height of 900, which is over 800, so the result is 800 x
                    // 2/3, about 533, by 800.
                    int intNewHeight = System.Convert.ToInt32(intRedimWidth / dblRatio);
                    if (intNewHeight > intRedimHeight)
                    {
                        int intNewWidth = System.Convert.ToInt32(intRedimHeight * dblRatio);
                        return new Size(intNewWidth, intRedimHeight);
                    }
                    else
                    {
                        return new Size(intRedimWidth, intNewHeight);
                    }
                }
                else if (intOriginalWidth > intOriginalHeight)
                {
                    // A wide image in a tall box is bound by the width, and its height then stays
                    // below the width and so within the box.
                    int intNewHeight = System.Convert.ToInt32(intRedimWidth / dblRatio);
                    return new Size(intRedimWidth, intNewHeight);
                }
                else if (intOriginalWidth == intOriginalHeight)
                {
                    return new Size(intRedimWidth, intRedimWidth);
                }
            }
            else if (intRedimWidth > intRedimHeight)
            {
                if (intOriginalWidth < intOriginalHeight)
                {
                    // A tall image in a wide box is bound by the height, and its width stays below
                    // the height and so within the box.
                    int intNewWidth = System.Convert.ToInt32(intRedimHeight * dblRatio);
                    return new Size(intNewWidth, intRedimHeight);
                }
                else if (intOriginalWidth > intOriginalHeight)
                {
                    // For a wide image in a wide box, it tries the full height and falls back to
                    // the full width if that overflows.
                    int intNewWidth = System.Convert.ToInt32(intRedimHeight * dblRatio);
                    if (intNewWidth > intRedimWidth)
                    {
                        int intNewHeight = System.Convert.ToInt32(intRedimWidth / dblRatio);
                        return new Size(intRedimWidth, intNewHeight);
                    }
                    else
                    {
                        return new Size(intNewWidth, intRedimHeight);
                    }
                }
                else if (intOriginalWidth == intOriginalHeight)
                {
                    return new Size(intRedimHeight, intRedimHeight);
                }
            }
            else if (intRedimWidth == intRedimHeight)
            {
                if (intOriginalWidth < intOriginalHeight)
                {
                    // In a square box, the longer side of the image takes the box side.
                    int intNewWidth = System.Convert.ToInt32(intRedimHeight * dblRatio);
                    return new Size(intNewWidth, intRedimHeight);
                }
                else if (intOriginalWidth > intOriginalHeight)
                {
                    int intNewHeight = System.Convert.ToInt32(intRedimWidth / dblRatio);
                    return new Size(intRedimWidth, intNewHeight);
                }
                else if (intOriginalWidth == intOriginalHeight)
                {
                    return new Size(intRedimWidth, intRedimHeight);
                }
            }
            return new Size(intRedimWidth, intRedimHeight);
        }
        /// <summary>
        /// Encoder pour les images
        /// </summary>
        /// <param name="strMimeType">Type image</param>
        /// <returns>Objet ImageCodecInfo</returns>
        private static ImageCodecInfo GetEncoder(string strMimeType)
        {
            ImageCodecInfo objEncoder = null;
            // Scans the GDI+ encoders installed on the machine and keeps the first whose MIME type
            // matches exactly.
            ImageCodecInfo[] arrEncoders = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo objCodec in arrEncoders)
            {
                if (objCodec.MimeType == strMimeType)
                {
                    objEncoder = objCodec;
                    break;
                }
            }
            if (objEncoder == null)
            {
                throw new Exception("Encoder '" + strMimeType + "' is missing.");
            }
            return objEncoder;
        }
        /// <summary>
        /// Output grey palettes for 4, 8 and 16 levels, each running from black 0 to white 255;
        /// ToGrayScale snaps every pixel to one of these. They are public and mutable, so a change
        /// affects every later conversion.
        /// </summary>
        public static int[] arrLevel4 = { 0, 80, 160, 255 };
        public static int[] arrLevel8 = { 0, 36, 72, 108, 144, 180, 216, 255 };
        public static int[] arrLevel16 = { 0, 16, 32, 48, 64, 80, 96, 112, 128, 144, 160, 176, 192, 208, 224, 255 };
        /// <summary>
        /// Reduces a bitmap in place to the palette for intLevel, which must be 4, 8 or 16, since
        /// any other value leaves arrLevel null. Each pixel's luminance is matched to the nearest
        /// palette entry, and intContrast may move that choice down to a darker entry. Always
        /// returns true.
        /// </summary>
        public static unsafe bool ToGrayScale(Bitmap objBitmap, int intLevel, int intContrast)
        {
            // Locking as 24-bit RGB gives three bytes per pixel in blue, green, red order whatever
            // the bitmap's own format; changes are written back at UnlockBits.
            BitmapData objBitmapData = objBitmap.LockBits(new System.Drawing.Rectangle(0, 0, objBitmap.Width, objBitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int[] arrLevel = null;
            // intLevelMax is the first palette index that contrast no longer darkens. That spares
            // 255 for 4 levels, 216 and 255 for 8 levels, and 208, 224 and 255 for 16 levels.
            int intLevelMax = 12;
            switch (intLevel)
            {
                case 4 :
                    arrLevel = arrLevel4;
                    intLevelMax = 3;
                    break;
                case 8:
                    arrLevel = arrLevel8;
                    intLevelMax = 6;
                    break;
                case 16:
                    arrLevel = arrLevel16;
                    intLevelMax = 13;
                    break;
            }
            int intMax = arrLevel.Length-1;
            byte* objPScan = (byte*)(void*)objBitmapData.Scan0;
            // Rows are padded to a multiple of 4 bytes, and intDelta skips that padding. A
            // 571-pixel row holds 1713 bytes in a 1716-byte stride, so 3 bytes are skipped.
            int intDelta = objBitmapData.Stride - (objBitmap.Width * 3);
            for (int intY = 0; intY < objBitmap.Height; intY++)
            {
                for (int intX = 0; intX < objBitmap.Width; ++intX)
                {
                    // Luminance weights for B, G and R in that byte order, giving a value from 0
                    // to 255.
                    double dblPixel = (0.114 * objPScan[0]) + (0.587 * objPScan[1]) + (0.299 * objPScan[2]);
                    double dblNewPixel = 0;
                    // 500 is above any possible distance, so the first palette entry always
                    // becomes the first candidate.
                    double dblDelta = 500;
                    for (int intI = 0; intI <= intMax; ++intI)
                    {
                        double dblCalc = (arrLevel[intI] - dblPixel);                        
                        // A luminance exactly on a level keeps that level and skips the contrast
                        // shift.
                        if (dblCalc == 0)
                        {
                            dblNewPixel = arrLevel[intI];
                            dblDelta = dblCalc;
                            break;
                        }
                        dblCalc = Math.Abs(dblCalc);
                        // Only a strictly closer entry replaces the candidate, so on a tie the
                        // darker entry wins. With 4 levels and contrast 1, luminance 150 is
                        // nearest 160 (index 2), which shifts to index 1 and gives 80; with
                        // contrast 0 it stays 160. An index below the contrast, such as 80 with
                        // contrast 2, is not shifted.
                        if (dblCalc < dblDelta)
                        {
                            int intCalcI = intI;
                            if ((intI < intLevelMax) && (intI-intContrast >= 0))
                            {
                                intCalcI = intI - intContrast;
                            }
                            dblNewPixel = arrLevel[intCalcI];
                            dblDelta = dblCalc;
                        }
                    }
                    // Writes the same grey into all three channels, truncating the double; palette
                    // values are whole numbers, so nothing is lost.
                    objPScan[0] = objPScan[1] = objPScan[2] = (byte)dblNewPixel;
                    objPScan += 3;
                }
                objPScan += intDelta;
            }
            objBitmap.UnlockBits(objBitmapData);
            return true;
        }
    }
}
