/*
 * Gives workflow actions LogError and LogComment, which both go through one private Log that needs
 * ExecutionContext set by the running action. ILogComment, which ActivityBase does not implement,
 * offers the comment call with a format overload.
 */
using System;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint.Workflow;

namespace HarePoint.Activities.Shared
{
    /// <summary>
    /// Base of the actions: they set ExecutionContext while they run, and log to the workflow
    /// history when the host offers ISharePointService.
    /// </summary>
    public abstract class ActivityBase : Activity
    {
        /// <summary>
        /// Excluded from serialization, so after the workflow is persisted and reloaded this is
        /// null until set again, and Log then throws NullReferenceException.
        /// </summary>
        [NonSerialized]
        protected ActivityExecutionContext ExecutionContext;

        protected void LogError(string str)
        {
            Log(SPWorkflowHistoryEventType.WorkflowError, str);
        }

        protected void LogComment(string str)
        {
            Log(SPWorkflowHistoryEventType.WorkflowComment, str);
        }

        private void Log(SPWorkflowHistoryEventType eventType, string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");
            var service = (ISharePointService)ExecutionContext.GetService(typeof(ISharePointService));
            if (service != null)
                service.LogToHistoryList(WorkflowInstanceId, eventType, 0, TimeSpan.MinValue, GetType().Name, str, "");
        }
    }

    public interface ILogComment
    {
        void LogComment(string message);

        void LogComment(string format, params object[] args);
    }
}
