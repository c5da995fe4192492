/*
 * Produces a filled-in .docx by copying a template into a configured folder, opening the copy as
 * an OPC package and applying an input XML message to it. Both CreateZalviViaDocument overloads
 * follow one order: CreateNewFile sets the output path the package is opened from, properties and
 * protection are stamped, the newline-tokenised input becomes the custom XML part, and
 * document.xml is loaded into memory. CopyTable clones each record-bound table once per record,
 * and AddTableEntriesXPath clones its repeating row once per line item, re-indexing the bindings.
 * The edited XML is then written back, ReplaceHolders fills tagged controls in every XML part from
 * the message's Fields, and the package is closed.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Schema;
using System.Configuration;
using DocumentFormat.OpenXml;
using System.Xml.XPath;
using System.Xml;
using System.Diagnostics;
using Microsoft.Office.Interop.Word;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.IO.Packaging;

namespace ZalviVia.Libraries
{
    /// <summary>
    /// Each instance remembers the path of the last output file it created and owns a prefix map
    /// for content-control queries, so one instance serves one build at a time; every CreateNewFile
    /// call overwrites the remembered path.
    /// </summary>
    public class CreateDocument
    {

        #region Constants

        /// <summary>
        /// Relationship type that links the main document part to a custom XML item;
        /// InsertCustomXml adds it when it has to create the item itself.
        /// </summary>
        private const string strCustomXMLRel =
         "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml";
        /// <summary>
        /// Relationship type from a custom XML item to its properties part.
        /// </summary>
        private const string strCustomXMLPropsRel =
         "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXmlProps";
        /// <summary>
        /// Relationship type of the package-level link to the main document part;
        /// GetDocumentXmlPart and InsertCustomXml resolve the main part through it instead of
        /// assuming its path.
        /// </summary>
        private const string strDocumentRel =
         "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        /// <summary>
        /// Written unchanged into a newly created custom XML properties part, so every item created
        /// here carries the same item ID.
        /// </summary>
        private const string strPropsPartXml =
         "<?xml version='1.0' encoding='UTF-8' standalone='no'?>\r\n        <ds:datastoreItem ds:itemID='{C65DD089-F388-4A84-8443-BC4CB07DEB45}'\r\n        xmlns:ds='http://schemas.openxmlformats.org/officedocument/2006/2/customXml'>\r\n        </ds:datastoreItem>";
        /// <summary>
        /// Registered as prefix ds in the per-call namespace managers.
        /// </summary>
        private const string customXmlNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/customXml";
        /// <summary>
        /// WordprocessingML namespace; every w: query below depends on it, and the constructor also
        /// maps it to p.
        /// </summary>
        private const string wordprocessingmlNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// DrawingML, relationship and picture namespaces, registered in the shared manager as a, r
        /// and pic.
        /// </summary>
        private const string drawingmlNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string relationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string pictureNamespace = "http://schemas.openxmlformats.org/drawingml/2006/picture";

        /// <summary>
        /// Namespace of the input message's OfficeDocument root. The child paths looked up below it
        /// (Header/TemplateToUse, Header/DynamicTableSpacing, Document/Fields/Field) carry no
        /// prefix, so those children must be in no namespace.
        /// </summary>
        private const string ZalviViaTemplateNamespace = "ZalviVia.BizTalk.Schemas.OfficeTemplate/3.0";

        #endregion

        /// <summary>
        /// Built once in the constructor over its own NameTable and queried only by
        /// ReplacePlaceHoldersInTemplate; the other helpers build a manager on each document's
        /// NameTable per call.
        /// </summary>
        private XmlNamespaceManager namespaceManager;

        /// <summary>
        /// Path of the output .docx. CreateNewFile assigns it and the build methods open the
        /// package from it, so after a build it points at the generated file.
        /// </summary>
        public string OfficeDocumentFileNamePath
        {
            get
            {
                return officeDocumentFileNamePath;
            }
            set
            {
                officeDocumentFileNamePath = value;
            }
        }

        /// <summary>
        /// Stays empty until CreateNewFile runs.
        /// </summary>
        private string officeDocumentFileNamePath = string.Empty;

        /// <summary>
        /// Name table backing namespaceManager.
        /// </summary>
        private NameTable nt = new NameTable();

        #region Methods

        /// <summary>
        /// Registers the prefixes that ReplacePlaceHoldersInTemplate relies on; p and w both map to
        /// WordprocessingML, so either prefix selects the same elements.
        /// </summary>
        public CreateDocument()
        {
            this.namespaceManager = new XmlNamespaceManager(this.nt);
            this.namespaceManager.AddNamespace("p", wordprocessingmlNamespace);
            this.namespaceManager.AddNamespace("w", wordprocessingmlNamespace);
            this.namespaceManager.AddNamespace("a", drawingmlNamespace);
            this.namespaceManager.AddNamespace("r", relationshipNamespace);
            this.namespaceManager.AddNamespace("pic", pictureNamespace);
        }

        /// <summary>
        /// Copies the template to a new GUID-named .docx in the folder from the FileCreationPath
        /// app setting, creating the folder if needed, stores the path in
        /// OfficeDocumentFileNamePath and returns it. The setting is joined to the file name
        /// without a separator, so a value ending in a backslash puts the file inside that folder,
        /// while a value without one makes the folder name a prefix of the file name.
        /// </summary>
        public string CreateNewFile(string templateFileUrl)
        {
            string strFOutputUrl = string.Empty;
            try
            {
                // A missing key makes AppSettings return null, and calling ToString on it throws;
                // the catch rewraps that with the key name so the configuration gap shows in the
                // message.
                strFOutputUrl = ConfigurationManager.AppSettings["FileCreationPath"].ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to retreive value for Key 'FileCreationPath' in config file. Make sure this entry exists in config file for process." + ex.Message, ex);
            }
            if (!Directory.Exists(strFOutputUrl))
            {
                Trace.WriteLine(string.Format("Directory '{0}' did not exist. Creating directory...", strFOutputUrl));
                Directory.CreateDirectory(strFOutputUrl);
                Trace.WriteLine("Directory successfully created.");
            }
            // The configured folder becomes part of the format string, so a brace in it would make
            // string.Format throw. The GUID keeps concurrent builds from picking the same name.
            officeDocumentFileNamePath = string.Format(strFOutputUrl + "ZalviViaOutput_{0}.docx", Guid.NewGuid());
            // Overwrite is allowed, but with a fresh GUID the target is normally new.
            File.Copy(templateFileUrl, officeDocumentFileNamePath, true);
            return officeDocumentFileNamePath;
        }

        /// <summary>
        /// Computes a new output path in the configured folder without copying anything. If reading
        /// the setting or creating the folder fails, the path is first redirected to the temp
        /// folder and then an exception carrying only the original message is thrown, so callers
        /// get an error while OfficeDocumentFileNamePath already holds the temp-folder path.
        /// </summary>
        public string CreateNewFile()
        {
            try
            {
                string strFOutputUrl = ConfigurationManager.AppSettings["FileCreationPath"].ToString();
                if (!Directory.Exists(strFOutputUrl))
                {
                    Directory.CreateDirectory(strFOutputUrl);
                }
                officeDocumentFileNamePath = string.Format(strFOutputUrl + "ZalviViaOutput_{0}.docx", Guid.NewGuid());
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Could not create file or directory. Error: " + ex.Message);
                Trace.WriteLine("Trying to set tempfolder as working directory...");
                officeDocumentFileNamePath = string.Format(System.IO.Path.GetTempPath() + "ZalviViaOutput_{0}.docx", Guid.NewGuid());
                throw new Exception(ex.Message);
            }
            return officeDocumentFileNamePath;
        }

        private void SetDocumentProperties(WordprocessingDocument wp)
        {
            String DescriptionHeader = string.Format("Generated with ZalviVia Version: '{0}'.", this.GetVersionInfo(this));
            // Null and empty both count as no description, so no leading separator is written.
            if ((wp.PackageProperties.Description == null) || (wp.PackageProperties.Description.Length == 0))
            {
                wp.PackageProperties.Description += DescriptionHeader;
            }
            else
            {
                wp.PackageProperties.Description += string.Format(" - {0}", DescriptionHeader);
            }
            // Local time, not UTC.
            wp.PackageProperties.Modified = DateTime.Now;
            wp.PackageProperties.LastModifiedBy = "ZalviVia";

            if ((wp.PackageProperties.Title == null) || (wp.PackageProperties.Title.Length == 0))
            {
                wp.PackageProperties.Title = "ZalviVia";
            }
        }

        /// <summary>
        /// Marks the copy as protected. It sets the DocumentSecurity value in the extended
        /// properties and appends an enforced documentProtection element that allows only comments.
        /// Both parts are saved right away through the SDK. The template must already contain the
        /// extended properties part and the settings part, because neither is created here.
        /// </summary>
        private void LockDocument(WordprocessingDocument wp)
        {
            wp.ExtendedFilePropertiesPart.Properties.DocumentSecurity = new DocumentFormat.OpenXml.ExtendedProperties.DocumentSecurity("8");
            wp.ExtendedFilePropertiesPart.Properties.Save();
            DocumentProtection dp = new DocumentProtection();
            dp.Edit = DocumentProtectionValues.Comments;
            dp.Enforcement = new DocumentFormat.OpenXml.OnOffValue(true);
            // AppendChild adds a new element on each call, after any children that the template's
            // settings already have.
            wp.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(dp);
            wp.MainDocumentPart.DocumentSettingsPart.Settings.Save();
        }

        private object lockObject = new Object();

        /// <summary>
        /// Builds a document from an input XML file and a template path. The order matters: the
        /// template is copied first because the package is opened from the copy's path.
        /// document.xml is edited in memory and written back before ReplaceHolders reloads every
        /// part from the package. The package is closed at the end.
        /// </summary>
        public void CreateZalviViaDocument(string inputFileUrl, string templateFileUrl)
        {
            CreateNewFile(templateFileUrl);
            // Opened read-write on the copy; the template stays untouched.
            Package package = Package.Open(officeDocumentFileNamePath, FileMode.Open, FileAccess.ReadWrite);
            Uri docUri = new Uri("/word/document.xml", UriKind.Relative);
            PackagePart docPart = package.GetPart(docUri);
            // The SDK document wraps this same Package object, so the property and protection
            // edits made through it and the raw part edits below land in the same file.
            WordprocessingDocument wp = WordprocessingDocument.Open(package);
            //Set required document properties
            SetDocumentProperties(wp);
            //Lock template
            LockDocument(wp);
            MainDocumentPart mainPart = wp.MainDocumentPart;
            // docPart is fixed at /word/document.xml, while pPart comes from the main-document
            // relationship. The XML is read from the first and written to the second, and these
            // are the same part when the template keeps its main part at that path.
            PackagePart pPart = GetDocumentXmlPart(package);
            XmlDocument xDoc = new XmlDocument();
            //load document part xml
            xDoc.Load(docPart.GetStream(FileMode.Open, FileAccess.Read));
            XmlDocument xmlMainXMLDocument = new XmlDocument();
            // Line breaks inside element text are turned into the configured tokens before
            // parsing, so they reach the custom XML as token text rather than as raw whitespace.
            xmlMainXMLDocument.Load(HandleNewLineInXmlData(inputFileUrl));
            //Add custom xml to document
            InsertCustomXml(package, xmlMainXMLDocument.OuterXml);
            //get tables to process
            XmlNodeList tblList = GetTableNodes(xDoc);
            // Namespace of the first table that gets processed; the picture pass and
            // ReplaceHolders' ns0 prefix use it later. It stays empty if no table qualifies.
            string targetNamespace = "";
            // One-based position of the table in the snapshot list iterated below. Skipped tables
            // still advance it, so the ids written by UpdateSdtId reflect each table's original
            // position. The ToList snapshot keeps CopyTable's inserts and removals from shifting
            // the iteration.
            int tableCount = 0;
            //Start processing tables
            foreach (XmlNode tbl in tblList.Cast<XmlNode>().ToList())
            {
                tableCount++;
                // a table bound to the same records as an earlier one was copied and removed with it
                if (tbl.ParentNode == null)
                    continue;
                // The namespace, the line-item xpath and the record xpath all come from the
                // table's own content controls; a table missing any of the three is left as it is.
                string curNameSpace = GetNamespace(tbl, xDoc);
                string rootNode = GetRowXpath(tbl, xDoc);
                string headerNode = GetHeaderXpath(tbl, xDoc, rootNode);
                if ((curNameSpace.Length > 0) && (headerNode.Length > 0) && (rootNode.Length > 0))
                {
                    if (targetNamespace.Length == 0)
                        targetNamespace = curNameSpace;

                    // The table's own namespace is passed even when it differs from
                    // targetNamespace; the header xpath selects the records and the row xpath
                    // names the line items.
                    AddDataToTableFromXML(package, xDoc, xmlMainXMLDocument, curNameSpace, headerNode, rootNode, tableCount);
                }
            }
            {
                // Pictures are handled after all table copies exist, with access to the package,
                // the in-memory document and the input data.
                PictureAccessor pictureAccessor = new PictureAccessor();
                pictureAccessor.LoopParts(package.GetRelationships(), 0, wp, mainPart, pPart, xDoc, package, xmlMainXMLDocument, targetNamespace);
                // The part is rewound and truncated before saving, so a document shorter than the
                // original leaves no old bytes at the end.
                pPart.GetStream().Seek(0, SeekOrigin.Begin);
                pPart.GetStream().SetLength(0);
                xDoc.Save(pPart.GetStream());

                // Runs only after document.xml has been written back, because it reloads each XML
                // part from the package and would otherwise miss the table changes.
                ReplaceHolders(package, xmlMainXMLDocument, targetNamespace);
                package.Flush();
                package.Close();
            }
        }

        /// <summary>
        /// Builds a document from an input message stream whose header names the template. Returns
        /// false without creating any file when Header/TemplateToUse is absent or empty; otherwise
        /// it returns true after the package is flushed and closed.
        /// </summary>
        public bool CreateZalviViaDocument(System.IO.Stream inputMsg)
        {
            XmlDocument xmlMainXMLDocument = new XmlDocument();
            // The stream is read from its current position, and the message is parsed after
            // newline-token substitution.
            xmlMainXMLDocument.Load(HandleNewLineInXmlData(inputMsg));
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlMainXMLDocument.NameTable);
            Trace.WriteLine("CreateDocument ZalviViaTemplateNameSpace = " + ZalviViaTemplateNamespace);
            nsmgr.AddNamespace("ns1", ZalviViaTemplateNamespace);
            string strFileUrl = "";
            // An absent element and empty text both lead to the false return at the end.
            if (xmlMainXMLDocument.SelectSingleNode("//ns1:OfficeDocument/Header/TemplateToUse", nsmgr) == null)
            {
                strFileUrl = "";
            }
            else
            {
                strFileUrl = xmlMainXMLDocument.SelectSingleNode("//ns1:OfficeDocument/Header/TemplateToUse", nsmgr).InnerText;
            }
            Trace.WriteLine("CreateDocument Create newfile ");
            if (strFileUrl != null)
            {
                if (strFileUrl.Length > 0)
                {
                    // From here on the steps and their order match the path-based overload.
                    CreateNewFile(strFileUrl);
                    Package package = Package.Open(officeDocumentFileNamePath, FileMode.Open, FileAccess.ReadWrite);

                    Uri docUri = new Uri("/word/document.xml", UriKind.Relative);
                    PackagePart docPart = package.GetPart(docUri);
                    WordprocessingDocument wp = WordprocessingDocument.Open(package);
                    //Set required document properties
                    SetDocumentProperties(wp);
                    //Lock template
                    LockDocument(wp);
                    MainDocumentPart mainPart = wp.MainDocumentPart;
                    PackagePart pPart = GetDocumentXmlPart(package);
                    XmlDocument xDoc = new XmlDocument();
                    //load document part xml
                    xDoc.Load(docPart.GetStream(FileMode.Open, FileAccess.Read));
                    //Add custom xml to document
                    InsertCustomXml(package, xmlMainXMLDocument.OuterXml);
                    //get tables to process
                    XmlNodeList tblList = GetTableNodes(xDoc);
                    Trace.WriteLine("CreateDocument Tblist populated");
                    string targetNamespace = "";
                    int tableCount = 0;
                    //Start processing tables
                    foreach (XmlNode tbl in tblList.Cast<XmlNode>().ToList())
                    {
                        tableCount++;
                        // a table bound to the same records as an earlier one was copied and removed with it
                        if (tbl.ParentNode == null)
                            continue;
                        string curNameSpace = GetNamespace(tbl, xDoc);
                        string rootNode = GetRowXpath(tbl, xDoc);
                        string headerNode = GetHeaderXpath(tbl, xDoc, rootNode);
                        if ((curNameSpace.Length > 0) && (headerNode.Length > 0) && (rootNode.Length > 0))
                        {
                            if (targetNamespace.Length == 0)
                                targetNamespace = curNameSpace;

                            AddDataToTableFromXML(package, xDoc, xmlMainXMLDocument, curNameSpace, headerNode, rootNode, tableCount);
                        }
                    }
                    {
                        PictureAccessor pictureAccessor = new PictureAccessor();
                        pictureAccessor.LoopParts(package.GetRelationships(), 0, wp, mainPart, pPart, xDoc, package, xmlMainXMLDocument, targetNamespace);
                        pPart.GetStream().Seek(0, SeekOrigin.Begin);
                        pPart.GetStream().SetLength(0);
                        xDoc.Save(pPart.GetStream());

                        ReplaceHolders(package, xmlMainXMLDocument, targetNamespace);
                        package.Flush();
                        package.Close();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rewrites the XML text of a file character by character so that line breaks and tabs
        /// inside element content are replaced by configured tokens. Tags are copied verbatim. Text
        /// that ends at an end tag goes through ConvertTokens, while text that ends at a start tag,
        /// such as whitespace between elements, is copied unchanged. Example, with only
        /// ConvertToken_N on and Token_N set to [n]: &lt;a&gt;x\r\ny&lt;/a&gt; becomes
        /// &lt;a&gt;x\r[n]y&lt;/a&gt;.
        /// </summary>
        private Stream HandleNewLineInXmlData(string path)
        {
            StreamReader sReader = new StreamReader(path);
            StringBuilder sWriter = new StringBuilder();

            // Buffers the text read since the last start tag until the next '<' decides whether it
            // is converted.
            string tmp = "";
            char[] cRead = new char[1];
            // True after a start tag or declaration has been copied, meaning the following text
            // belongs to an element; false after an end tag.
            bool startNode = false;
            while (sReader.Peek() != -1)
            {
                sReader.Read(cRead, 0, 1);

                if (cRead[0] == '<')
                {
                    // Only text directly before an end tag is leaf content, so only that text is
                    // converted.
                    if (sReader.Peek() == '/')
                    {
                        ConvertTokens(ref tmp);
                    }

                    // Buffered text is flushed before the tag that ends it, which keeps document
                    // order.
                    sWriter.Append(tmp);
                    tmp = "";

                    string tag = cRead[0].ToString();

                    // The tag's second character decides whether it is an end tag, and cRead keeps
                    // it for the checks further down.
                    sReader.Read(cRead, 0, 1);

                    if (cRead[0] != '/')
                    {
                        tag += cRead[0].ToString();

                        // Copies the rest of the tag up to and including '>'.
                        ReadTag(sReader, ref tag);

                        sWriter.Append(tag);

                        startNode = true;
                    }
                    else
                    {
                        tag += cRead[0].ToString();
                        ReadTag(sReader, ref tag);

                        sWriter.Append(tag);

                        startNode = false;
                    }
                }

                if (startNode)
                {

                    if ((cRead[0] == '\r') || (cRead[0] == '\n'))
                    {
                        tmp += cRead[0];
                    }

                    // Collects the text after the tag up to the next '<', leaving that '<' for the
                    // next iteration.
                    ReadXMLData(sReader, ref tmp);
                }
                else
                {
                    // Outside element text, cRead still holds the '/' of the end tag just copied,
                    // which must not be written a second time; other characters, such as
                    // whitespace between elements, are copied one at a time.
                    if (cRead[0] != '/')
                    {
                        sWriter.Append(cRead[0]);
                    }
                }
            }
            // GetBytes adds no byte order mark, and the new stream starts at position zero, ready
            // for XmlDocument.Load.
            byte[] cleanedXml = UTF8Encoding.UTF8.GetBytes(sWriter.ToString());
            return new MemoryStream(cleanedXml);
        }

        /// <summary>
        /// Same scan as the file-path overload, reading from the given stream at its current
        /// position.
        /// </summary>
        private Stream HandleNewLineInXmlData(Stream data)
        {
            StreamReader sReader = new StreamReader(data);
            StringBuilder sWriter = new StringBuilder();

            string tmp = "";
            char[] cRead = new char[1];
            bool startNode = false;
            while (sReader.Peek() != -1)
            {
                sReader.Read(cRead, 0, 1);

                if (cRead[0] == '<')
                {
                    if (sReader.Peek() == '/')
                    {
                        ConvertTokens(ref tmp);
                    }

                    sWriter.Append(tmp);
                    tmp = "";

                    string tag = cRead[0].ToString();

                    sReader.Read(cRead, 0, 1);

                    if (cRead[0] != '/')
                    {
                        tag += cRead[0].ToString();

                        ReadTag(sReader, ref tag);

                        sWriter.Append(tag);

                        startNode = true;
                    }
                    else
                    {
                        tag += cRead[0].ToString();
                        ReadTag(sReader, ref tag);

                        sWriter.Append(tag);

                        startNode = false;
                    }
                }

                if (startNode)
                {

                    if ((cRead[0] == '\r') || (cRead[0] == '\n'))
                    {
                        tmp += cRead[0];
                    }

                    ReadXMLData(sReader, ref tmp);
                }
                else
                {
                    if (cRead[0] != '/')
                    {
                        sWriter.Append(cRead[0]);
                    }
                }
            }
            byte[] cleanedXml = UTF8Encoding.UTF8.GetBytes(sWriter.ToString());
            return new MemoryStream(cleanedXml);
        }



        /// <summary>
        /// Appends characters to tag until it has appended a '&gt;' or the reader runs out.
        /// </summary>
        private void ReadTag(StreamReader sReader, ref string tag)
        {
            char[] buf = new char[1];

            while (sReader.Read(buf, 0, 1) > 0)
            {
                tag += buf[0].ToString();
                if (buf[0] == '>')
                    break;
            }

        }

        /// <summary>
        /// Uses Peek so that the '&lt;' ending the text stays unread for the caller's loop; at end
        /// of input it simply stops.
        /// </summary>
        private void ReadXMLData(StreamReader sReader, ref string tag)
        {
            char[] buf = new char[1];

            while (sReader.Peek() != -1)
            {
                if (sReader.Peek() == '<')
                    break;

                sReader.Read(buf, 0, 1);

                tag += buf[0];
            }
        }

        /// <summary>
        /// Replaces CR, LF and tab in tag with the Token_R, Token_N and Token_T settings, each only
        /// when its ConvertToken_* setting is exactly the lowercase string true. All six settings
        /// must exist even when a flag is off, because each is read with ToString and a missing one
        /// throws, which surfaces rewrapped. CR is replaced before LF, so with both flags on, \r\n
        /// becomes the Token_R value followed by the Token_N value.
        /// </summary>
        public void ConvertTokens(ref string tag)
        {
            try
            {
                string r = ConfigurationManager.AppSettings["Token_R"].ToString();
                string n = ConfigurationManager.AppSettings["Token_N"].ToString();
                string t = ConfigurationManager.AppSettings["Token_T"].ToString();

                if (ConfigurationManager.AppSettings["ConvertToken_R"].ToString().Equals("true"))
                {
                    tag = tag.Replace("\r", r);
                }
                if (ConfigurationManager.AppSettings["ConvertToken_N"].ToString().Equals("true"))
                {
                    tag = tag.Replace("\n", n);
                }
                if (ConfigurationManager.AppSettings["ConvertToken_T"].ToString().Equals("true"))
                {
                    tag = tag.Replace("\t", t);
                }


            }
            catch (Exception ex)
            {
                throw new Exception("Could not load AppSettings to convert tokens: " + ex.Message);
            }
        }

        /// <summary>
        /// Drops CR and turns LF into the literal text &amp;#xA;, so \r\n becomes &amp;#xA;. If the
        /// result is embedded in XML markup and parsed, it reads back as a line feed.
        /// </summary>
        public void ConvertToken(ref string tag)
        {
            tag = tag.Replace("\r", "");
            tag = tag.Replace("\n", "&#xA;");
        }

        /// <summary>
        /// Finds the xpath of the records a table repeats over. It checks three layouts in turn:
        /// controls in cell paragraphs, controls wrapping whole rows, and controls wrapping cells.
        /// In the first layout found, it takes the first alias value and the first binding xpath
        /// separately, so they may come from different controls. ExtractHeader then cuts the xpath
        /// back to the alias step. Returns empty when that layout has no alias or the cut fails.
        /// </summary>
        private string GetHeaderXpath(XmlNode node, XmlDocument xDoc, string rowXpath)
        {
            //create a namespace manager and add supported namespaces
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);
            nsmgr.AddNamespace("ds", customXmlNamespace);
            nsmgr.AddNamespace("w", wordprocessingmlNamespace);
            string headerXpath = "";
            string baseNode = "";
            //get baseNode
            if (node.SelectSingleNode("./w:tr/w:tc/w:p/w:sdt/w:sdtPr/w:dataBinding", nsmgr) != null)
            {
                if (node.SelectSingleNode("./w:tr/w:tc/w:p/w:sdt/w:sdtPr/w:alias", nsmgr) != null)
                {
                    foreach (XmlAttribute xAttr in node.SelectSingleNode("./w:tr/w:tc/w:p/w:sdt/w:sdtPr/w:alias", nsmgr).Attributes)
                    {
                        // Attributes are matched by qualified name, so the template must use the w
                        // prefix for WordprocessingML.
                        if (xAttr.Name == "w:val")
                        {
                            baseNode = xAttr.InnerXml;
                        }
                    }
                    foreach (XmlAttribute xAttr in node.SelectSingleNode("./w:tr/w:tc/w:p/w:sdt/w:sdtPr/w:dataBinding", nsmgr).Attributes)
                    {
                        if (xAttr.Name == "w:xpath")
                        {
                            headerXpath = ExtractHeader(xAttr.InnerXml, baseNode);
                        }
                    }
                }
            }

            else if (node.SelectSingleNode("./w:tr/w:sdt/w:sdtPr/w:dataBinding", nsmgr) != null)
            {
                if (node.SelectSingleNode("./w:tr/w:sdt/w:sdtPr/w:alias", nsmgr) != null)
                {
                    foreach (XmlAttribute xAttr in node.SelectSingleNode("./w:tr/w:sdt/w:sdtPr/w:alias", nsmgr).Attributes)
                    {
                        if (xAttr.Name == "w:val")
                        {
                            baseNode = xAttr.InnerXml;
                        }
                    }
                    foreach (XmlAttribute xAttr in node.SelectSingleNode("./w:tr/w:sdt/w:sdtPr/w:dataBinding", nsmgr).Attributes)
                    {
                        if (xAttr.Name == "w:xpath")
                        {
                            headerXpath = ExtractHeader(xAttr.InnerXml, baseNode);
                        }
                    }
                }
            }
            else if (node.SelectSingleNode("./w:tr/w:tc/w:sdt/w:sdtPr/w:dataBinding", nsmgr) != null)
            {
                if (node.SelectSingleNode("./w:tr/w:tc/w:sdt/w:sdtPr/w:alias", nsmgr) != null)
                {
                    foreach (XmlAttribute xAttr in node.SelectSingleNode("./w:tr/w:tc/w:sdt/w:sdtPr/w:alias", nsmgr).Attributes)
                    {
                        if (xAttr.Name == "w:val")
                        {
                            baseNode = xAttr.InnerXml;
                        }
                    }
                    foreach (XmlAttribute xAttr in node.SelectSingleNode("./w:tr/w:tc/w:sdt/w:sdtPr/w:dataBinding", nsmgr).Attributes)
                    {
                        if (xAttr.Name == "w:xpath")
                        {
                            headerXpath = ExtractHeader(xAttr.InnerXml, baseNode);
                        }
                    }
                }
            }
            return headerXpath;
        }

        /// <summary>
        /// Cuts a binding xpath at the last step named by baseNode with a [1] predicate, and
        /// returns everything before that step plus the step without its predicate. Example:
        /// '/ns0:Root[1]/ns0:Item[1]/ns0:Name[1]' with baseNode 'ns0:Item' gives
        /// '/ns0:Root[1]/ns0:Item'. If the step is not found, Substring gets -1 and throws, and the
        /// empty result is returned, so the caller skips the table.
        /// </summary>
        private string ExtractHeader(string attrdata, string baseNode)
        {
            //extract the xpath prior the one containing the predicate
            string Result = "";
            try
            {
                Result = attrdata.Substring(0, attrdata.LastIndexOf(baseNode + "[1]"));
                Result += baseNode;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Exception caught:{0}", ex.Message);
            }
            return Result;
        }

        /// <summary>
        /// Returns the line-item xpath stored on the table's repeating row. That is the tag value,
        /// unless the alias is wrapped in '#' characters, in which case the alias with every '#'
        /// removed wins: '#Lines/Line[1]#' gives 'Lines/Line[1]'. Returns empty when the table has
        /// no repeating row.
        /// </summary>
        private string GetRowXpath(XmlNode node, XmlDocument xDoc)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);
            nsmgr.AddNamespace("ds", customXmlNamespace);
            nsmgr.AddNamespace("w", wordprocessingmlNamespace);
            //tag contains the actual xpath
            string tag = "";
            string alias = "";
            XmlNode tmpNode = GetRepeatingRowNode(node, xDoc);
            if (tmpNode != null)
            {
                if (tmpNode.SelectSingleNode("./w:tag", nsmgr) != null)
                {
                    foreach (XmlAttribute xAttr in tmpNode.SelectSingleNode("./w:tag", nsmgr).Attributes)
                    {
                        if (xAttr.Name == "w:val")
                        {
                            tag = xAttr.InnerXml;
                        }
                    }
                }
                if (tmpNode.SelectSingleNode("./w:alias", nsmgr) != null)
                {
                    foreach (XmlAttribute xAttr in tmpNode.SelectSingleNode("./w:alias", nsmgr).Attributes)
                    {
                        if (xAttr.Name == "w:val")
                        {
                            alias = xAttr.InnerXml;
                        }
                    }
                }
            }
            //remove leading character if nessisary
            if (alias.StartsWith("#") && alias.EndsWith("#"))
            {
                //let the alias take precedence
                return alias.Replace("#", "");
            }
            else
            {
                return tag;
            }
        }

        /// <summary>
        /// Collects at most one sdtPr per row, preferring a control around the whole row, then one
        /// in a cell paragraph, then one around a cell. It returns the last of these whose tag has
        /// any attribute matching IsRepeatingTableRow, or null when none does.
        /// </summary>
        private XmlNode GetRepeatingRowNode(XmlNode node, XmlDocument xDoc)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);
            nsmgr.AddNamespace("ds", customXmlNamespace);
            nsmgr.AddNamespace("w", wordprocessingmlNamespace);
            XmlNode retRepeatingRowNode = null;
            List<XmlNode> nodes = new List<XmlNode>();
            foreach (XmlNode tmpNode in node.SelectNodes("./w:tr", nsmgr))
            {
                if (tmpNode.SelectSingleNode("./w:sdt/w:sdtPr", nsmgr) != null)
                {
                    nodes.Add(tmpNode.SelectSingleNode("./w:sdt/w:sdtPr", nsmgr));
                }
                else if (tmpNode.SelectSingleNode("./w:tc/w:p/w:sdt/w:sdtPr", nsmgr) != null)
                {
                    nodes.Add(tmpNode.SelectSingleNode("./w:tc/w:p/w:sdt/w:sdtPr", nsmgr));
                }
                else if (tmpNode.SelectSingleNode("./w:tc/w:sdt/w:sdtPr", nsmgr) != null)
                {
                    nodes.Add(tmpNode.SelectSingleNode("./w:tc/w:sdt/w:sdtPr", nsmgr));
                }
            }

            foreach (XmlNode tmpNode in nodes)
            {
                foreach (XmlAttribute xAttr in tmpNode.SelectNodes("./w:tag/@*", nsmgr))
                {
                    if (IsRepeatingTableRow(xAttr.Value))
                    {
                        retRepeatingRowNode = tmpNode;
                    }
                }
            }
            return retRepeatingRowNode;
        }

        /// <summary>
        /// Zero-based position of the repeating row among the table's rows. cnodes holds one entry
        /// per row, either the chosen sdtPr or the row itself, so IndexOf follows row order.
        /// Example: a header row without controls followed by a row tagged 'Lines/Line[1]' gives 1.
        /// Returns 0 when no row matches, which looks the same as the first row.
        /// </summary>
        private int GetRepeatingRowNodeIndex(XmlNode node, XmlDocument xDoc)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);
            nsmgr.AddNamespace("ds", customXmlNamespace);
            nsmgr.AddNamespace("w", wordprocessingmlNamespace);
            int retRepeatingRowNodeIndex = 0;
            List<XmlNode> nodes = new List<XmlNode>();
            List<XmlNode> cnodes = new List<XmlNode>();
            foreach (XmlNode tmpNode in node.SelectNodes("./w:tr", nsmgr))
            {
                if (tmpNode.SelectSingleNode("./w:sdt/w:sdtPr", nsmgr) != null)
                {
                    nodes.Add(tmpNode.SelectSingleNode("./w:sdt/w:sdtPr", nsmgr));
                    cnodes.Add(tmpNode.SelectSingleNode("./w:sdt/w:sdtPr", nsmgr));
                }
                else if (tmpNode.SelectSingleNode("./w:tc/w:p/w:sdt/w:sdtPr", nsmgr) != null)
                {
                    nodes.Add(tmpNode.SelectSingleNode("./w:tc/w:p/w:sdt/w:sdtPr", nsmgr));
                    cnodes.Add(tmpNode.SelectSingleNode("./w:tc/w:p/w:sdt/w:sdtPr", nsmgr));
                }
                else if (tmpNode.SelectSingleNode("./w:tc/w:sdt/w:sdtPr", nsmgr) != null)
                {
                    nodes.Add(tmpNode.SelectSingleNode("./w:tc/w:sdt/w:sdtPr", nsmgr));
                    cnodes.Add(tmpNode.SelectSingleNode("./w:tc/w:sdt/w:sdtPr", nsmgr));
                }
                else
                {
                    cnodes.Add(tmpNode);
                }
            }
            foreach (XmlNode tmpNode in nodes)
            {
                foreach (XmlAttribute xAttr in tmpNode.SelectNodes("./w:tag/@*", nsmgr))
                {
                    if (IsRepeatingTableRow(xAttr.Value))
                    {
                        retRepeatingRowNodeIndex = cnodes.IndexOf(tmpNode);
                    }
                }
            }
            return retRepeatingRowNodeIndex;
        }

        /// <summary>
        /// Counts the rows from the repeating row to the end of the table, inclusive. Example:
        /// three rows with the repeating row at zero-based index 1 give 3 - 1 = 2. The result is 0
        /// only when no repeating row is found, which AddTableEntriesXPath treats as appending at
        /// the end.
        /// </summary>
        private int GetInsertRowNodeIndex(XmlNode node, XmlDocument xDoc)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);
            nsmgr.AddNamespace("ds", customXmlNamespace);
            nsmgr.AddNamespace("w", wordprocessingmlNamespace);
            int retInsertRowNodeIndex = 0;
            List<XmlNode> nodes = new List<XmlNode>();
            List<XmlNode> cnodes = new List<XmlNode>();
            foreach (XmlNode tmpNode in node.SelectNodes("./w:tr", nsmgr))
            {
                if (tmpNode.SelectSingleNode("./w:sdt/w:sdtPr", nsmgr) != null)
                {
                    nodes.Add(tmpNode.SelectSingleNode("./w:sdt/w:sdtPr", nsmgr));
                    cnodes.Add(tmpNode.SelectSingleNode("./w:sdt/w:sdtPr", nsmgr));
                }
                else if (tmpNode.SelectSingleNode("./w:tc/w:p/w:sdt/w:sdtPr", nsmgr) != null)
                {
                    nodes.Add(tmpNode.SelectSingleNode("./w:tc/w:p/w:sdt/w:sdtPr", nsmgr));
                    cnodes.Add(tmpNode.SelectSingleNode("./w:tc/w:p/w:sdt/w:sdtPr", nsmgr));
                }
                else if (tmpNode.SelectSingleNode("./w:tc/w:sdt/w:sdtPr", nsmgr) != null)
                {

                    nodes.Add(tmpNode.SelectSingleNode("./w:tc/w:sdt/w:sdtPr", nsmgr));
                    cnodes.Add(tmpNode.SelectSingleNode("./w:tc/w:sdt/w:sdtPr", nsmgr));
                }
                else
                {
                    cnodes.Add(tmpNode);
                }
            }
            foreach (XmlNode tmpNode in nodes)
            {
                foreach (XmlAttribute xAttr in tmpNode.SelectNodes("./w:tag/@*", nsmgr))
                {
                    if (IsRepeatingTableRow(xAttr.Value))
                    {
                        retInsertRowNodeIndex = cnodes.Count - cnodes.IndexOf(tmpNode);
                    }
                }
            }

            return retInsertRowNodeIndex;
        }

        /// <summary>
        /// A tag marks a repeating row when it has a slash followed by word characters and a
        /// bracketed number, such as 'Lines/Line[1]'. ':' is not a word character, so
        /// 'ns0:Lines/ns0:Line[1]' does not match, and 'Lines/Line' lacks the predicate. The Regex
        /// is built anew on each call.
        /// </summary>
        private bool IsRepeatingTableRow(string rowTag)
        {
            // check to see if the predicate is present in tag
            Regex isRepeatingTableRow = new Regex(@"\w*/\w*\[\d*\]");
            return isRepeatingTableRow.IsMatch(rowTag);
        }

        /// <summary>
        /// Takes the namespace from the first data binding's prefix mapping, probing the same three
        /// layouts as GetHeaderXpath in the same order; returns empty when none has one.
        /// </summary>
        private string GetNamespace(XmlNode node, XmlDocument xDoc)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);
            nsmgr.AddNamespace("ds", customXmlNamespace);
            nsmgr.AddNamespace("w", wordprocessingmlNamespace);

            string strResult = "";
            //Try to retreive the namespace from the dataBinding Attribute
            strResult = GetNameSpaceForDatabindingAttribute("./w:tr/w:tc/w:p/w:sdt/w:sdtPr/w:dataBinding", node, nsmgr);
            if (!String.IsNullOrEmpty(strResult))
            {
                return strResult;
            }

            strResult = GetNameSpaceForDatabindingAttribute("./w:tr/w:sdt/w:sdtPr/w:dataBinding", node, nsmgr);
            if (!String.IsNullOrEmpty(strResult))
            {
                return strResult;
            }

            strResult = GetNameSpaceForDatabindingAttribute("./w:tr/w:tc/w:sdt/w:sdtPr/w:dataBinding", node, nsmgr);
            if (!String.IsNullOrEmpty(strResult))
            {
                return strResult;
            }

            return strResult;
        }

        /// <summary>
        /// Extracts the text between the first and last apostrophe of the binding's
        /// w:prefixMappings, so xmlns:ns0='urn:sample' gives urn:sample. With two mappings, the
        /// whole span between the outer quotes is returned, so a single mapping is expected.
        /// </summary>
        private string GetNameSpaceForDatabindingAttribute(string path, XmlNode node, XmlNamespaceManager nsmgr)
        {
            string strResult = String.Empty;
            XmlNode nNode = node.SelectSingleNode(path, nsmgr);
            if (nNode != null)
            {
                foreach (XmlAttribute xAttr in nNode.Attributes)
                {
                    if (xAttr.Name == "w:prefixMappings")
                    {
                        strResult = xAttr.InnerXml;
                        strResult = strResult.Substring(strResult.IndexOf('\'') + 1, (strResult.LastIndexOf('\'') - strResult.IndexOf('\'')) - 1);
                        break;
                    }
                }
            }
            return strResult;
        }

        /// <summary>
        /// '//w:tbl' also returns tables nested inside other tables, in document order.
        /// </summary>
        private XmlNodeList GetTableNodes(XmlDocument xmlDoc)
        {
            // create a namespace manager and add supported namespaces
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("ds", customXmlNamespace);
            nsmgr.AddNamespace("w", wordprocessingmlNamespace);

            return xmlDoc.SelectNodes("//w:tbl", nsmgr);
        }

        /// <summary>
        /// Selects the input records for one table and hands them to CopyTable. Dynamic table
        /// spacing is on unless Header/DynamicTableSpacing reads FALSE in any letter case; when it
        /// is on, an empty w:p is inserted at the start of each copied table's content.
        /// </summary>
        private void AddDataToTableFromXML(Package pkg, XmlDocument xmlDoc, XmlDocument xmlData, string targetNamespace, string itemXPath, string lineItemsXPath, int tableCount)
        {
            Trace.WriteLine("CreateDocument AddDataToTableFromXML");
            // only process directly bound tables
            if (itemXPath != null)
            {
                bool useTableSpacing = true;
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlData.NameTable);
                nsmgr.AddNamespace("ns1", ZalviViaTemplateNamespace);
                // ns0 is bound to this table's namespace, so the record xpath's prefix must be
                // ns0; any other prefix has no mapping and SelectNodes throws.
                nsmgr.AddNamespace("ns0", targetNamespace);
                if (xmlData.SelectSingleNode("//ns1:OfficeDocument/Header/DynamicTableSpacing", nsmgr) != null)
                {
                    if (xmlData.SelectSingleNode("//ns1:OfficeDocument/Header/DynamicTableSpacing", nsmgr).InnerText.ToUpper() == "FALSE")
                    {
                        useTableSpacing = false;
                    }
                }

                // The header xpath already starts with '/', so the extra '/' makes a descendant
                // search. '/ns0:Root[1]/ns0:Item' becomes '//ns0:Root[1]/ns0:Item', which matches
                // Item records under any Root element, anywhere in the message, that is the first
                // Root among its siblings.
                string xPath = "/" + itemXPath;
                XmlNodeList repeatingRecordNodeList = xmlData.SelectNodes(xPath, nsmgr);
                CopyTable(xmlDoc, repeatingRecordNodeList, itemXPath, lineItemsXPath, tableCount, useTableSpacing);
            }
        }

        /// <summary>
        /// Overwrites a custom XML part with xmlData. The data is parsed before the part is opened,
        /// so malformed XML throws without touching the part; FileMode.Create truncates the part's
        /// old content.
        /// </summary>
        public void ReplaceCustomXml(Package pkg, string xmlData, System.Uri partUri)
        {
            //Create a new XmlDocument and load the data parameter into it
            XmlDocument xReplaceDocument = new XmlDocument();
            xReplaceDocument.LoadXml(xmlData);
            // Get the custom xml part
            PackagePart CustPart = pkg.GetPart(partUri);
            // loadxml in the new pkgpart
            using (Stream CustomStream = CustPart.GetStream(FileMode.Create))
            {
                xReplaceDocument.Save(CustomStream);
            }
        }

        /// <summary>
        /// Clones every bound table whose XML mentions itemXPath once per record, then removes the
        /// master. In each copy, occurrences of '&lt;itemXPath&gt;[1]' are renumbered to the
        /// record's one-based index, its line-item rows are expanded, and its control ids are
        /// renumbered. The whole document is scanned, not only the caller's table, so every table
        /// bound to the same records is handled in this one call.
        /// </summary>
        private void CopyTable(XmlDocument xmlDoc, XmlNodeList repeatingRecordNodeList, string itemXPath, string lineItemsXPath, int tableCount, bool useTableSpacing)
        {
            bool TablesCopied = false;
            XmlNamespaceManager manager = new XmlNamespaceManager(xmlDoc.NameTable);
            manager.AddNamespace("ds", customXmlNamespace);
            manager.AddNamespace("w", wordprocessingmlNamespace);
            XmlNodeList tblList = xmlDoc.SelectNodes("//w:tbl", manager);
            Trace.WriteLine("CreateDocument CopyTable");
            foreach (XmlNode xNode in tblList.Cast<XmlNode>().ToList())
            {
                XmlNode firstNode = null;

                // The first binding found in any of the three layouts only serves as a test that
                // the table is data-bound.
                if (xNode.SelectSingleNode("./w:tr/w:tc/w:p/w:sdt/w:sdtPr/w:dataBinding", manager) != null)
                {
                    firstNode = xNode.SelectSingleNode("./w:tr/w:tc/w:p/w:sdt/w:sdtPr/w:dataBinding", manager);
                }
                else if (xNode.SelectSingleNode("./w:tr/w:sdt/w:sdtPr/w:dataBinding", manager) != null)
                {
                    firstNode = xNode.SelectSingleNode("./w:tr/w:sdt/w:sdtPr/w:dataBinding", manager);
                }
                else if (xNode.SelectSingleNode("./w:tr/w:tc/w:sdt/w:sdtPr/w:dataBinding", manager) != null)
                {
                    firstNode = xNode.SelectSingleNode("./w:tr/w:tc/w:sdt/w:sdtPr/w:dataBinding", manager);
                }
                Trace.WriteLine("CreateDocument CopyTable Databound table");
                if (firstNode != null)
                {
                    // A plain substring test on the serialized table, so a table whose bindings
                    // merely contain itemXPath inside a longer path matches too.
                    if ((firstNode.Attributes.Count > 0) && (xNode.OuterXml.IndexOf(itemXPath) > -1))
                    {
                        // Copies are chained: each new copy goes after the previous one, so the
                        // copies follow record order.
                        XmlNode lastNode = xNode;
                        for (int repeatingLoop = 0; repeatingLoop < repeatingRecordNodeList.Count; repeatingLoop++)
                        {
                            // The clone is always taken from the untouched master, so each copy
                            // starts with [1] predicates that the replace below can renumber.
                            XmlNode newNode = lastNode.ParentNode.InsertAfter(xNode.CloneNode(true), lastNode);
                            // Without a '/' in the line-item xpath nothing is copied, and the
                            // master stays in place.
                            if (lineItemsXPath.IndexOf('/') != -1)
                            {
                                // When the line-item xpath starts at the record element itself,
                                // only its last step is kept so it can be evaluated relative to a
                                // record. Example: itemXPath '.../ns0:Item' and lineItemsXPath
                                // 'ns0:Item[1]/Line[1]' give itemNode 'ns0:Item' and
                                // lineItemRootNode 'ns0:Item', so lineitemStand becomes 'Line[1]'.
                                string itemNode = itemXPath.Substring(itemXPath.LastIndexOf('/') + 1);
                                string lineItemRootNode = lineItemsXPath.Substring(0, lineItemsXPath.IndexOf('/')).Replace("[1]", "");
                                string lineitemStand = lineItemsXPath;
                                if (itemNode == lineItemRootNode)
                                {
                                    lineitemStand = lineitemStand.Substring(lineItemsXPath.LastIndexOf('/') + 1);
                                }
                                if (useTableSpacing == true)
                                {
                                    // For record 3, '/ns0:Root[1]/ns0:Item[1]' in the copy becomes
                                    // '/ns0:Root[1]/ns0:Item[3]'; the leading empty paragraph is
                                    // the part that DynamicTableSpacing controls.
                                    newNode.InnerXml = " <w:p/>" + newNode.InnerXml.Replace(string.Format("{0}[1]", itemXPath), string.Format("{0}[{1}]", itemXPath, repeatingLoop + 1));
                                }
                                else
                                {
                                    newNode.InnerXml = newNode.InnerXml.Replace(string.Format("{0}[1]", itemXPath), string.Format("{0}[{1}]", itemXPath, repeatingLoop + 1));
                                }
                                Trace.WriteLine("CreateDocument CopyTable Add table entries : " + lineitemStand);
                                // Remove cuts from two characters before the last ']' onward,
                                // which strips a one-digit predicate: in 'Line[1]' the ']' is at
                                // index 6, so Remove(4) leaves 'Line', which selects all line
                                // items of this record.
                                AddTableEntriesXPath(xmlDoc, newNode, repeatingRecordNodeList[repeatingLoop], repeatingRecordNodeList[repeatingLoop].SelectNodes(lineitemStand.Remove((lineitemStand.LastIndexOf(']') - 2))), repeatingLoop);
                                lastNode = newNode;
                                Trace.WriteLine("CreateDocument CopyTable Update id");
                                // Ids are renumbered after the rows are added, so the new rows get
                                // ids too.
                                UpdateSdtId(lastNode.SelectNodes("./w:tr", manager), repeatingLoop, tableCount, manager);
                                TablesCopied = true;
                            }
                        }
                        // remove the master copy of the table.
                        if (TablesCopied)
                        {
                            // With zero records no copy is made, and the master stays with the
                            // template's [1] bindings.
                            xNode.ParentNode.RemoveChild(xNode);
                        }
                    }
                }
            }
            Trace.WriteLine("CreateDocument CopyTable Done");
        }

        /// <summary>
        /// Gives the content controls of one table copy new w:id values, built by concatenating
        /// numbers as strings. Cell controls in paragraphs get tableCount, a counter from 1000
        /// running across all rows, and the copy index: table 2, copy 0, first cell gives '210000'.
        /// Row-level controls get tableCount, the copy index plus one, a per-row number from 10000,
        /// and a per-row position from 1, so the first one in that copy gives '21100001'. Controls
        /// sitting directly in cells keep their ids.
        /// </summary>
        private void UpdateSdtId(XmlNodeList nodeList, int Id, int tableCount, XmlNamespaceManager nsmgr)
        {
            int intRowId = 10000;
            int intCellSdtId = 1000;

            foreach (XmlNode xNode in nodeList)
            {
                //lets update the cells
                foreach (XmlNode cNode in xNode.SelectNodes("./w:tc/w:p/w:sdt", nsmgr))
                {
                    if (cNode.SelectSingleNode("./w:sdtPr/w:id", nsmgr) != null)
                    {
                        foreach (XmlAttribute xAttr in cNode.SelectSingleNode("./w:sdtPr/w:id", nsmgr).Attributes)
                        {
                            if (xAttr.Name == "w:val")
                            {
                                xAttr.Value = tableCount.ToString() + intCellSdtId.ToString() + Id.ToString();
                            }
                        }
                    }
                    // Advances even for controls without an id, so the counter follows each
                    // control's position rather than the number of ids written.
                    intCellSdtId++;
                }

                // Resets for every row, unlike the cell counter above.
                int intRowSdtNum = 1;
                //lets update the rows
                foreach (XmlNode cNode in xNode.SelectNodes("./w:sdt", nsmgr))
                {
                    if (cNode.SelectSingleNode("./w:sdtPr/w:id", nsmgr) != null)
                    {
                        foreach (XmlAttribute xAttr in cNode.SelectSingleNode("./w:sdtPr/w:id", nsmgr).Attributes)
                        {
                            if (xAttr.Name == "w:val")
                            {
                                xAttr.Value = tableCount.ToString() + (Id + 1).ToString() + intRowId.ToString() + intRowSdtNum.ToString();
                            }
                        }
                    }
                    intRowSdtNum++;
                }
                intRowId++;
            }
        }

        /// <summary>
        /// Expands the repeating row of one table copy to match the record's line items, rewriting
        /// each new row's bindings to the next index. One line item or none needs no change,
        /// because the template row already binds item [1]; n items add n - 1 rows.
        /// </summary>
        private void AddTableEntriesXPath(XmlDocument xmlMainXMLDoc, XmlNode tableNode, XmlNode itemNode, XmlNodeList lineItems, int pNodeId)
        {
            Trace.WriteLine("CreateDocument Add teble entries method");
            // number of nodes
            if (lineItems.Count < 2)
            {
                return;
            }
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlMainXMLDoc.NameTable);
            nsmgr.AddNamespace("ds", customXmlNamespace);
            nsmgr.AddNamespace("w", wordprocessingmlNamespace);
            // Starts from XPath's one-based numbering; adding the zero-based index from
            // GetRepeatingRowNodeIndex points it at the repeating row.
            int sdtRowNum = 1;
            // get the index of the "REPEATING" row
            int InsertRowNodeIndex = GetInsertRowNodeIndex(tableNode, xmlMainXMLDoc);
            // rows starts with 1
            XmlNodeList xNodeList = tableNode.SelectNodes("./w:tr", nsmgr);
            // start from this 
            sdtRowNum += GetRepeatingRowNodeIndex(tableNode, xmlMainXMLDoc);
            //process the cells
            Trace.WriteLine("CreateDocument Handle Cellproc");
            // The tag of the first control in the repeating row, whether that control wraps the
            // row or sits in a cell, supplies the step to renumber.
            XmlNode cellProcNode = tableNode.SelectSingleNode("./w:tr[" + sdtRowNum.ToString() + "]/w:sdt[1]/w:sdtPr/w:tag", nsmgr);
            if (cellProcNode == null)
            {
                cellProcNode = tableNode.SelectSingleNode("./w:tr[" + sdtRowNum.ToString() + "]/w:tc/w:sdt[1]/w:sdtPr/w:tag", nsmgr);
            }
            if (cellProcNode != null)
            {
                XmlNode newAddedNode = null;
                foreach (XmlAttribute xAttr in cellProcNode.Attributes)
                {
                    Trace.WriteLine("CreateDocument handle cellproc attributes");
                    if (xAttr.Name == "w:val")
                    {
                        Trace.WriteLine("CreateDocument Add rows");
                        // Each clone is taken from the repeating row itself, which stays untouched
                        // at its position, so every new row starts from [1] bindings.
                        for (int LineLoop = 0; LineLoop < lineItems.Count - 1; LineLoop++)
                        {
                            // Can not use append child since it will push other object to the end of the table
                            // and it causes problems with sdt properties
                            if (InsertRowNodeIndex == 0)
                            {
                                // When no repeating row was found, the clone goes to the end of
                                // the table.
                                newAddedNode = tableNode.AppendChild(tableNode.SelectSingleNode("./w:tr[" + sdtRowNum.ToString() + "]", nsmgr).CloneNode(true));
                            }
                            else
                            {
                                // Inserts before the row that follows the repeating row. The
                                // position is counted from the end, so table properties and grid
                                // at the start don't matter as long as the rows are the table's
                                // last children. Example: children tblPr, tblGrid, header,
                                // repeating, footer with InsertRowNodeIndex 2 give 5 - 2 + 1 = 4,
                                // the footer; after one insert, 6 - 2 + 1 = 5 is still the footer.
                                // If the repeating row is last, the index equals the count, the
                                // node is null and InsertBefore appends.
                                newAddedNode = tableNode.InsertBefore(tableNode.SelectSingleNode("./w:tr[" + sdtRowNum.ToString() + "]", nsmgr).CloneNode(true),
                                            tableNode.ChildNodes[tableNode.ChildNodes.Count - InsertRowNodeIndex + 1]);
                            }
                            //update properties                                                        
                            List<XmlNode> cellList = new List<XmlNode>();

                            // Controls may wrap the whole row, sit in cell paragraphs or sit
                            // directly in cells, and all three kinds are gathered.
                            foreach (XmlNode cell in newAddedNode.SelectNodes("./w:sdt", nsmgr))
                            {
                                cellList.Add(cell);
                            }
                            foreach (XmlNode cell in newAddedNode.SelectNodes("./w:tc/w:p/w:sdt", nsmgr))
                            {
                                cellList.Add(cell);
                            }
                            foreach (XmlNode cell in newAddedNode.SelectNodes("./w:tc/w:sdt", nsmgr))
                            {
                                cellList.Add(cell);
                            }
                            
                            Trace.WriteLine("CreateDocument rows added");

                            foreach (XmlNode cell in cellList)
                            {
                                //set dataBinding
                                foreach (XmlAttribute dataNode in cell.SelectSingleNode("./w:sdtPr/w:dataBinding", nsmgr).Attributes)
                                {
                                    // The last step of the row tag, such as '/Line[1]' from
                                    // 'Lines/Line[1]', has its 1s replaced by the new row's index.
                                    // The first added row (LineLoop 0) gets '/Line[2]', so
                                    // '/ns0:Root[1]/Lines/Line[1]/Qty[1]' becomes
                                    // '/ns0:Root[1]/Lines/Line[2]/Qty[1]'. Each control in the row
                                    // is expected to have a dataBinding, because it is
                                    // dereferenced directly.
                                    if (dataNode.Name == "w:xpath")
                                    {
                                        //replace the appropriate part of the xpath
                                        dataNode.Value = dataNode.Value.Replace(xAttr.Value.Substring(xAttr.Value.LastIndexOf("/")), xAttr.Value.Substring(xAttr.Value.LastIndexOf("/")).Replace("1", (LineLoop + 2).ToString()));
                                    }
                                }
                            }
                            Trace.WriteLine("CreateDocument Add table entries done");
                        }
                    }
                }
            }
            Trace.WriteLine("CreateDocument Entries Done");
        }

        /// <summary>
        /// Stores the input message as the document's custom XML, using the first main-document
        /// relationship only. Every existing part whose URI matches the item pattern is overwritten
        /// with the same data. If none matches, a new item part with a properties part is created
        /// and related from the main part.
        /// </summary>
        private void InsertCustomXml(Package pkg, string xmlData)
        {
            bool updatedCXML = false;
            //get the mainPart      
            foreach (PackageRelationship relationship in pkg.GetRelationshipsByType(strDocumentRel))
            {
                Uri uri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), relationship.TargetUri);
                PackagePart part = pkg.GetPart(uri);
                // Case-sensitive, and the unescaped dot matches any character.
                Regex regex = new Regex("/customXml/item[0-9]*.xml");
                Trace.WriteLine(string.Format("Looking for {0}", regex));
                //find custom xml parts
                foreach (PackagePart pkgPart in pkg.GetParts())
                {
                    Trace.WriteLine(string.Format("Looping pkgPart {0}", pkgPart.Uri.OriginalString));
                    if (regex.IsMatch(pkgPart.Uri.OriginalString) == true)
                    {
                        Trace.WriteLine(string.Format("Found pkgPart {0}", pkgPart.Uri.OriginalString));
                        ReplaceCustomXml(pkg, xmlData, pkgPart.Uri);
                        updatedCXML = true;
                    }
                }
                // if more than one part located move on
                if (updatedCXML == true)
                {
                    break;
                }
                Trace.WriteLine("Creating part /customXml/item1.xml");
                Uri curUri = new Uri("/customXML/item1.xml", UriKind.Relative);
                PackagePart curPart = pkg.CreatePart(curUri, "application/xml");
                XmlDocument data = new XmlDocument();
                data.LoadXml(xmlData);
                data.Save(curPart.GetStream());
                // Resolved relative to the main part, so it points at /customXML/item1.xml when
                // the main part sits one folder deep, as /word/document.xml does.
                Uri target = new Uri("../customXML/item1.xml", UriKind.Relative);
                part.CreateRelationship(target, TargetMode.Internal, strCustomXMLRel);
                //set the properties part
                Uri curPropsUri = new Uri("/customXML/item1props.xml", UriKind.Relative);
                PackagePart curPropsPart = pkg.CreatePart(curPropsUri, "application/xml");
                XmlDocument propsData = new XmlDocument();
                propsData.LoadXml(strPropsPartXml);
                propsData.Save(curPropsPart.GetStream());
                // Resolved relative to the item part, which gives /customXML/item1props.xml.
                Uri propsTarget = new Uri("item1props.xml", UriKind.Relative);
                curPart.CreateRelationship(propsTarget, TargetMode.Internal, strCustomXMLPropsRel);
                break;
            }
        }

        /// <summary>
        /// For every part whose URI ends in 'xml', applies each Field of the message
        /// (Document/Fields/Field) to the content controls tagged with that Field's TAG, and writes
        /// the part back only when something changed. A Field's text comes from the file named in
        /// FromFileLocation when that element is present and non-empty; otherwise it comes from its
        /// Value element.
        /// </summary>
        private void ReplaceHolders(Package pkg, XmlDocument xmlData, string nameSpace)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlData.NameTable);
            bool IsXmlPartModified = false;

            nsmgr.AddNamespace("ns0", nameSpace);
            nsmgr.AddNamespace("ns1", ZalviViaTemplateNamespace);

            foreach (PackagePart pkgPart in pkg.GetParts())
            {
                // Custom XML item parts also end in .xml and are searched like the others;
                // relationship parts end in 'rels' and are skipped.
                if (pkgPart.Uri.OriginalString.EndsWith("xml"))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // Each part is loaded once, and all Fields are applied to that in-memory copy
                    // before it is written.
                    xmlDoc.Load(pkgPart.GetStream(FileMode.Open, FileAccess.ReadWrite));

                    foreach (XmlNode node in xmlData.SelectNodes("//ns1:OfficeDocument/Document/Fields/Field", nsmgr))
                    {
                        Trace.WriteLine(string.Format("Looking for field '{0}' in xml file '{1}'", node.FirstChild.InnerText, pkgPart.Uri.OriginalString));
                        if ((node.SelectSingleNode("./FromFileLocation") != null) && (node.SelectSingleNode("./FromFileLocation").InnerText.Length > 0))
                        {
                            Trace.WriteLine(string.Format("Trying to replace value for Tag: '{0}'", node.FirstChild.InnerText));
                            string strInput = "";
                            // A missing file doesn't stop the build; the text 'File Not Found : '
                            // followed by the path is inserted instead.
                            if (File.Exists(node.SelectSingleNode("./FromFileLocation").InnerText))
                            {
                                strInput = File.ReadAllText(node.SelectSingleNode("./FromFileLocation").InnerText);
                            }
                            else
                            {
                                strInput = "File Not Found : " + node.SelectSingleNode("./FromFileLocation").InnerText;
                            }
                            // Both branches need a TAG child, and this fallback also needs a Value
                            // child.
                            if (ReplacePlaceHoldersInTemplate(ref xmlDoc, node.SelectSingleNode("./TAG").InnerText, strInput))
                            {
                                if (!IsXmlPartModified)
                                    IsXmlPartModified = true;
                            }
                        }
                        else
                        {
                            if (ReplacePlaceHoldersInTemplate(ref xmlDoc, node.SelectSingleNode("./TAG").InnerText, node.SelectSingleNode("./Value").InnerText))
                            {
                                if (!IsXmlPartModified)
                                    IsXmlPartModified = true;
                            }
                        }
                    }

                    // The flag is reset after each write, so every part is judged on its own.
                    if (IsXmlPartModified)
                    {
                        // The part stream is rewritten from position zero through a StreamWriter.
                        using (Stream st = pkgPart.GetStream(FileMode.Open, FileAccess.Write))
                        {
                            st.Position = 0;
                            st.SetLength(xmlDoc.InnerXml.Length);
                            using (StreamWriter sw = new StreamWriter(st))
                            {
                                xmlDoc.Save(sw);
                                sw.Flush();
                                sw.Close();
                            }
                        }
                        IsXmlPartModified = false;
                    }
                }
            }
        }

        /// <summary>
        /// Fills every content control in xmlDoc whose tag value equals tagName with value, one
        /// line per run. The first line goes into every text node under the control's content runs.
        /// Each later line goes into a clone of the first run with a w:br before its text, inserted
        /// after the previously added run. Example: 'A\nB' on content
        /// &lt;w:r&gt;&lt;w:t&gt;x&lt;/w:t&gt;&lt;/w:r&gt; yields that run holding A, followed by a
        /// new run holding a break and B. An empty value changes nothing.
        /// </summary>
        private bool ReplacePlaceHoldersInTemplate(ref XmlDocument xmlDoc, string tagName, Object value)
        {
            if (xmlDoc != null)
            {
                if (xmlDoc.FirstChild != null)
                {
                    Trace.WriteLine(string.Format("ReplacePlaceHoldersInTemplate: First Element: {0}",
                                          xmlDoc.FirstChild.Name));
                }
            }

            bool IsXmlDocumentModified = false;

            // tagName is placed between apostrophes in the XPath, so it must not contain one.
            XmlNodeList sdtReplaceList = xmlDoc.SelectNodes("//w:sdt[w:sdtPr/w:tag[@w:val='" + tagName + "']]", this.namespaceManager);
            if (sdtReplaceList != null)
            {
                foreach (XmlNode singleNode in sdtReplaceList)
                {
                    XmlElement xmlElement = (XmlElement)singleNode.SelectSingleNode("w:sdtContent", this.namespaceManager);
                    //Should be r (Item List)
                    if (xmlElement.SelectSingleNode("//w:r", this.namespaceManager) == null)
                    {
                        //Body or Cell
                        xmlElement = (XmlElement)xmlElement.SelectSingleNode("./w:tc/w:p", this.namespaceManager);
                    }
                    if (xmlElement != null)
                    {
                        // value must be a string, because it is cast, not converted.
                        StringReader str = new StringReader((string)value);
                        XmlNode currentRunNode = null;
                        XmlNode newRunNode = null;
                        XmlNode previousRunNode = null;

                        // Only a run that is a direct child of the content is cloned for the extra
                        // lines.
                        if (xmlElement.SelectSingleNode("./w:r", namespaceManager) != null)
                        {
                            currentRunNode = xmlElement.SelectSingleNode("./w:r", namespaceManager);
                            previousRunNode = currentRunNode;
                        }
                        else
                        {
                            currentRunNode = null;
                        }
                        string currentValue = "";
                        int currentLoop = 0;
                        // ReadLine splits on \r, \n or \r\n, so both line-break styles give
                        // separate lines.
                        while (str.Peek() > -1)
                        {
                            currentValue = str.ReadLine();
                            XmlNodeList textNodes;

                            //Insert Break Tag
                            if ((currentLoop > 0) && (currentRunNode != null))
                            {
                                // Cloned from the original first run, which by now holds the first
                                // line; the clone's text is then overwritten with the current
                                // line.
                                newRunNode = currentRunNode.Clone();
                                newRunNode.InsertBefore(xmlDoc.CreateElement("w", "br",
                                                                             this.namespaceManager.LookupNamespace("w")),
                                                    newRunNode.SelectSingleNode("./w:t", this.namespaceManager));
                                textNodes = newRunNode.SelectNodes("./w:t", this.namespaceManager);
                            }
                            else
                            {
                                // Used for the first line, or for every line when no direct run
                                // exists; in that case each line overwrites the same nodes, and
                                // only the last line remains.
                                textNodes = xmlElement.SelectNodes(".//w:r/w:t", this.namespaceManager);
                            }

                            if (textNodes != null)
                            {
                                foreach (XmlNode nValueNode in textNodes)
                                {
                                    nValueNode.InnerText = currentValue;
                                    Trace.WriteLine(string.Format("Inserting value '{0}' for tag '{1}'.", value, tagName));
                                    IsXmlDocumentModified = true;
                                }
                            }

                            if (newRunNode != null)
                            {
                                //There is more than one line so add skip row
                                xmlElement.InsertAfter(newRunNode, previousRunNode);
                                // The next clone goes after this one, which preserves line order.
                                previousRunNode = newRunNode;
                            }
                            currentLoop++;
                        }
                    }
                }
            }
            return IsXmlDocumentModified;
        }

        /// <summary>
        /// Maps an image file's extension, compared in lower case, to a MIME type; unknown or
        /// missing extensions fall back to image/jpeg.
        /// </summary>
        public string GetContentType(string imageFileLocation)
        {
            string contentType = "image/jpeg";
            string fileExtension = System.IO.Path.GetExtension(imageFileLocation).ToLower();

            switch (fileExtension)
            {
                //http://www.iana.org/assignments/media-types/image/index.html
                case ".jpeg":
                case ".jpg":
                    contentType = "image/jpeg";
                    break;
                case ".gif":
                    contentType = "image/gif";
                    break;
                case ".tiff":
                case ".tif":
                    contentType = "image/tiff";
                    break;
                case ".emf":
                    contentType = "image/emf";
                    break;
                case ".wmf":
                    contentType = "image/wmf";
                    break;
                case ".png":
                    contentType = "image/png";
                    break;
            }

            return contentType;
        }

        /// <summary>
        /// Resolves the first package-level officeDocument relationship to its part, or returns
        /// null when the package has none.
        /// </summary>
        private PackagePart GetDocumentXmlPart(Package package)
        {
            foreach (PackageRelationship relationship in package.GetRelationshipsByType(strDocumentRel))
            {
                Uri uri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), relationship.TargetUri);
                return package.GetPart(uri);
            }
            return null;
        }

        /// <summary>
        /// Returns the assembly version of the object's runtime type, so a derived class from
        /// another assembly reports that assembly's version; null gives an empty string.
        /// </summary>
        private string GetVersionInfo(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            Type type = value.GetType();
            return type.Assembly.GetName().Version.ToString();
        }

        #endregion

        #region Word interop

        /// <summary>
        /// Boxed once because the Word interop methods take their optional arguments by ref as
        /// object; Type.Missing leaves an argument at Word's default.
        /// </summary>
        private object varFalseValue = false;
        private object varTrueValue = true;
        private object varMissing = System.Type.Missing;

        /// <summary>
        /// Logs the text of the node reported by a validation error and ignores a null node.
        /// </summary>
        private void wordApp_XMLValidationError(Microsoft.Office.Interop.Word.XMLNode xmlNode)
        {
            if (xmlNode != null)
            {
                Trace.WriteLine(string.Format("XMLNode='{0}'", xmlNode.Text));
            }
        }

        /// <summary>
        /// Closes the document without saving, then quits Word without saving. Each step runs in
        /// its own try, so a failed close still lets the quit run. Setting the parameters to null
        /// clears only this method's copies of the references.
        /// </summary>
        private void CloseAndQuitWord(Microsoft.Office.Interop.Word.Application wordApp, Microsoft.Office.Interop.Word.Document wordDoc)
        {
            if (wordDoc != null)
            {
                Trace.WriteLine("Closing document instance...");
                try
                {
                    wordDoc.Close(ref varFalseValue, ref varMissing, ref varMissing);
                    wordDoc = null;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Failed to close document instance. " + ex.ToString());
                }
            }
            if (wordApp != null)
            {
                Trace.WriteLine("Terminating Word instance...");
                try
                {
                    wordApp.Quit(ref varFalseValue, ref varMissing, ref varMissing);
                    wordApp = null;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Failed to quit word application. " + ex.ToString());
                }
            }
        }

        #endregion
    }
}
