/*
 * Checks that PictureAccessor.AddImage adds Body.png to a temporary copy of the template's main
 * part. The new part is looked up by the returned relationship id and its content type and bytes
 * are compared with the source file. Then CreateDocument.GetContentType's mapping from file
 * extension to image type is checked.
 */
using System;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace ZalviVia.Libraries.Tests
{
    public class PictureAccessorTests
    {
        [Fact]
        public void AddImageAddsAnImagePartOfItsContentType()
        {
            string image = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "Body.png");
            string docx = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Template.docx"), docx, true);
            using (WordprocessingDocument wp = WordprocessingDocument.Open(docx, true))
            {
                string rId = new PictureAccessor().AddImage(image, wp, wp.MainDocumentPart, null);
                ImagePart part = (ImagePart)wp.MainDocumentPart.GetPartById(rId);
                Assert.Equal("image/png", part.ContentType);
                using (MemoryStream bytes = new MemoryStream())
                {
                    part.GetStream().CopyTo(bytes);
                    Assert.Equal(File.ReadAllBytes(image), bytes.ToArray());
                }
            }

            CreateDocument createDocument = new CreateDocument();
            // Matching ignores case (.JPG); jpg/jpeg and tif/tiff each map alike, and .bmp is
            // expected to give image/jpeg.
            Assert.Equal("image/jpeg", createDocument.GetContentType("a.JPG"));
            Assert.Equal("image/jpeg", createDocument.GetContentType("a.jpeg"));
            Assert.Equal("image/gif", createDocument.GetContentType("a.gif"));
            Assert.Equal("image/tiff", createDocument.GetContentType("a.tif"));
            Assert.Equal("image/tiff", createDocument.GetContentType("a.tiff"));
            Assert.Equal("image/emf", createDocument.GetContentType("a.emf"));
            Assert.Equal("image/wmf", createDocument.GetContentType("a.wmf"));
            Assert.Equal("image/png", createDocument.GetContentType("a.png"));
            Assert.Equal("image/jpeg", createDocument.GetContentType("a.bmp"));
        }
    }
}
