/*
 * Replaces the bytes of tagged pictures inside a Word package, driven by an XML data message that
 * lists Picture entries, each with a TAG and a source file path. LoopParts walks every package
 * part, picks out header, footer and main document parts by URI pattern, loads each part's XML and
 * passes it to the matching ReplaceImages method, which iterates the Picture entries. For each
 * entry, a ReplaceImage method finds the content control whose tag equals TAG and reads the
 * r:embed relationship id from its first blip. The matching ReplaceImageIn...ImagePart method then
 * feeds the new file's bytes into the image part carrying that id under the main, header or footer
 * part. The namespaceManager built in the constructor supplies the w, a and r prefixes for every
 * such lookup. AddImage separately adds a new image part to the main document and returns its
 * relationship id.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;

namespace ZalviVia.Libraries
{
    public class PictureAccessor
    {
        const string customXmlNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/customXml";
        const string wordprocessingmlNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        const string drawingmlNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
        const string relationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string pictureNamespace = "http://schemas.openxmlformats.org/drawingml/2006/picture";

        /// <summary>
        /// Used only by AddImage, to get the content type for a new image part from the file name.
        /// </summary>
        CreateDocument documentManager = new CreateDocument();
        /// <summary>
        /// Filled once in the constructor and shared by every ReplaceImage lookup, so those XPath
        /// queries depend on the prefixes registered there.
        /// </summary>
        XmlNamespaceManager namespaceManager;
        NameTable nt = new NameTable();

        /// <summary>
        /// Constructor. Sets up namespaces.
        /// </summary>
        public PictureAccessor()
        {
            namespaceManager = new XmlNamespaceManager(nt);
            // p and w both map to the wordprocessingml namespace, so either prefix selects the
            // same elements; the queries below use w, a and r.
            namespaceManager.AddNamespace("p", wordprocessingmlNamespace);
            namespaceManager.AddNamespace("w", wordprocessingmlNamespace);
            namespaceManager.AddNamespace("a", drawingmlNamespace);
            namespaceManager.AddNamespace("r", relationshipNamespace);
            namespaceManager.AddNamespace("pic", pictureNamespace);
        }

        /// <summary>
        /// Replace Images, pulling the replacement content from the given XmlDocument.
        /// </summary>
        /// <param name="wp"></param>
        /// <param name="mp"></param>
        /// <param name="docXmlPart"></param>
        /// <param name="xmlMainXMLDoc"></param>
        /// <param name="pkg"></param>
        /// <param name="xmlData"></param>
        /// <param name="targetNamespace"></param>
        private void ReplaceImages(
            WordprocessingDocument wp, MainDocumentPart mp,
            System.IO.Packaging.PackagePart docXmlPart, XmlDocument xmlMainXMLDoc,
            System.IO.Packaging.Package pkg, XmlDocument xmlData, string targetNamespace)
        {
            // Only the OfficeDocument step of the path is namespaced, under ns1; Document,
            // Pictures, Picture and the TAG and FromFileLocation children must be in no namespace
            // to match.
            XmlNamespaceManager nsmanager = new XmlNamespaceManager(xmlData.NameTable);
            nsmanager.AddNamespace("ns0", targetNamespace);
            nsmanager.AddNamespace(
                "ns1", "ZalviVia.BizTalk.Schemas.OfficeTemplate/3.0");

            // The leading // searches the whole message, so Picture entries are handled in
            // document order; an empty list leaves the main document unchanged.
            XmlNodeList pictureNodes =
              xmlData.SelectNodes("//ns1:OfficeDocument/Document/Pictures/Picture", nsmanager);

            foreach (XmlNode picNode in pictureNodes)
            {
                // Each Picture needs TAG and FromFileLocation children; if one is missing,
                // SelectSingleNode returns null and reading InnerText throws
                // NullReferenceException.
                ReplaceImage(
                    picNode.SelectSingleNode("./TAG").InnerText,
                    picNode.SelectSingleNode("./FromFileLocation").InnerText,
                    wp, mp, docXmlPart, xmlMainXMLDoc, pkg);
            }
        }

        /// <summary>
        /// Replace Images In Header, pulling the replacement content from the given XmlDocument.
        /// </summary>
        /// <param name="wp"></param>
        /// <param name="mp"></param>
        /// <param name="docXmlPart"></param>
        /// <param name="xmlMainXMLDoc"></param>
        /// <param name="pkg"></param>
        /// <param name="xmlData"></param>
        /// <param name="targetNamespace"></param>
        private void ReplaceImagesInHeader(
            WordprocessingDocument wp, MainDocumentPart mp,
            System.IO.Packaging.PackagePart docXmlPart, XmlDocument xmlMainXMLDoc,
            System.IO.Packaging.Package pkg, XmlDocument xmlData,
            string targetNamespace)
        {
            XmlNamespaceManager nsmanager = new XmlNamespaceManager(xmlData.NameTable);
            nsmanager.AddNamespace("ns0", targetNamespace);
            nsmanager.AddNamespace(
                "ns1", "ZalviVia.BizTalk.Schemas.OfficeTemplate/3.0");

            // Same Picture lookup as ReplaceImages, but every tag is searched in this one header's
            // XML, so tags that live in the body or another header are only traced as not found.
            XmlNodeList pictureNodes =
              xmlData.SelectNodes("//ns1:OfficeDocument/Document/Pictures/Picture", nsmanager);

            foreach (XmlNode picNode in pictureNodes)
            {
                ReplaceImageInHeader(
                    picNode.SelectSingleNode("./TAG").InnerText,
                    picNode.SelectSingleNode("./FromFileLocation").InnerText,
                    wp, mp, docXmlPart, xmlMainXMLDoc, pkg);
            }
        }

        /// <summary>
        /// Replace Images In Footer, pulling the replacement content from the given XmlDocument.
        /// </summary>
        /// <param name="wp"></param>
        /// <param name="mp"></param>
        /// <param name="docXmlPart"></param>
        /// <param name="xmlMainXMLDoc"></param>
        /// <param name="pkg"></param>
        /// <param name="xmlData"></param>
        /// <param name="targetNamespace"></param>
        private void ReplaceImagesInFooter(
            WordprocessingDocument wp, MainDocumentPart mp,
            System.IO.Packaging.PackagePart docXmlPart, XmlDocument xmlMainXMLDoc,
            System.IO.Packaging.Package pkg, XmlDocument xmlData,
            string targetNamespace)
        {
            XmlNamespaceManager nsmanager = new XmlNamespaceManager(xmlData.NameTable);
            nsmanager.AddNamespace("ns0", targetNamespace);
            nsmanager.AddNamespace(
                "ns1", "ZalviVia.BizTalk.Schemas.OfficeTemplate/3.0");

            // Same Picture lookup again, with each tag searched only in this footer's XML.
            XmlNodeList pictureNodes =
              xmlData.SelectNodes("//ns1:OfficeDocument/Document/Pictures/Picture", nsmanager);

            foreach (XmlNode picNode in pictureNodes)
            {
                ReplaceImageInFooter(
                    picNode.SelectSingleNode("./TAG").InnerText,
                    picNode.SelectSingleNode("./FromFileLocation").InnerText,
                    wp, mp, docXmlPart, xmlMainXMLDoc, pkg);
            }
        }

        /// <summary>
        /// Replace a specified Picture's content.
        /// </summary>
        /// <param name="newImageFileName">Path to image to replace with.</param>
        /// <param name="relationId">The relationId of the original image file.</param>
        /// <param name="wp"></param>
        /// <returns>The relationId of the replaced image part.</returns>
        public virtual string ReplaceImageInImagePart(string newImageFileName,
            string relationId, WordprocessingDocument wp)
        {
            // Only image parts related directly to the main document part are scanned, matched by
            // the id the main part gives them.
            foreach (ImagePart imagePart in wp.MainDocumentPart.ImageParts)
            {
                if (wp.MainDocumentPart.GetIdOfPart(imagePart) == relationId)
                {
                    if (File.Exists(newImageFileName))
                    {
                        // FeedData overwrites the part's content with the file's bytes while the
                        // part and its relationship id stay the same.
                        using (FileStream fileStream = new FileStream(newImageFileName, FileMode.Open))
                        {
                            imagePart.FeedData(fileStream);
                            // Leaving the loop here skips the trace below, so "File Not Found" is
                            // written only when the matched id's file does not exist.
                            break;
                        }
                    }
                    System.Diagnostics.Trace.WriteLine(string.Format("File Not Found {0}", newImageFileName));
                    break;
                }
            }
            // The id passed in is always returned unchanged, whether or not a part matched or the
            // file existed, so callers writing it back to r:embed keep the original reference.
            return relationId;
        }

        /// <summary>
        /// Replace a specified header image part with the given new Image content.
        /// </summary>
        /// <param name="newImageFileName">Path to image to replace with.</param>
        /// <param name="relationId">The relation Id of the image to replace.</param>
        /// <param name="wp"></param>
        /// <param name="docXmlPart">The header part that holds the image.</param>
        /// <returns></returns>
        public virtual string ReplaceImageInHeaderImagePart(string newImageFileName,
            string relationId,
            WordprocessingDocument wp,
            System.IO.Packaging.PackagePart docXmlPart)
        {
            foreach (HeaderPart headerPart in wp.MainDocumentPart.HeaderParts)
            {
                foreach (ImagePart imagePart in headerPart.ImageParts)
                {
                    // The URI check limits the match to the header being processed: if header1.xml
                    // and header2.xml each hold an image under rId1, processing header2 overwrites
                    // only header2's image.
                    if (headerPart.Uri == docXmlPart.Uri && headerPart.GetIdOfPart(imagePart) == relationId)
                    {
                        if (File.Exists(newImageFileName))
                        {
                            using (FileStream fileStream = new FileStream(newImageFileName, FileMode.Open))
                            {
                                imagePart.FeedData(fileStream);
                                // This break ends only the inner image loop; the outer loop goes
                                // on, but other headers fail the URI check.
                                break;
                            }
                        }
                        System.Diagnostics.Trace.WriteLine(string.Format("File Not Found {0}", newImageFileName));
                        break;
                    }
                }
            }
            return relationId;
        }


        /// <summary>
        /// Replace a specified image part with the given new Image content.
        /// </summary>
        /// <param name="newImageFileName">Path to image to replace with.</param>
        /// <param name="relationId">The relation Id of the image to replace.</param>
        /// <param name="wp"></param>
        /// <param name="docXmlPart">The footer part that holds the image.</param>
        /// <returns></returns>
        public virtual string ReplaceImageInFooterImagePart(string newImageFileName,
            string relationId,
            WordprocessingDocument wp,
            System.IO.Packaging.PackagePart docXmlPart)
        {
            foreach (FooterPart footerPart in wp.MainDocumentPart.FooterParts)
            {
                foreach (ImagePart imagePart in footerPart.ImageParts)
                {
                    // As in the header version, only the footer whose URI equals docXmlPart's URI
                    // can match, since relationship ids are scoped to each footer part.
                    if (footerPart.Uri == docXmlPart.Uri && footerPart.GetIdOfPart(imagePart) == relationId)
                    {
                        if (File.Exists(newImageFileName))
                        {
                            using (FileStream fileStream = new FileStream(newImageFileName, FileMode.Open))
                            {
                                imagePart.FeedData(fileStream);
                                // Ends only the inner loop; remaining footers are still visited
                                // but cannot pass the URI check.
                                break;
                            }
                        }
                        System.Diagnostics.Trace.WriteLine(string.Format("File Not Found {0}", newImageFileName));
                        break;
                    }
                }
            }
            // Returns relationId unchanged, as the main and header versions do.
            return relationId;
        }

        /// <summary>
        /// Replace the contents of a single image.
        /// </summary>
        /// <param name="contentImageTagName"></param>
        /// <param name="newImageFileName"></param>
        /// <param name="wp"></param>
        /// <param name="mp"></param>
        /// <param name="docXmlPart"></param>
        /// <param name="xmlPart"></param>
        /// <param name="pkg"></param>
        private void ReplaceImage(
            string contentImageTagName,
            string newImageFileName,
            WordprocessingDocument wp, MainDocumentPart mp,
            System.IO.Packaging.PackagePart docXmlPart,
            XmlDocument xmlPart,
            System.IO.Packaging.Package pkg)
        {
            // Finds the first structured document tag anywhere in the part whose w:tag w:val
            // equals the tag name; the name is placed between single quotes, so a name containing
            // a single quote makes the XPath invalid and SelectSingleNode throws.
            XmlElement contentNode =
              (XmlElement)xmlPart.DocumentElement.SelectSingleNode(
                "//w:sdt[w:sdtPr/w:tag[@w:val='" +
                contentImageTagName + "']]", namespaceManager);

            if (contentNode != null)
            {
                // w:sdtContent must be a direct child of the control; if it is absent, nothing is
                // replaced and nothing is traced.
                XmlElement sdtContentNode = (XmlElement)contentNode.SelectSingleNode("w:sdtContent", namespaceManager);

                if (sdtContentNode != null)
                {
                    // Takes the first a:blip in document order at any depth that has an r:embed
                    // attribute, so a control holding several pictures has only its first one
                    // replaced.
                    XmlElement blipNode = (XmlElement)sdtContentNode.SelectSingleNode(".//a:blip[@r:embed]", namespaceManager);

                    if (blipNode != null)
                    {
                        // The attribute indexer matches the qualified name as written, so this
                        // relies on the part using the r prefix for the relationships namespace.
                        string corrRelId = blipNode.Attributes["r:embed"].Value;

                        // Writes back the id returned by ReplaceImageInImagePart, which is the
                        // same id, so the XML reference is unchanged.
                        blipNode.Attributes["r:embed"].Value =
                          ReplaceImageInImagePart(newImageFileName, corrRelId, wp);
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("Failed to find blipNode for contentNode");
                    }
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(
                    string.Format("Image content type tag '{0}' could not be located in the template document.",
                        contentImageTagName));
            }
        }

        /// <summary>
        /// Replace Image In the header, using the parameters to locate our image.
        /// </summary>
        /// <param name="contentImageTagName"></param>
        /// <param name="newImageFileName"></param>
        /// <param name="wp"></param>
        /// <param name="mp"></param>
        /// <param name="docXmlPart"></param>
        /// <param name="xmlPart"></param>
        /// <param name="pkg"></param>
        private void ReplaceImageInHeader(
            string contentImageTagName,
            string newImageFileName,
            WordprocessingDocument wp, MainDocumentPart mp,
            System.IO.Packaging.PackagePart docXmlPart,
            XmlDocument xmlPart,
            System.IO.Packaging.Package pkg)
        {
            // Unlike the body and footer versions, the header path traces each attempt before
            // searching.
            System.Diagnostics.Trace.WriteLine(
                string.Format("Trying to replace picture in header '{0}' for tag '{1}')",
                    newImageFileName, contentImageTagName));

            // Same single-quoted tag lookup as ReplaceImage, run against the header's XML.
            XmlElement contentNode =
              (XmlElement)xmlPart.DocumentElement.SelectSingleNode(
                "//w:sdt[w:sdtPr/w:tag[@w:val='" +
                contentImageTagName + "']]", namespaceManager);

            if (contentNode != null)
            {
                XmlElement sdtContentNode = (XmlElement)contentNode.SelectSingleNode("w:sdtContent", namespaceManager);

                if (sdtContentNode != null)
                {

                    XmlElement blipNode =
                      (XmlElement)sdtContentNode.SelectSingleNode(".//a:blip[@r:embed]", namespaceManager);

                    string corrRelId = null;
                    if (blipNode != null)
                    {
                        corrRelId = blipNode.Attributes["r:embed"].Value;
                        // The header part is passed on so only the image under this header's
                        // relationship id is overwritten.
                        blipNode.Attributes["r:embed"].Value =
                          ReplaceImageInHeaderImagePart(newImageFileName, corrRelId, wp, docXmlPart);
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("Failed to find blipNode for contentNode");
                    }
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(
                    string.Format("Image content type tag '{0}' could not be located in the template document.",
                        contentImageTagName));
            }
        }

        /// <summary>
        /// Replace Image in the footer, using the parameters to locate the image.
        /// </summary>
        /// <param name="contentImageTagName"></param>
        /// <param name="newImageFileName"></param>
        /// <param name="wp"></param>
        /// <param name="mp"></param>
        /// <param name="docXmlPart"></param>
        /// <param name="xmlPart"></param>
        /// <param name="pkg"></param>
        private void ReplaceImageInFooter(
            string contentImageTagName,
            string newImageFileName,
            WordprocessingDocument wp, MainDocumentPart mp,
            System.IO.Packaging.PackagePart docXmlPart,
            XmlDocument xmlPart,
            System.IO.Packaging.Package pkg)
        {
            // Same lookup as ReplaceImage, run against the footer's XML.
            XmlElement contentNode =
              (XmlElement)xmlPart.DocumentElement.SelectSingleNode(
                "//w:sdt[w:sdtPr/w:tag[@w:val='" +
                contentImageTagName + "']]", namespaceManager);

            if (contentNode != null)
            {
                XmlElement sdtContentNode = (XmlElement)contentNode.SelectSingleNode("w:sdtContent", namespaceManager);

                if (sdtContentNode != null)
                {
                    XmlElement blipNode =
                      (XmlElement)sdtContentNode.SelectSingleNode(".//a:blip[@r:embed]", namespaceManager);

                    if (blipNode != null)
                    {
                        string corrRelId = blipNode.Attributes["r:embed"].Value;

                        // The footer part is passed on so the relationship id is resolved within
                        // this footer only.
                        blipNode.Attributes["r:embed"].Value =
                          ReplaceImageInFooterImagePart(newImageFileName, corrRelId, wp, docXmlPart);
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("Failed to find blipNode for contentNode");
                    }
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(
                    string.Format("Image content type tag '{0}' could not be located in the template document.",
                        contentImageTagName));
            }
        }

        /// <summary>
        /// Add an Image to the wp document at the main document level.
        /// </summary>
        /// <param name="newImageFileName"></param>
        /// <param name="wp"></param>
        /// <param name="mp"></param>
        /// <param name="pkg"></param>
        /// <returns></returns>
        public string AddImage(string newImageFileName,
            WordprocessingDocument wp,
            MainDocumentPart mp,
            System.IO.Packaging.Package pkg)
        {
            Uri uri = new Uri("/word/media/" + newImageFileName.Replace(" ", "").Substring(newImageFileName.LastIndexOf('\\') + 1),
                         UriKind.Relative);


            // Creates a new image part related to mp, with its content type taken from the file
            // name through documentManager.
            ImagePart imagePart = mp.AddImagePart(
                                documentManager.GetContentType(newImageFileName));

            // The file is opened without checking that it exists first, so a missing file throws
            // here, unlike the replace methods, which only trace.
            using (FileStream fileStream =
                 new FileStream(newImageFileName, FileMode.Open))
            {
                imagePart.FeedData(fileStream);
            }

            // Returns the relationship id the main document part gave the new image, the value an
            // r:embed attribute would need to show it.
            return wp.MainDocumentPart.GetIdOfPart(imagePart);
        }

        /// <summary>
        /// Loop through the package parts, replacing the tagged images in the headers, the footers and the main document.
        /// </summary>
        /// <param name="prc"></param>
        /// <param name="indentLevel"></param>
        /// <param name="wp"></param>
        /// <param name="mp"></param>
        /// <param name="docXmlPart"></param>
        /// <param name="xmlMainXMLDoc"></param>
        /// <param name="pkg"></param>
        /// <param name="xmlData"></param>
        /// <param name="targetNamespace"></param>
        public void LoopParts(
            System.IO.Packaging.PackageRelationshipCollection prc,
            int indentLevel,
            WordprocessingDocument wp, MainDocumentPart mp,
            System.IO.Packaging.PackagePart docXmlPart,
            XmlDocument xmlMainXMLDoc, System.IO.Packaging.Package pkg,
            XmlDocument xmlData,
            string targetNamespace)
        {
            // These patterns are unanchored and their dots match any character, so
            // "/word/header1.xml" and "/word/header.xml" both match headerRx.
            Regex headerRx = new Regex("/word/header[0-9]*.xml");
            Regex footerRx = new Regex("/word/footer[0-9]*.xml");
            Regex documentRx = new Regex("/word/document.xml");

            // Every part in the package is visited; header is tested before footer and document,
            // so each part takes at most one branch.
            foreach (System.IO.Packaging.PackagePart part in pkg.GetParts())
            {
                if (headerRx.IsMatch(part.Uri.OriginalString))
                {
                    XmlDocument headerDoc = new XmlDocument();
                    // With no resolver, Load does not fetch external entities or DTDs named in the
                    // part's XML.
                    headerDoc.XmlResolver = null;
                    // The part's XML is loaded read-only just to find tagged pictures; image bytes
                    // change through the image parts.
                    headerDoc.Load(part.GetStream(FileMode.Open, FileAccess.Read));
                    ReplaceImagesInHeader(wp, mp, part, headerDoc, pkg, xmlData, targetNamespace);
                }
                else if (footerRx.IsMatch(part.Uri.OriginalString))
                {
                    XmlDocument footerDoc = new XmlDocument();
                    footerDoc.XmlResolver = null;
                    // Footer XML is loaded the same read-only way and searched for tagged
                    // pictures.
                    footerDoc.Load(part.GetStream(FileMode.Open, FileAccess.Read));
                    ReplaceImagesInFooter(wp, mp, part, footerDoc, pkg, xmlData, targetNamespace);
                }
                else if (documentRx.IsMatch(part.Uri.OriginalString))
                {
                    XmlDocument mainXMLDoc = new XmlDocument();
                    mainXMLDoc.XmlResolver = null;
                    // The main document XML is loaded the same way, and its pictures are resolved
                    // against image parts related directly to the main document part.
                    mainXMLDoc.Load(part.GetStream(FileMode.Open, FileAccess.Read));
                    ReplaceImages(wp, mp, part, mainXMLDoc, pkg, xmlData, targetNamespace);
                }
            }
        }
    }
}
