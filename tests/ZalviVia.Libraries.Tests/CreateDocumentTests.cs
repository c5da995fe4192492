/*
 * Runs CreateDocument end to end against the sample. Each test builds a message from Input.xml, or
 * first edits it or a temporary copy of Template.docx, then runs the generator and opens the
 * produced .docx as a raw package to check single XML parts and media bytes. Make is the shared
 * entry point. CopyOfTemplate and TemplateWithDocument produce altered templates that are passed
 * to it. ReadPart, ReadBytes, Content and Text pull out a part, a content control by tag, and its
 * joined text. All relative names such as Input.xml, Images/ and Output/ rely on the constructor
 * setting the working directory first.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace ZalviVia.Libraries.Tests
{
    // Runs the example's sample (Input.xml, Template.docx and the files they name) as the example does,
    // from the test's output folder, with the example's App.config (FileCreationPath Output/).
    public class CreateDocumentTests
    {
        /// <summary>
        /// WordprocessingML main namespace; every w: element and attribute the assertions look up
        /// is qualified with it.
        /// </summary>
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        public CreateDocumentTests()
        {
            // Makes the sample's relative file names resolve from the test assembly's folder
            // whatever directory the runner starts in; this is process-wide and repeats for each
            // test instance.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Loads the sample message, applies the optional edit, saves it to a fresh temporary file
        /// and runs the generator with the given template. It returns the produced document's path
        /// as reported by OfficeDocumentFileNamePath; a null edit leaves the sample as it is.
        /// </summary>
        static string Make(Action<XDocument> edit = null, string template = "Template.docx")
        {
            XDocument input = XDocument.Load("Input.xml");
            edit?.Invoke(input);
            // Writing the edited message to its own temporary file keeps the shared Input.xml
            // unchanged for the other tests.
            string inputPath = Path.GetTempFileName();
            input.Save(inputPath);
            CreateDocument createDocument = new CreateDocument();
            createDocument.CreateZalviViaDocument(inputPath, template);
            return createDocument.OfficeDocumentFileNamePath;
        }

        /// <summary>
        /// Copies the template to a temporary file and lets edit change it through the Open XML
        /// SDK; disposing the package at the end of the using block saves the edits before the path
        /// is handed to Make.
        /// </summary>
        static string CopyOfTemplate(Action<WordprocessingDocument> edit)
        {
            string template = Path.GetTempFileName();
            File.Copy("Template.docx", template, true);
            using (WordprocessingDocument wp = WordprocessingDocument.Open(template, true))
            {
                edit(wp);
            }
            return template;
        }

        static string TemplateWithDocument(Action<XDocument> edit)
        {
            return CopyOfTemplate(wp =>
            {
                XDocument document = XDocument.Load(wp.MainDocumentPart.GetStream());
                edit(document);
                // FileMode.Create truncates the part, so the edited XML replaces the old content;
                // otherwise a shorter document would leave trailing bytes of the old one.
                document.Save(wp.MainDocumentPart.GetStream(FileMode.Create));
            });
        }

        static XElement Named(XDocument input, string tag)
        {
            // Single throws unless exactly one message element carries this TAG; FromFileLocation
            // names the file the generator reads for that field.
            return input.Descendants().Single(e => (string)e.Element("TAG") == tag).Element("FromFileLocation");
        }

        static XDocument ReadPart(string docx, string partUri)
        {
            // Reads through System.IO.Packaging so assertions see the stored part; partUri is
            // package-relative, for example "/word/document.xml".
            return XDocument.Load(new MemoryStream(ReadBytes(docx, partUri)));
        }

        static byte[] ReadBytes(string docx, string partUri)
        {
            using (Package package = Package.Open(docx, FileMode.Open, FileAccess.Read))
            using (MemoryStream bytes = new MemoryStream())
            {
                package.GetPart(new Uri(partUri, UriKind.Relative)).GetStream().CopyTo(bytes);
                // Copying into memory lets the bytes outlive the package, which is closed when the
                // using block ends.
                return bytes.ToArray();
            }
        }

        static XElement Content(XDocument part, string tag)
        {
            // Every w:sdt in the part needs sdtPr with a tag, or the lambda dereferences null;
            // Single also throws if the wanted tag is missing or repeated.
            return part.Descendants(W + "sdt")
                .Single(s => (string)s.Element(W + "sdtPr").Element(W + "tag").Attribute(W + "val") == tag)
                .Element(W + "sdtContent");
        }

        static string Text(XElement content)
        {
            // Joining every w:t makes text split across runs compare as one string; w:br and w:tab
            // add nothing to it.
            return string.Concat(content.Descendants(W + "t").Select(t => t.Value));
        }

        [Fact]
        public void FieldsTakeTheirValueOrTheTextOfTheirFile()
        {
            string output = Make();
            XDocument document = ReadPart(output, "/word/document.xml");
            Assert.Equal("Order 4711", Text(Content(document, "Title")));
            Assert.Equal("ZalviVia Sample Ltd.", Text(Content(ReadPart(output, "/word/header1.xml"), "HeaderTitle")));
            // The two lines of the Notes file are expected as two runs, and the second opens with
            // a w:br before its w:t.
            XElement[] runs = Content(document, "Notes").Elements(W + "r").ToArray();
            Assert.Equal(2, runs.Length);
            Assert.Equal("Delivery within five working days.", Text(runs[0]));
            Assert.Equal(new[] { W + "br", W + "t" }, runs[1].Elements().Select(e => e.Name));
            Assert.Equal("Payment by bank transfer.", Text(runs[1]));

            // A FromFileLocation naming an absent file gives the text "File Not Found : " followed
            // by that name.
            output = Make(input => Named(input, "Notes").Value = "Missing.txt");
            Assert.Equal("File Not Found : Missing.txt", Text(Content(ReadPart(output, "/word/document.xml"), "Notes")));
        }

        [Fact]
        public void PicturesTakeTheBytesOfTheirFiles()
        {
            string output = Make();
            Assert.Equal(File.ReadAllBytes("Images/Body.png"), ReadBytes(output, "/word/media/image1.png"));
            Assert.Equal(File.ReadAllBytes("Images/Header.png"), ReadBytes(output, "/word/media/image2.png"));
            Assert.Equal(File.ReadAllBytes("Images/Footer.png"), ReadBytes(output, "/word/media/image3.png"));

            output = Make(input => Named(input, "BodyPicture").Value = "Images/Missing.png");
            // When the picture file is missing, the template's own image bytes are expected to
            // remain.
            Assert.Equal(ReadBytes("Template.docx", "/word/media/image1.png"), ReadBytes(output, "/word/media/image1.png"));

            // a second header and footer whose own image has the same part-local id as the tagged ones
            output = Make(template: CopyOfTemplate(wp =>
            {
                AddPartWithImage(wp.MainDocumentPart.AddNewPart<HeaderPart>(), "hdr");
                AddPartWithImage(wp.MainDocumentPart.AddNewPart<FooterPart>(), "ftr");
            }));
            using (WordprocessingDocument wp = WordprocessingDocument.Open(output, false))
            {
                // The first header must now hold Header.png while the added one keeps Body.png
                // under the same rId1, so replacement has to stay inside the part that holds the
                // tagged picture. Assertion order follows HeaderParts enumeration order.
                Assert.Equal(new[] { "Header.png", "Body.png" }, wp.MainDocumentPart.HeaderParts.Select(h => ImageName(h.GetPartById("rId1"))));
                Assert.Equal(new[] { "Footer.png", "Body.png" }, wp.MainDocumentPart.FooterParts.Select(f => ImageName(f.GetPartById("rId1"))));
            }
        }

        /// <summary>
        /// Creates an image part with the fixed id rId1 and writes a minimal empty w:hdr or w:ftr
        /// root so that the part holds valid XML.
        /// </summary>
        static void AddPartWithImage(OpenXmlPart part, string root)
        {
            using (Stream image = File.OpenRead("Images/Body.png"))
            {
                part.AddNewPart<ImagePart>("image/png", "rId1").FeedData(image);
            }
            using (StreamWriter writer = new StreamWriter(part.GetStream()))
            {
                writer.Write("<w:" + root + " xmlns:w=\"" + W.NamespaceName + "\"/>");
            }
        }

        static string ImageName(OpenXmlPart image)
        {
            using (MemoryStream bytes = new MemoryStream())
            {
                image.GetStream().CopyTo(bytes);
                // Identifies an image by comparing its bytes with each sample; Single throws if
                // none or several match, so the three sample files must differ.
                return new[] { "Body.png", "Header.png", "Footer.png" }.Single(name => File.ReadAllBytes("Images/" + name).SequenceEqual(bytes.ToArray()));
            }
        }

        [Fact]
        public void BoundTableIsCopiedPerRecordAndItsRowPerLine()
        {
            XDocument document = ReadPart(Make(), "/word/document.xml");
            XElement[] tables = document.Descendants(W + "tbl").ToArray();
            // Two copies of the bound table, with 4 and 2 rows. The binding paths below show that
            // the first customer reaches Line[3] and the second stops at Line[1].
            Assert.Equal(new[] { 4, 2 }, tables.Select(t => t.Elements(W + "tr").Count()));
            string[] xpaths = document.Descendants(W + "dataBinding").Select(b => (string)b.Attribute(W + "xpath")).ToArray();
            Assert.Contains("/ns0:Order[1]/Customer[1]/Line[3]/Quantity[1]", xpaths);
            Assert.Contains("/ns0:Order[1]/Customer[2]/Line[1]/Product[1]", xpaths);
            Assert.DoesNotContain("/ns0:Order[1]/Customer[2]/Line[2]/Product[1]", xpaths);
            // With default spacing, each copy holds exactly one w:p directly inside w:tbl.
            Assert.All(tables, t => Assert.Single(t.Elements(W + "p")));

            // a bound control without a tag in the record row
            document = ReadPart(Make(template: TemplateWithDocument(d => d.Descendants(W + "tag").First(t => (string)t.Attribute(W + "val") == "CustomerName").Remove())), "/word/document.xml");
            // Removing the CustomerName tag leaves the row counts unchanged, so the expansion must
            // not depend on that tag.
            Assert.Equal(new[] { 4, 2 }, document.Descendants(W + "tbl").Select(t => t.Elements(W + "tr").Count()));

            // a second table bound to the same records
            document = ReadPart(Make(template: TemplateWithDocument(d => d.Descendants(W + "tbl").Single().AddAfterSelf(new XElement(W + "p"), new XElement(d.Descendants(W + "tbl").Single())))), "/word/document.xml");
            // A duplicate table bound to the same records is expanded on its own, giving 4,2
            // twice.
            Assert.Equal(new[] { 4, 2, 4, 2 }, document.Descendants(W + "tbl").Select(t => t.Elements(W + "tr").Count()));

            document = ReadPart(Make(input => input.Descendants("Header").Single().Add(new XElement("DynamicTableSpacing", "False"))), "/word/document.xml");
            Assert.Equal(2, document.Descendants(W + "tbl").Count());
            // With DynamicTableSpacing set to False in the Header, there are still two tables but
            // no paragraph inside them.
            Assert.Empty(document.Descendants(W + "tbl").Elements(W + "p"));
        }

        [Fact]
        public void CustomXmlHoldsTheInputMessage()
        {
            XDocument item = ReadPart(Make(), "/customXml/item1.xml");
            Assert.Equal("Charles Babbage", (string)item.Root.Elements("Customer").Last().Element("Name"));
            Assert.Equal("Template.docx", (string)item.Descendants("TemplateToUse").Single());

            // ToList takes a snapshot of the parts first, because DeleteParts changes the
            // collection being enumerated.
            string template = CopyOfTemplate(wp => wp.MainDocumentPart.DeleteParts(wp.MainDocumentPart.CustomXmlParts.ToList()));
            // The mixed-case name still resolves, because package part names compare without
            // regard to case; the message is expected here even though the template had no custom
            // XML part.
            item = ReadPart(Make(template: template), "/customXML/item1.xml");
            Assert.Equal("Charles Babbage", (string)item.Root.Elements("Customer").Last().Element("Name"));
        }

        [Fact]
        public void DocumentIsMarkedAndLockedForComments()
        {
            string output = Make();
            using (Package package = Package.Open(output, FileMode.Open, FileAccess.Read))
            {
                Assert.StartsWith("Generated with ZalviVia Version: '", package.PackageProperties.Description);
                Assert.Equal("ZalviVia", package.PackageProperties.LastModifiedBy);
                Assert.Equal("Order confirmation", package.PackageProperties.Title);
            }
            // Protection is checked both in settings.xml (edit restricted to comments, enforcement
            // on) and in the DocSecurity value of app.xml.
            XElement protection = ReadPart(output, "/word/settings.xml").Root.Element(W + "documentProtection");
            Assert.Equal("comments", (string)protection.Attribute(W + "edit"));
            Assert.Equal("true", (string)protection.Attribute(W + "enforcement"));
            XNamespace ap = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
            Assert.Equal("8", (string)ReadPart(output, "/docProps/app.xml").Root.Element(ap + "DocSecurity"));
        }

        [Fact]
        public void StreamTakesTheTemplateFromTheMessage()
        {
            CreateDocument createDocument = new CreateDocument();
            using (FileStream input = File.OpenRead("Input.xml"))
            {
                // This overload takes the template name from the message's TemplateToUse element
                // and reports success as true.
                Assert.True(createDocument.CreateZalviViaDocument(input));
            }
            Assert.Equal("Order 4711", Text(Content(ReadPart(createDocument.OfficeDocumentFileNamePath, "/word/document.xml"), "Title")));

            XDocument message = XDocument.Load("Input.xml");
            message.Descendants("TemplateToUse").Remove();
            using (MemoryStream input = new MemoryStream())
            {
                message.Save(input);
                // Save leaves the stream at its end, so it is rewound for the generator to read
                // the message; without TemplateToUse the call returns false.
                input.Position = 0;
                Assert.False(new CreateDocument().CreateZalviViaDocument(input));
            }
        }

        [Fact]
        public void TokensReplaceLineBreaksAndTabs()
        {
            CreateDocument createDocument = new CreateDocument();
            string text = "one\r\ntwo\tthree";
            // CRLF becomes one &#xA; and a tab becomes &#x9;, so "one\r\ntwo\tthree" gives
            // "one&#xA;two&#x9;three"; ConvertToken converts only the line break and leaves the
            // tab.
            createDocument.ConvertTokens(ref text);
            Assert.Equal("one&#xA;two&#x9;three", text);
            text = "one\r\ntwo\tthree";
            createDocument.ConvertToken(ref text);
            Assert.Equal("one&#xA;two\tthree", text);
        }

        [Fact]
        public void NewFilesGoToFileCreationPath()
        {
            if (Directory.Exists("Output"))
            {
                // Deleting Output first shows that CreateNewFile creates the folder itself.
                Directory.Delete("Output", true);
            }
            string path = new CreateDocument().CreateNewFile();
            // Output/ comes from FileCreationPath, followed by ZalviViaOutput_, a 36-character
            // hyphenated GUID and .docx.
            Assert.Matches("^Output/ZalviViaOutput_[0-9a-f-]{36}\\.docx$", path);
            Assert.True(Directory.Exists("Output"));

            Directory.Delete("Output", true);
            path = new CreateDocument().CreateNewFile("Template.docx");
            Assert.StartsWith("Output/ZalviViaOutput_", path);
            // With a template argument, the new file is a byte-for-byte copy of that template.
            Assert.Equal(File.ReadAllBytes("Template.docx"), File.ReadAllBytes(path));
        }
    }
}
