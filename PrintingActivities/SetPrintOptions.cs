/*
 * Carries print settings for a SharePoint workflow activity (copy count, page range text and an
 * orientation code) as dependency properties that the workflow designer can bind, and applies them
 * to a PrintingOptions object. Execute only records the execution context and finishes at once.
 * The settings are consumed through the PrintingActivityBase overrides: ValidateArguments rejects
 * bad values with ArgumentException, and InitPrintOptions copies them into the options.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using Microsoft.SharePoint.WorkflowActions;
using System.Drawing;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using PrintingServiceApplication;

namespace PrintingActivities
{
    [ToolboxBitmap(typeof(Resfinder), "PrintingActivities.Images.SetPrintOptions.bmp")]
    public class SetPrintOptions : 
        PrintingActivityBase
    {
        // Fields
        public static DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(SetPrintOptions));
        public static readonly DependencyProperty CopiesProperty = DependencyProperty.Register("Copies", typeof(int), typeof(SetPrintOptions));
        public static readonly DependencyProperty PagesProperty = DependencyProperty.Register("Pages", typeof(string), typeof(SetPrintOptions));
        /// <summary>
        /// Orientation is stored as a plain int, so it is range-checked in ValidateArguments before
        /// InitPrintOptions casts it to PrintOrientation.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(int), typeof(SetPrintOptions));

        // Methods
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // The context is kept on the base class for later use, and returning Closed completes
            // the activity synchronously without scheduling further work.
            ExecutionContext = executionContext;
            return ActivityExecutionStatus.Closed;
        }

        protected override void InitPrintOptions(ref PrintingOptions options)
        {
            // Because options is passed by ref, a null argument is replaced with the defaults and
            // the caller receives that new object.
            if (options == null)
                options = GetDefaultPrintingOptions();

            options.Copies = Copies;
            // The page range text is parsed into a PagesCollection here; malformed text raises
            // FormatException.
            options.Pages = PagesCollection.Parse(Pages);
            // The cast itself accepts any int, for example 7, even when no PrintOrientation member
            // has that value.
            options.Orientation = (PrintOrientation)Orientation;

            ULS.Information(ULS.LogCategory.ProcessWorking, String.Format("Copies: {0}, Pages: {1}, Orientation: {2} ", options.Copies, options.Pages, options.Orientation));
        }


        protected override void ValidateArguments()
        {
            // Zero or negative counts are rejected, so 1 is the smallest accepted value.
            if (Copies < 1)
                throw new ArgumentException("Copies parameter must be more or equal 1");
            
            // The parse result is discarded because this call only checks that the text parses.
            // Only FormatException is mapped to ArgumentException; other exceptions from Parse
            // pass through unchanged.
            try
            {
                PagesCollection.Parse(Pages);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid Pages parameter");
            }
            
            // Enum.IsDefined accepts only values that equal a declared member of PrintOrientation,
            // so combined or out-of-range numbers fail.
            if (! Enum.IsDefined(typeof(PrintOrientation), Orientation))
                throw new ArgumentException("Invalid Orientation parameter");
        }

        // Properties
        [Browsable(true), Description("Current SharePoint Site"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(__ContextProperty)));
            }
            set
            {
                base.SetValue(__ContextProperty, value);
            }
        }

        [Browsable(true), Description("Number of copies"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
        public int Copies
        {
            get
            {
                return ((int)(base.GetValue(CopiesProperty)));
            }
            set
            {
                base.SetValue(CopiesProperty, value);
            }
        }

        [Browsable(true), Description("Print range"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
        public string Pages
        {
            get
            {
                return ((string)(base.GetValue(PagesProperty)));
            }
            set
            {
                base.SetValue(PagesProperty, value);
            }
        }


        [Browsable(true), Description("Print orientation"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
        public int Orientation
        {
            get
            {
                return ((int)(base.GetValue(OrientationProperty)));
            }
            set
            {
                base.SetValue(OrientationProperty, value);
            }
        }
    }

}
