/*
 * Tests printing through the print and activate commands of Host.Run and, once, through a workflow
 * built by hand from SetPrintOptions and PrintDocument on the stub WorkflowRuntime. A print run
 * reports how many jobs were spooled and writes each job's settings as text, which the tests
 * compare; any invalid option must fault before a job is spooled.
 */
using System.IO;
using System.Linq;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using PrintingActivities;
using PrintingServiceApplication;
using Xunit;

namespace Tests
{
    public class PrintingTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test writes this file afresh.
        /// </summary>
        private readonly string _document = Host.TempFile("report.pdf", "%PDF-1.4 report");

        [Fact]
        public void PrintsWithOptions()
        {
            // Orientation 1 is printed as Landscape; the page list keeps both ranges and single
            // pages.
            string output = Host.Run("print", _document, "--printer", "Floor 2", "--copies", "2", "--pages", "1-3,5", "--orientation", "1");
            Assert.Contains("spooled jobs: 1", output);
            Assert.Contains("Printer: Floor 2\nCopies: 2\nPages: 1-3,5\nOrientation: Landscape", output);
        }

        [Fact]
        public void PrintsTextAndImageWatermarks()
        {
            string output = Host.Run("print", _document, "--text", "DRAFT", "--rotation", "45", "--opacity", "30", "--range", "2-4", "--font", "Courier", "--size", "20", "--color", "FF0000FF", "--style", "2");
            // Opacity 30 becomes 0.3, rotation 45 the Rotate45 value and style 2 Italic.
            Assert.Contains("Watermark: text \"DRAFT\", rotation Rotate45, opacity 0.3, pages 2-4, font Courier 20 #FF0000FF Italic", output);
            string image = Host.TempFile("logo.png", "12345");
            // The image file holds five characters, hence 5 bytes.
            Assert.Contains("Watermark: image of 5 bytes", Host.Run("print", _document, "--image", image));
            // Given both, the text watermark is the one used.
            Assert.Contains("Watermark: text \"DRAFT\"", Host.Run("print", _document, "--text", "DRAFT", "--image", image));
        }

        [Fact]
        public void EachPrintDocumentPrintsItsOwnUrl()
        {
            string second = Host.TempFile("second.pdf", "%PDF-1.4 second");
            // Two documents give two jobs, each printing its own url.
            string output = Host.Run("print", _document, second, "--printer", "P");
            Assert.Contains("spooled jobs: 2", output);
            Assert.Contains("Document: http://localhost/report.pdf", output);
            Assert.Contains("Document: http://localhost/second.pdf", output);
        }

        [Fact]
        public void ActivationAddsOneAuthorizedType()
        {
            string config = Path.GetTempFileName();
            File.Copy(Path.Combine(Host.Folder, "web.config"), config, true);
            // Activating twice on the same copy of web.config still leaves a single entry, so
            // activation does not add a duplicate.
            Host.Run("activate", config);
            Assert.Contains("authorizedType entries for PrintingActivities: 1", Host.Run("activate", config, "webapp"));
        }

        [Theory]
        [InlineData("Copies parameter must be more or equal 1", "--copies", "0")]
        [InlineData("Invalid Pages parameter", "--pages", "3-1")]
        [InlineData("Invalid Orientation parameter", "--orientation", "2")]
        [InlineData("Invalid value of Rotation parameter", "--text", "A", "--rotation", "10")]
        [InlineData("Opacity parameter value must be", "--text", "A", "--opacity", "150")]
        [InlineData("PageRange has invalid format", "--text", "A", "--range", "x")]
        [InlineData("FontSize must be greater than zero", "--text", "A", "--size", "0")]
        [InlineData("FontColor has invalid format.", "--text", "A", "--color", "zz")]
        [InlineData("FontColor has invalid format.", "--text", "A", "--color", "123456789")]
        [InlineData("Invalid value of FontStyle parameter", "--text", "A", "--style", "3")]
        [InlineData("You must set one of this parameters - Text or ImageUrl", "--text", "")]
        public void InvalidOptionsFaultWithoutPrinting(string message, params string[] options)
        {
            // The failing options come after the document, and the run must fault with no job
            // spooled.
            string output = Host.Run(new[] { "print", _document }.Concat(options).ToArray());
            Assert.Contains("fault: " + message, output);
            Assert.Contains("spooled jobs: 0", output);
        }

        [Fact]
        public void LaterOptionsOverrideEarlierOnes()
        {
            var site = new SPSite(SPSite.SiteId);
            var context = new WorkflowContext { Site = site, Web = site.OpenWeb() };
            File.Copy(_document, Path.Combine(SPSite.Folder, "merge.pdf"), true);
            // The second SetPrintOptions sets copies 3 and pages 2 and omits orientation, and the
            // job shows Portrait, so each one replaces all earlier options rather than merging
            // with them.
            var workflow = new SequenceActivity();
            workflow.Activities.Add(new SetPrintOptions { __Context = context, Copies = 2, Pages = "1", Orientation = 1 });
            workflow.Activities.Add(new SetPrintOptions { __Context = context, Copies = 3, Pages = "2" });
            workflow.Activities.Add(new PrintDocument { __Context = context, Url = SPWeb.SiteUrl + "/merge.pdf", PrinterName = "P" });
            var runtime = new WorkflowRuntime();
            // Added so that activities asking the runtime for the history service find it.
            runtime.AddService(new SPWorkflowHistoryService());
            runtime.RunWorkflow(workflow);
            // The newest .txt job in the spool folder is taken as this run's job.
            string job = new DirectoryInfo(PrintingServiceClient.SpoolFolder).GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            Assert.Contains("Copies: 3\nPages: 2\nOrientation: Portrait", File.ReadAllText(job));
        }
    }
}
