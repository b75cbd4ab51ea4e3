// Stand-in for the Windows IFilter wrapper: the TIFF IFilter recognizes the text of an image,
// which Debian's tesseract-ocr does here.
using System;
using System.Diagnostics;
using System.Text;

namespace FilterLibrary
{
    public class FilterCode
    {
        public void GetTextFromDocument(string path, ref StringBuilder text)
        {
            text.Append(Tesseract(path, string.Empty));
        }

        /// <summary>The text that tesseract reads from the image, with its options.</summary>
        internal static string Tesseract(string path, string options)
        {
            var start = new ProcessStartInfo("tesseract", "\"" + path + "\" stdout " + options)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("Cannot read " + path + ": " + errors.Trim());
                return output;
            }
        }
    }
}
