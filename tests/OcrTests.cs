/*
 * Tests OCR through the ocr-tiff and ocr commands of Host.Run, through OcrPumaService directly and
 * through BitmapReader. Test images come from Render, which draws large black text on white and
 * saves it under the temp folder, so recognition results can be compared with the drawn text.
 * Failures are asserted as history, fault and error lines in the run output.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using FenmeBex.Activities.Shared;
using HarePoint.Activities.PumaOcrProxy;
using Xunit;

namespace Tests
{
    public class OcrTests
    {
        /// <summary>An image of the text, rendered here.</summary>
        public static string Render(string name, string text, ImageFormat format)
        {
            // The file lives in the shared temp folder under a fixed name, so a later Render with
            // the same name overwrites it.
            string path = Path.Combine(Path.GetTempPath(), name);
            using (var bitmap = new Bitmap(900, 160))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, new Font(FontFamily.GenericSansSerif, 40), Brushes.Black, 20, 40);
                bitmap.Save(path, format);
            }
            return path;
        }

        [Fact]
        public void OcrImageReadsTheTextOfATiff()
        {
            string scan = Render("scan.tif", "INVOICE 2027", ImageFormat.Tiff);
            // Counting temp files before and after shows that the run removes every temporary file
            // it makes.
            int tempFiles = Directory.GetFiles(Path.GetTempPath()).Length;
            string output = Host.Run("ocr-tiff", scan);
            // The recognized text must appear on exactly two OutputVariable lines.
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("OutputVariable: INVOICE 2027")));
            Assert.Contains("history: WorkflowComment OcrImage: The image was processed successfully.", output);
            Assert.Equal(tempFiles, Directory.GetFiles(Path.GetTempPath()).Length);
        }

        [Theory]
        [InlineData("missing.tif", "File not found: http://localhost/missing.tif")]
        [InlineData("scan.png", "Unsupported file format. TIFF IFilter supports files with extensions .tif/.tiff only.")]
        [InlineData("png-named.tif", "Unsupported file format. TIFF IFilter supports files with extensions .tif/.tiff only.")]
        public void OcrImageFaultsOnFilesItCannotRead(string name, string error)
        {
            string file = Path.Combine(Path.GetTempPath(), name);
            // Deleting first makes missing.tif really absent and clears what an earlier run left.
            File.Delete(file);
            // Both png cases copy PNG data; the one named .tif still fails, so the format is
            // judged by content and not only by extension.
            if (name.Contains("png"))
                File.Copy(Render("source.png", "PNG", ImageFormat.Png), file, true);
            string output = Host.Run("ocr-tiff", file);
            Assert.Contains("history: WorkflowError OcrImage: " + error, output);
            Assert.Contains("workflow: Faulting", output);
        }

        [Fact]
        public void OcrImageCuneiFormChecksTheFileBeforeStartingItsProxy()
        {
            string missing = Path.Combine(Path.GetTempPath(), "gone.tif");
            // Errors name the file by a localhost url built from its name, not by its temp path.
            Assert.Contains("OcrImageCuneiForm: File not found: http://localhost/gone.tif", Host.Run("ocr", missing));
            Assert.Contains("Images of these format are not supported: notes.txt", Host.Run("ocr", Host.TempFile("notes.txt", "plain text")));
            // Under Mono the proxy cannot open the action's named semaphore and exits at once.
            Assert.Contains("OcrImageCuneiForm: System.Exception, Cannot start 32-bit proxy.", Host.Run("ocr", Render("proxy.png", "PROXY", ImageFormat.Png)));
            string big = Path.Combine(Path.GetTempPath(), "big.tif");
            using (var stream = File.Create(big))
                stream.SetLength(150 * 1024 * 1024 + 1);
            try
            {
                Assert.Contains("File size exeeds the limit. Files more than 150 MB are not supported. http://localhost/big.tif", Host.Run("ocr", big));
            }
            finally
            {
                // The large file is removed even when the assertion fails.
                File.Delete(big);
            }
        }

        [Fact]
        public void ProxyServiceRecognizesAndKeepsItsErrors()
        {
            var service = new OcrPumaService();
            // With 0 as the first argument recognition succeeds and leaves the kept message empty.
            service.SetRecognize(0, 0, false, false, true);
            using (var image = File.OpenRead(Render("page.png", "HELLO PROXY", ImageFormat.Png)))
                Assert.Equal("HELLO PROXY", service.Recognize(image).Trim());
            Assert.Equal(string.Empty, service.GetExceptionMessage());

            // With 42 as the first argument Recognize returns an empty string instead of throwing,
            // and the reason waits in GetExceptionMessage.
            service.SetRecognize(42, 0, false, false, false);
            using (var image = File.OpenRead(Render("page.png", "HELLO PROXY", ImageFormat.Png)))
                Assert.Equal(string.Empty, service.Recognize(image));
            Assert.Equal("Language 42 is not supported.", service.GetExceptionMessage());
        }

        [Fact]
        public void BitmapReaderSplitsTiffPagesPassesOthersAndRejectsUndecodable()
        {
            string data = Path.Combine(Host.Folder, "data", "two-pages.tif");
            using (var tiff = File.OpenRead(data))
            {
                var sizes = BitmapReader.Read(tiff).Select(page =>
                {
                    using (var png = new Bitmap(page))
                        return png.RawFormat.Equals(ImageFormat.Png) + " " + png.Width + "x" + png.Height;
                }).ToList();
                // Each TIFF page comes back as its own PNG bitmap with that page's size, in page
                // order.
                Assert.Equal(new[] { "True 40x20", "True 30x10" }, sizes);
            }
            using (var png = File.OpenRead(Render("one.png", "ONE", ImageFormat.Png)))
            {
                // A non-TIFF stream is handed back as the same object, left at position 0.
                Assert.Same(png, BitmapReader.Read(png).Single());
                Assert.Equal(0, png.Position);
            }
            // ToList forces enumeration, so the failure on undecodable bytes is seen whether Read
            // throws at once or while iterating.
            Assert.ThrowsAny<Exception>(() => BitmapReader.Read(new MemoryStream(new byte[] { 1, 2, 3 })).ToList());
        }
    }
}
