/*
 * Handles the print and activate commands. Print copies the files into the site folder and builds
 * a sequence: option activities first, then one PrintDocument per file. It runs the sequence with
 * the history service and prints the job files that appeared in the spool folder during the run.
 * Activate puts the web.config path in SHAREPOINT_WEB_CONFIG, runs the feature receiver on a web
 * or on the web application, and lists the PrintingActivities authorizedType entries the file then
 * holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using PrintingActivities;
using PrintingActivities.Features.Activities;
using PrintingServiceApplication;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// Puts a file into the stand-in site and returns its URL there; a file that is missing
        /// here is missing there too.
        /// </summary>
        private static string Upload(string file)
        {
            Directory.CreateDirectory(SPSite.Folder);
            string target = Path.Combine(SPSite.Folder, Path.GetFileName(file));
            // Overwriting keeps repeated uploads current. Deleting the target when the source is
            // missing leaves no stale copy from an earlier command; File.Delete does not throw
            // when nothing is there.
            if (File.Exists(file))
                File.Copy(file, target, true);
            else
                File.Delete(target);
            // Only the file name is kept and escaped, so "my file.pdf" becomes SiteUrl +
            // "/my%20file.pdf", and two files with one name from different folders share one URL.
            return SPWeb.SiteUrl + "/" + Uri.EscapeDataString(Path.GetFileName(file));
        }

        private static WorkflowContext Context()
        {
            var site = new SPSite(SPSite.SiteId);
            return new WorkflowContext { Site = site, Web = site.OpenWeb(), CurrentItemUrl = SPWeb.SiteUrl };
        }

        /// <summary>Runs a workflow as SharePoint does, with the history list service.</summary>
        private static void RunWorkflow(params Activity[] activities)
        {
            // Activities run in the order added, so Print's option activities run before its
            // PrintDocuments.
            var workflow = new SequenceActivity();
            foreach (var activity in activities)
                workflow.Activities.Add(activity);
            var runtime = new WorkflowRuntime();
            runtime.AddService(new SPWorkflowHistoryService());
            ActivityExecutionStatus status;
            try
            {
                status = runtime.RunWorkflow(workflow);
            }
            catch (Exception ex)
            {
                // Any failure is printed and swallowed, so Print still lists the spooled jobs and
                // Run still returns 0.
                Console.WriteLine("fault: " + ex.Message);
                return;
            }
            Console.WriteLine("workflow: " + status);
        }

        /// <summary>
        /// Builds the workflow as SharePoint Designer would: the options activities that the
        /// options ask for, then one PrintDocument for each file.
        /// </summary>
        private static void Print(List<string> files, Dictionary<string, string> o)
        {
            var context = Context();
            var activities = new List<Activity>();
            // Added if any one of the three is given; the others then take their defaults, e.g.
            // --copies 2 alone gives Pages "" and Orientation 0.
            if (new[] { "copies", "pages", "orientation" }.Any(o.ContainsKey))
                activities.Add(new SetPrintOptions
                {
                    __Context = context,
                    Copies = int.Parse(Option(o, "copies", "1")),
                    Pages = Option(o, "pages", ""),
                    Orientation = int.Parse(Option(o, "orientation", "0"))
                });
            if (o.ContainsKey("text") || o.ContainsKey("image"))
                activities.Add(new SetPdfWatermarkOptions
                {
                    __Context = context,
                    Text = Option(o, "text", null),
                    ImageUrl = o.ContainsKey("image") ? Upload(o["image"]) : null,
                    Rotation = int.Parse(Option(o, "rotation", "0")),
                    Opacity = int.Parse(Option(o, "opacity", "50")),
                    PageRange = Option(o, "range", "1"),
                    FontName = Option(o, "font", "Arial"),
                    FontSize = int.Parse(Option(o, "size", "36")),
                    FontColor = Option(o, "color", "FF808080"),
                    FontStyle = int.Parse(Option(o, "style", "0"))
                });
            // Every file goes to the same printer; with no files, only the option activities run.
            foreach (string file in files)
                activities.Add(new PrintDocument { __Context = context, Url = Upload(file), PrinterName = Option(o, "printer", "Default printer") });

            Directory.CreateDirectory(PrintingServiceClient.SpoolFolder);
            // Job files present before the run are set aside, so only those added by this run are
            // counted and printed, in the order GetFiles returns them.
            var before = new HashSet<string>(Directory.GetFiles(PrintingServiceClient.SpoolFolder, "*.txt"));
            RunWorkflow(activities.ToArray());
            var jobs = Directory.GetFiles(PrintingServiceClient.SpoolFolder, "*.txt").Where(f => !before.Contains(f)).ToList();
            Console.WriteLine("spooled jobs: " + jobs.Count);
            foreach (var job in jobs)
                Console.Write(File.ReadAllText(job));
        }

        /// <summary>Activates the feature on a web, or on the web application, with this web.config.</summary>
        private static void Activate(string webConfig, string parent)
        {
            Environment.SetEnvironmentVariable("SHAREPOINT_WEB_CONFIG", webConfig);
            // "webapp" selects the web application; any other word, including the "web" that Run
            // passes by default, selects a web of the site.
            object feature = parent == "webapp" ? (object)SPWebApplication.Local : new SPSite(SPSite.SiteId).OpenWeb();
            new ActivitiesEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature(feature) });
            var doc = new XmlDocument();
            doc.Load(webConfig);
            var nodes = doc.SelectNodes("configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes/targetFx/authorizedType[@Namespace='PrintingActivities']");
            Console.WriteLine("authorizedType entries for PrintingActivities: " + nodes.Count);
            foreach (XmlNode node in nodes)
                Console.WriteLine(node.OuterXml);
        }
    }
}
