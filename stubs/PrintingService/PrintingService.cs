// Stand-in for the printing service application, a separate server that prints SharePoint
// documents. A printer is a device, so a job goes into the spool folder that the setting
// PRINT_SPOOL_FOLDER names (print-spool in the temporary folder when unset), standing for the
// printer's queue: job-N.dat holds the document's bytes and job-N.txt its settings.
using System;
using System.IO;
using MAPILab.PDFProcessing;
using Microsoft.SharePoint;

namespace PrintingServiceApplication
{
    public enum PrintOrientation { Portrait = 0, Landscape = 1 }

    /// <summary>Pages to print, such as "1-3,5"; empty means every page.</summary>
    public class PagesCollection
    {
        private readonly PageRange _range;

        private PagesCollection(PageRange range) { _range = range; }

        public static PagesCollection Parse(string pages)
        {
            return new PagesCollection(new PageRange(pages));
        }

        public override string ToString()
        {
            return _range.ToString();
        }
    }

    public class PDFPrintSettings
    {
        public PDFWatermark PDFWatermark { get; set; }
    }

    public class PrintingOptions
    {
        public string PrinterName { get; set; }

        public int Copies { get; set; } = 1;

        public PagesCollection Pages { get; set; } = PagesCollection.Parse(null);

        public PrintOrientation Orientation { get; set; }

        public PDFPrintSettings PDFPrintSettings { get; } = new PDFPrintSettings();
    }

    public class PrintingServiceClient
    {
        public PrintingServiceClient(SPServiceContext serviceContext)
        {
            if (serviceContext == null)
                throw new ArgumentNullException("serviceContext");
        }

        public static string SpoolFolder
        {
            get { return Environment.GetEnvironmentVariable("PRINT_SPOOL_FOLDER") ?? Path.Combine(Path.GetTempPath(), "print-spool"); }
        }

        public PrintingOptions GetDefaultPrintingOptions()
        {
            return new PrintingOptions { PrinterName = "Default printer" };
        }

        public string PrintDocument(string url)
        {
            return PrintDocument(url, GetDefaultPrintingOptions());
        }

        /// <summary>Returns the path of the job's settings file.</summary>
        public string PrintDocument(string url, PrintingOptions options)
        {
            byte[] document;
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
            {
                SPFile file = web.GetFile(url);
                if (!file.Exists)
                    throw new FileNotFoundException("Document not found: " + url);
                document = file.OpenBinaryLocked();
            }
            Directory.CreateDirectory(SpoolFolder);
            string job = Path.Combine(SpoolFolder, "job-" + DateTime.UtcNow.Ticks);
            File.WriteAllBytes(job + ".dat", document);
            File.WriteAllText(job + ".txt", string.Format(
                "Document: {0}\nBytes: {1}\nPrinter: {2}\nCopies: {3}\nPages: {4}\nOrientation: {5}\nWatermark: {6}\n",
                url, document.Length, options.PrinterName, options.Copies, options.Pages, options.Orientation,
                (object)options.PDFPrintSettings.PDFWatermark ?? "none"));
            return job + ".txt";
        }
    }
}
