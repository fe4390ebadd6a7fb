/*
 * Builds an EPUB 2 package as a ZIP file, writing each content entry to the output stream as soon
 * as it is added. The constructor creates the file, writes the uncompressed mimetype entry and
 * META-INF/container.xml, and loads the OPF and NCX templates into memory. The Add methods pass
 * content to AddItem, which writes the ZIP entry at once and records a manifest item. Ordinary
 * pages also get spine and navMap entries, and the cover gets a guide reference. Close must come
 * last: it copies the metadata properties into both templates, writes package.opf and
 * navigation.ncx, then finishes the ZIP and closes the file.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace Img2Pdf_lib
{
    /// <summary>
    /// Class for Writing Epub File.
    /// </summary>
    public class EpubDocument
    {
        /// <summary>
        /// Written as the content of the mimetype entry and also exposed through MimeType.
        /// </summary>
        private const string _strMimeType = "application/epub+zip";
        /// <summary>
        /// The file stream under the ZIP stream; Close closes the ZIP stream first and this file
        /// last.
        /// </summary>
        private FileStream objFile;
        private ZipOutputStream objZip;
        /// <summary>
        /// Per-kind counters used to build ids; each starts at zero and only grows, so ids of one
        /// kind never repeat within a document.
        /// </summary>
        private int intXhtmlCount;
        private int intCssCount;
        private int intImageCount;
        //存储命名空间变量
        private XmlNamespaceManager objOpfNs = new XmlNamespaceManager(new NameTable());
        /// <summary>
        /// These managers bind prefixes to the namespaces the templates declare as default
        /// namespaces. An XPath 1.0 name without a prefix never matches an element in a default
        /// namespace, so every query here uses opf:, dc: or ncx:.
        /// </summary>
        private XmlNamespaceManager objNcxNs = new XmlNamespaceManager(new NameTable());

        /// <summary>
        /// OPF文件
        /// </summary>
        public XmlDocument Opf
        {
            // Returns the live document rather than a copy, so changes a caller makes before Close
            // end up in package.opf.
            get { return _objOpf; }
        }

        /// <summary>
        /// 目录文件
        /// </summary>
        public XmlDocument Ncx
        {
            get { return _objNcx; }
        }

        /// <summary>
        /// 容器文件
        /// </summary>
        public XmlDocument Container
        {
            get { return _objContainer; }
        }

        //以下定义出所有变量，默认值，属性定义
        //文件类型
        public string MimeType
        {
            get { return _strMimeType; }
        }

        //标题

        private XmlDocument _objContainer = new XmlDocument();
        /// <summary>
        /// Filled from fixed templates in the constructor; metadata text is only copied in during
        /// Close.
        /// </summary>
        private XmlDocument _objOpf = new XmlDocument();
        private XmlDocument _objNcx = new XmlDocument();
        /// <summary>
        /// Used twice in Close, for dc:title in the OPF and for docTitle in the NCX.
        /// </summary>
        private string _strTitle = "Epub document";
        public string Title
        {
            get { return _strTitle; }
            set { _strTitle = value; }
        }

        //语言
        private string _strLanguage = "en";
        public string Language
        {
            get { return _strLanguage; }
            set { _strLanguage = value; }
        }

        //唯一识别码
        private string _strIdentifier = Guid.NewGuid().ToString();
        /// <summary>
        /// Defaults to a fresh GUID per instance. Close writes it to both dc:identifier and the NCX
        /// dtb:uid, so the two always match.
        /// </summary>
        public string Identifier
        {
            get { return _strIdentifier; }
            set { _strIdentifier = value; }
        }

        //主题
        private string _strSubject = "";
        public string Subject
        {
            get { return _strSubject; }
            set { _strSubject = value; }
        }

        //内容描述
        private string _strDescription = "";
        public string Description
        {
            get { return _strDescription; }
            set { _strDescription = value; }
        }

        //相关文件
        private string _strRelation = "";
        public string Relation
        {
            get { return _strRelation; }
            set { _strRelation = value; }
        }

        //作者
        private string _strCreator = "";
        /// <summary>
        /// Also written as the NCX docAuthor text.
        /// </summary>
        public string Creator
        {
            get { return _strCreator; }
            set { _strCreator = value; }
        }

        //出版机构
        private string _strPublisher = "";
        public string Publisher
        {
            get { return _strPublisher; }
            set { _strPublisher = value; }
        }

        //时间
        private string _strDate = DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// Defaults to the local date at construction, formatted yyyy-MM-dd.
        /// </summary>
        public string Date
        {
            get { return _strDate; }
            set { _strDate = value; }
        }

        //版权信息
        private string _strRights = "";
        public string Rights
        {
            get { return _strRights; }
            set { _strRights = value; }
        }

        //目录深度
        private string _strDepth = "1";
        /// <summary>
        /// Depth and the two page values below are strings copied verbatim into NCX meta content
        /// attributes, with no check that they are numbers.
        /// </summary>
        public string Depth
        {
            get { return _strDepth; }
            set { _strDepth = value; }
        }

        //总页数
        private string _strTotalPageCount = "0";
        public string TotalPageCount
        {
            get { return _strTotalPageCount; }
            set { _strTotalPageCount = value; }
        }

        //最大页码
        private string _strMaxPageNumber = "0";
        public string MaxPageNumber
        {
            get { return _strMaxPageNumber; }
            set { _strMaxPageNumber = value; }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strPath">EPUB文件路径</param>
        public EpubDocument(string strPath)
        {
            // The prefixes must be registered before any SelectSingleNode call in AddItem or
            // Close.
            objOpfNs.AddNamespace("opf", "http://www.idpf.org/2007/opf");
            objOpfNs.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            objNcxNs.AddNamespace("ncx", "http://www.daisy.org/z3986/2005/ncx/");
            //创建ZIP流
            objFile = File.Create(strPath);
            objZip = new ZipOutputStream(objFile);
            // Level 9 is the default for later entries; the mimetype entry below overrides it.
            objZip.SetLevel(9);
            //添加并压缩mimetype
            byte[] bData = Encoding.ASCII.GetBytes(_strMimeType);
            // EPUB readers expect mimetype as the first ZIP entry and stored uncompressed, so it
            // is written before anything else.
            ZipEntry mimetype = new ZipEntry("mimetype");
            //不需要压缩
            mimetype.CompressionMethod = CompressionMethod.Stored;
            objZip.PutNextEntry(mimetype);
            objZip.Write(bData, 0, bData.Length);
            //添加容器文件
            _objContainer.LoadXml("<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"package.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
            // The rootfile full-path must equal the entry name Close uses for the OPF,
            // "package.opf"; changing one requires changing the other.
            byte[] bContainer = XmlDocumentToArray(_objContainer);
            ZipEntry entryContainer = new ZipEntry("META-INF/container.xml");
            //压缩
            objZip.PutNextEntry(entryContainer);
            objZip.Write(bContainer, 0, bContainer.Length);
            //创建OPF文件
            _objOpf.LoadXml("<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" unique-identifier=\"dcidid\" version=\"2.0\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:opf=\"http://www.idpf.org/2007/opf\"><dc:title></dc:title><dc:language xsi:type=\"dcterms:RFC3066\"></dc:language><dc:identifier id=\"dcidid\" opf:scheme=\"URI\"></dc:identifier><dc:subject></dc:subject><dc:description></dc:description><dc:relation></dc:relation><dc:creator></dc:creator><dc:publisher></dc:publisher><dc:date xsi:type=\"dcterms:W3CDTF\"></dc:date><dc:rights></dc:rights></metadata><manifest><item id=\"ncx\" href=\"navigation.ncx\" media-type=\"application/x-dtbncx+xml\" /></manifest><spine toc=\"ncx\"></spine></package>");
            //创建NCX文件
            _objNcx.XmlResolver = null;
            // With the resolver cleared, loading does not try to fetch the DTD named in the
            // DOCTYPE. The OPF manifest already lists "navigation.ncx", the entry name Close
            // writes this document under.
            _objNcx.LoadXml("<?xml version=\"1.0\"?><!DOCTYPE ncx PUBLIC \"-//NISO//DTD ncx 2005-1//EN\" \"http://www.daisy.org/z3986/2005/ncx-2005-1.dtd\"><ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\"><head><meta name=\"dtb:uid\" content=\"\"/><meta name=\"dtb:depth\" content=\"1\"/><meta name=\"dtb:totalPageCount\" content=\"0\"/><meta name=\"dtb:maxPageNumber\" content=\"0\"/></head><docTitle><text></text></docTitle><docAuthor><text></text></docAuthor><navMap></navMap></ncx>");
        }

        /// <summary>
        /// 添加封面XHTML文件
        /// </summary>
        public void AddXhtmlCover(string strName, string strXhtml)
        {
            // The cover uses the fixed id "COVER" and no counter. It gets a guide reference but no
            // spine or navMap entry.
            AddItem(strName, "COVER", "xhtmlCover", Encoding.UTF8.GetBytes(strXhtml));
        }

        /// <summary>
        /// 添加XHTML文件
        /// </summary>
        /// <param name="strName">名字</param>
        /// <param name="strXhtml">内容</param>
        public void AddXhtml(string strName, string strXhtml)
        {
            intXhtmlCount++;
            // The counter is raised before use, so the third page gets "P0003". PadLeft never
            // truncates, so the 10000th page gets "P10000".
            string strId = "P" + intXhtmlCount.ToString().PadLeft(4, '0');
            AddItem(strName, strId, "xhtml", Encoding.UTF8.GetBytes(strXhtml));
        }

        /// <summary>
        /// 添加CSS文件
        /// </summary>
        /// <param name="strName">名字</param>
        /// <param name="strCss">内容</param>
        public void AddCss(string strName, string strCss)
        {
            intCssCount++;
            // Stylesheets are numbered independently of pages, e.g. the first is "S0001".
            string strId = "S" + intCssCount.ToString().PadLeft(4, '0');
            AddItem(strName, strId, "css", Encoding.UTF8.GetBytes(strCss));
        }

        /// <summary>
        /// 添加图片文件
        /// </summary>
        /// <param name="strName">名字</param>
        /// <param name="objImage">图片数据</param>
        public void AddImage(string strName, byte[] objImage)
        {
            intImageCount++;
            // Images get ids like "I0001", counted separately from pages and stylesheets.
            string strId = "I" + intImageCount.ToString().PadLeft(4, '0');
            AddItem(strName, strId, "image", objImage);
        }

        /// <summary>
        /// 关闭EPUB文件。
        /// </summary>
        public void Close()
        {
            //写入OPF信息
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:title", objOpfNs).InnerText = _strTitle;
            // Every path here names an element the constructor's template always contains, so each
            // lookup finds a node. Properties changed after Close are never written.
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:language", objOpfNs).InnerText = _strLanguage;
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:identifier", objOpfNs).InnerText = _strIdentifier;
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:subject", objOpfNs).InnerText = _strSubject;
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:description", objOpfNs).InnerText = _strDescription;
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:relation", objOpfNs).InnerText = _strRelation;
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:creator", objOpfNs).InnerText = _strCreator;
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:publisher", objOpfNs).InnerText = _strPublisher;
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:date", objOpfNs).InnerText = _strDate;
            _objOpf.SelectSingleNode("/opf:package/opf:metadata/dc:rights", objOpfNs).InnerText = _strRights;
            //写入OPF文件
            byte[] bOpf = XmlDocumentToArray(_objOpf);
            // The OPF is written only now so that the manifest and spine hold every item added
            // before Close.
            ZipEntry docOpf = new ZipEntry("package.opf");
            objZip.PutNextEntry(docOpf);
            objZip.Write(bOpf, 0, bOpf.Length);
            //写入NCX信息
            _objNcx.SelectSingleNode("/ncx:ncx/ncx:head/ncx:meta[@name='dtb:uid']/@content", objNcxNs).Value = _strIdentifier;
            _objNcx.SelectSingleNode("/ncx:ncx/ncx:head/ncx:meta[@name='dtb:depth']/@content", objNcxNs).Value = _strDepth;
            _objNcx.SelectSingleNode("/ncx:ncx/ncx:head/ncx:meta[@name='dtb:totalPageCount']/@content", objNcxNs).Value = _strTotalPageCount;
            _objNcx.SelectSingleNode("/ncx:ncx/ncx:head/ncx:meta[@name='dtb:maxPageNumber']/@content", objNcxNs).Value = _strMaxPageNumber;
            _objNcx.SelectSingleNode("/ncx:ncx/ncx:docTitle/ncx:text", objNcxNs).InnerText = _strTitle;
            _objNcx.SelectSingleNode("/ncx:ncx/ncx:docAuthor/ncx:text", objNcxNs).InnerText = _strCreator;
            //写入NCX文件
            byte[] bNcx = XmlDocumentToArray(_objNcx);
            ZipEntry docNcx = new ZipEntry("navigation.ncx");
            objZip.PutNextEntry(docNcx);
            objZip.Write(bNcx, 0, bNcx.Length);
            //关闭
            objZip.Finish();
            // Finish writes the ZIP central directory. The ZIP stream is closed before the
            // underlying file.
            objZip.Close();
            objFile.Close();
        }

        //添加具体文件
        //strType参数，xhtmlCover:XHTML文件为封面，xhtml:XHTML文件为一般，css:CSS文件，image:图片文件
        private void AddItem(string strName, string strId, string strType, byte[] objContent)
        {
            // Each type gets its own folder, e.g. an image "a.jpg" becomes "CONTENT/image/a.jpg".
            // Every caller passes one of the four known types.
            string strPath = strName;
            if (strType == "xhtmlCover" || strType == "xhtml")
            {
                strPath = "CONTENT/xhtml/" + strName;
            }
            else if (strType == "css")
            {
                strPath = "CONTENT/css/" + strName;
            }
            else if (strType == "image")
            {
                strPath = "CONTENT/image/" + strName;
            }
            //媒体类型
            string strMediaType = "application/xhtml+xml";

            // Every image is declared as image/jpeg whatever its bytes contain.
            if (strType == "xhtmlCover" || strType == "xhtml")
            {
                strMediaType = "application/xhtml+xml";
            }
            else if (strType == "css")
            {
                strMediaType = "text/css";
            }
            else if (strType == "image")
            {
                strMediaType = "image/jpeg";
            }

            //写入ZIP
            ZipEntry entry = new ZipEntry(strPath);
            // Content is streamed into the ZIP right away; only the manifest and navigation
            // entries stay in memory until Close.
            objZip.PutNextEntry(entry);
            objZip.Write(objContent, 0, objContent.Length);
            //写入OPF
            XmlElement objItem = _objOpf.CreateElement("", "item", "http://www.idpf.org/2007/opf");
            // The href is the same path used for the ZIP entry, so the manifest points at the
            // stored file.
            objItem.SetAttribute("id", strId);
            objItem.SetAttribute("href", strPath);
            objItem.SetAttribute("media-type", strMediaType);
            _objOpf.SelectSingleNode("/opf:package/opf:manifest", objOpfNs).AppendChild(objItem);
            //如果是XHTML文件，再写入队列和目录
            if (strType == "xhtml")
            {
                // Spine order follows the order of AddXhtml calls, which sets the reading order.
                XmlElement objItemRef = _objOpf.CreateElement("", "itemref", "http://www.idpf.org/2007/opf");
                objItemRef.SetAttribute("idref", strId);
                _objOpf.SelectSingleNode("/opf:package/opf:spine", objOpfNs).AppendChild(objItemRef);

                XmlElement objNavPoint = _objNcx.CreateElement("", "navPoint", "http://www.daisy.org/z3986/2005/ncx/");
                objNavPoint.SetAttribute("id", strId);
                // AddXhtml has already incremented the counter, so the first page gets playOrder 1
                // and later pages follow in call order.
                objNavPoint.SetAttribute("playOrder", intXhtmlCount.ToString());
                XmlElement objNavLabel = _objNcx.CreateElement("", "navLabel", "http://www.daisy.org/z3986/2005/ncx/");
                XmlElement objNavLabelText = _objNcx.CreateElement("", "text", "http://www.daisy.org/z3986/2005/ncx/");
                // The navigation label is the id itself, e.g. "P0001", not a title.
                objNavLabelText.InnerText = strId;
                XmlElement objNavContent = _objNcx.CreateElement("", "content", "http://www.daisy.org/z3986/2005/ncx/");
                objNavContent.SetAttribute("src", strPath);
                objNavLabel.AppendChild(objNavLabelText);
                objNavPoint.AppendChild(objNavLabel);
                objNavPoint.AppendChild(objNavContent);
                _objNcx.SelectSingleNode("/ncx:ncx/ncx:navMap", objNcxNs).AppendChild(objNavPoint);
            }
            //如果是封面XHTML文件，再写入OPF的引用
            else if (strType == "xhtmlCover")
            {
                // The guide element is created only for the first cover and appended at the end of
                // the package, after the spine.
                XmlNode objGuide = _objOpf.SelectSingleNode("/opf:package/opf:guide", objOpfNs);
                if (objGuide == null)
                {
                    objGuide = _objOpf.CreateElement("", "guide", "http://www.idpf.org/2007/opf");
                    _objOpf.SelectSingleNode("/opf:package", objOpfNs).AppendChild(objGuide);
                }

                XmlNode objRef = _objOpf.SelectSingleNode("/opf:package/opf:guide/opf:reference[@type='cover']", objOpfNs);

                // Only the first cover gets a guide reference. A later AddXhtmlCover still writes
                // a ZIP entry and another manifest item with id "COVER", but the guide keeps the
                // first href.
                if (objRef == null)
                {
                    objRef = _objOpf.CreateElement("", "reference", "http://www.idpf.org/2007/opf");
                    ((XmlElement)objRef).SetAttribute("type", "cover");
                    ((XmlElement)objRef).SetAttribute("title", "Cover");
                    ((XmlElement)objRef).SetAttribute("href", strPath);
                    _objOpf.SelectSingleNode("/opf:package/opf:guide", objOpfNs).AppendChild(objRef);
                }
            }
        }

        /// <summary>
        /// 将XmlDocument转化为字节数组
        /// </summary>
        /// <param name="objXml">XmlDocument</param>
        /// <returns>byte[]</returns>
        private static byte[] XmlDocumentToArray(XmlDocument objXml)
        {
            // Serialises into memory with one tab per nesting level so the result can be written
            // as a single ZIP entry.
            var tw = new XmlTextWriter(new MemoryStream(), null);
            tw.Formatting = Formatting.Indented;
            tw.Indentation = 1;
            tw.IndentChar = '\t';
            objXml.Save(tw);
            // The bytes are copied out of the memory stream before the writer is closed.
            byte[] bData = ((MemoryStream)tw.BaseStream).ToArray();
            tw.Flush();
            tw.Close();
            return bData;
        }
    }
}
