/*
 * A workflow activity that prints the document at Url on the printer named by PrinterName. Execute
 * copies Url into the inherited DocumentUrl and hands over to PrintingActivityBase, whose scan
 * calls ValidateArguments and InitPrintOptions on this and the other enabled printing activities
 * in reach before it sends the print request. InitPrintOptions fetches default options when no
 * earlier activity has created them, then sets only the printer name.
 */
using System;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Drawing;

namespace PrintingActivities
{
    /// <summary>
    /// The bitmap is an embedded resource looked up in the assembly that holds Resfinder.
    /// </summary>
    [ToolboxBitmap(typeof(Resfinder), "PrintingActivities.Images.PrintDocument.bmp")]
    public class PrintDocument : PrintingActivityBase
    {
        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(PrintDocument));
        public static readonly DependencyProperty UrlProperty = DependencyProperty.Register("Url", typeof(string), typeof(PrintDocument));
        public static readonly DependencyProperty PrinterNameProperty = DependencyProperty.Register("PrinterName", typeof(string), typeof(PrintDocument));

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        public WorkflowContext __Context {
            get { return ((WorkflowContext)(base.GetValue(__ContextProperty))); }
            set { base.SetValue(__ContextProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Url of document")]
        [Browsable(true)]
        public string Url {
            get { return ((string)(base.GetValue(UrlProperty))); }
            set { base.SetValue(UrlProperty, value); }
        }

        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Name of printer")]
        [Browsable(true)]
        public string PrinterName {
            get { return ((string)(base.GetValue(PrinterNameProperty))); }
            set { base.SetValue(PrinterNameProperty, value); }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // DocumentUrl must be set before the base Execute runs, because the scan passes it to
            // every options activity and the service context is found from it.
            DocumentUrl = Url;
            return base.Execute(executionContext);
        }

        /// <summary>
        /// This validates Url and not DocumentUrl. The scan calls it on every printing activity,
        /// and for a PrintDocument other than the one running DocumentUrl may not be set yet.
        /// </summary>
        protected override void ValidateArguments()
        {
            if (string.IsNullOrEmpty(Url))
                throw new ArgumentException("Document URL is null or empty");
        }

        protected override void InitPrintOptions(ref PrintingServiceApplication.PrintingOptions options)
        {
            if (options == null)
                options = GetDefaultPrintingOptions();
            // Each PrintDocument the scan visits runs this on the same shared options, so the
            // printer name that stands is the one set by the last activity visited.
            options.PrinterName = PrinterName;
        }
    }
}
