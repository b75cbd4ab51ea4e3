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
            var start = new ProcessStartInfo("tesseract", "\"" + path + "\" stdout")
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
                    throw new InvalidOperationException("The filter cannot read " + path + ": " + errors.Trim());
                text.Append(output);
            }
        }
    }
}
