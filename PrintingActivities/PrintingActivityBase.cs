/*
 * Base for workflow activities that either print a document through PrintingServiceClient or only
 * adjust the options for such a print. A printing activity's Execute scans the enabled activities
 * around and above it, asks each printing activity it finds to validate its arguments and edit one
 * shared PrintingOptions object, and then sends DocumentUrl with those options, or without options
 * when none were created. ExecutionContext is set only for the length of Execute, and the logging
 * helpers write to ULS and, when the workflow offers ISharePointService, to the workflow history
 * list.
 */
using System;
using System.Collections.Generic;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using PrintingServiceApplication;

namespace PrintingActivities
{
    public abstract class PrintingActivityBase : Activity
    {
        protected string DocumentUrl { get; set; }
        /// <summary>
        /// Shared options handed by reference to each visited activity's InitPrintOptions; it stays
        /// null until one of them creates it, which the shown subclasses do from the service
        /// defaults.
        /// </summary>
        protected PrintingOptions PrintingOptions;

        /// <summary>
        /// Not kept with the persisted workflow state; it holds a value only while Execute runs,
        /// and the logging helpers and both scans read it.
        /// </summary>
        [NonSerialized]
        protected ActivityExecutionContext ExecutionContext;

        protected PrintingActivityBase()
        {
        }

        protected PrintingActivityBase(string name)
            : base(name)
        {
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            try
            {
                // Stored first because the scan and LogException both read it from the field.
                ExecutionContext = executionContext;

                ULS.Information(ULS.LogCategory.Monitoring, "Scanning for print options activites.");

                ScanForPrintingOptions();

                ULS.Information(ULS.LogCategory.Monitoring, string.Format("Printing document at {0}", DocumentUrl));

                PrintDocument();
            }
            catch (Exception ex)
            {
                LogException(ex);
                // The error is logged to ULS and the history list, then rethrown unchanged with
                // its original stack.
                throw;
            }
            finally
            {
                // Cleared on success and failure alike, so no later call can use the context of a
                // finished run.
                ExecutionContext = null;
            }
            // The print request is made synchronously, so the activity closes as soon as Execute
            // returns.
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>
        /// Outside a request SPServiceContext.Current is null, as in a timer or workflow host, so
        /// the context is taken from the site that holds the document. DocumentUrl must already be
        /// set at this point: the printing activity sets its own, and its scan hands it to each
        /// options activity before that one fetches default options.
        /// </summary>
        private PrintingServiceClient InitPrintingServiceClient()
        {
            SPServiceContext svcCtx = SPServiceContext.Current;
            if (svcCtx == null)
            {
                // The site is opened only to find its service context and is disposed right after.
                using (SPSite site = new SPSite(DocumentUrl))
                {
                    svcCtx = SPServiceContext.GetContext(site);
                }
            }
            return new PrintingServiceClient(svcCtx);  
        }

        protected virtual PrintingOptions GetDefaultPrintingOptions()
        {
            PrintingServiceClient serviceClient = InitPrintingServiceClient();
            return serviceClient.GetDefaultPrintingOptions();
        }


        protected abstract void ValidateArguments();

        protected abstract void InitPrintOptions(ref PrintingOptions options);

        protected virtual void PrintDocument()
        {
            PrintingServiceClient serviceClient = InitPrintingServiceClient();
            // Null options mean no visited activity set any, so the one-argument call leaves the
            // choice of options to the service.
            if (PrintingOptions != null)
                serviceClient.PrintDocument(DocumentUrl, PrintingOptions);
            else
                serviceClient.PrintDocument(DocumentUrl);
        }

        /// <summary>
        /// Needs ExecutionContext, so it works only while Execute runs; the catch in Execute calls
        /// it before the finally clears the field. A null exception is ignored.
        /// </summary>
        protected void LogException(Exception e)
        {
            if (e == null)
                return;
            ULS.Error(ULS.LogCategory.Monitoring, e);
            ISharePointService service = (ISharePointService)ExecutionContext.GetService(typeof(ISharePointService));
            if (service != null)
                service.LogToHistoryList(
                    base.WorkflowInstanceId,
                    SPWorkflowHistoryEventType.WorkflowError,
                    0,
                    TimeSpan.MinValue,
                    this.GetType().Name,
                    e.ToString(),
                    "");
        }
        /// <summary>
        /// LogResult, LogError and LogComment differ only in the ULS level and the history event
        /// type; a null message throws ArgumentNullException before anything is logged.
        /// </summary>
        protected void LogResult(string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");
            ULS.Information(ULS.LogCategory.Monitoring, str);
            ISharePointService service = (ISharePointService)ExecutionContext.GetService(typeof(ISharePointService));
            if (service != null)
                service.LogToHistoryList(
                    base.WorkflowInstanceId,
                    SPWorkflowHistoryEventType.WorkflowCompleted,
                    0,
                    TimeSpan.MinValue,
                    this.GetType().Name,
                    str,
                    "");
        }

        protected void LogError(string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");
            ULS.High(ULS.LogCategory.Monitoring, str);
            ISharePointService service = (ISharePointService)ExecutionContext.GetService(typeof(ISharePointService));
            if (service != null)
                service.LogToHistoryList(
                    base.WorkflowInstanceId,
                    SPWorkflowHistoryEventType.WorkflowError,
                    0,
                    TimeSpan.MinValue,
                    this.GetType().Name,
                    str,
                    "");
        }

        protected void LogComment(string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");
            ULS.Information(ULS.LogCategory.Monitoring, str);
            ISharePointService service = (ISharePointService)ExecutionContext.GetService(typeof(ISharePointService));
            if (service != null)
                service.LogToHistoryList(
                    base.WorkflowInstanceId,
                    SPWorkflowHistoryEventType.WorkflowComment,
                    0,
                    TimeSpan.MinValue,
                    this.GetType().Name,
                    str,
                    "");
        }

        /// <summary>
        /// Walks from the parent of the running activity up to the root and visits every enabled
        /// printing activity at each level up to the branch it came from, the running activity
        /// included; one placed after it has no effect. Each one validates and
        /// then edits the same shared options, so later siblings override earlier ones. Any
        /// validation failure stops the print. Each one gets this activity's DocumentUrl, through
        /// which it fetches default options.
        /// </summary>
        protected void ScanForPrintingOptions()
        {
            Activity branch = this;
            for (CompositeActivity activity = ExecutionContext.Activity.Parent; activity != null; activity = activity.Parent)
            {
                // Example: a Sequence holding SetPdfWatermarkOptions, PrintDocument, then another
                // SetPdfWatermarkOptions, with the PrintDocument running. The first options
                // activity and the PrintDocument are visited and the loop breaks there, so the
                // last one is never visited; the next pass does the same one level up with the
                // Sequence as branch.
                foreach (Activity act in activity.EnabledActivities)
                {
                    PrintingActivityBase pab = act as PrintingActivityBase;
                    if (pab != null)
                    {
                        string name = pab.GetType().Name;
                        ULS.Information(ULS.LogCategory.Monitoring, string.Format("Validating arguments for {0}.", name));
                        pab.ValidateArguments();
                        ULS.Information(ULS.LogCategory.Monitoring, string.Format("Initialize print options for {0}.", name));
                        // Set before InitPrintOptions because an activity that finds options null
                        // fetches defaults through a service context found from DocumentUrl.
                        pab.DocumentUrl = DocumentUrl;
                        pab.InitPrintOptions(ref PrintingOptions);
                    }
                    if (act == branch)
                        break;
                }
                // The composite just scanned is the branch the next level up stops at.
                branch = activity;
            }
        }

        /// <summary>
        /// Uses the same walk as ScanForPrintingOptions but only looks for an activity of type T.
        /// Within a level the last match up to the branch wins, and the loop stops climbing once a
        /// level has a match, so the nearest level is preferred. Returns false with options null
        /// when no level has one.
        /// </summary>
        protected bool FindActivityOptions<T>(out T options) where T: PrintingActivityBase
        {
            options = null;
            bool result = false;
            Activity act = this;
            for (CompositeActivity activity = ExecutionContext.Activity.Parent; activity != null && !result; activity = activity.Parent)
            {
                foreach (Activity ac in activity.EnabledActivities)
                {
                    T op = ac as T;
                    if (op != null)
                    {
                        options = op;
                        result = true;
                    }
                    if (ac == act)
                        break;
                }
                act = activity;
            }
            return result;
        }
    }
}
