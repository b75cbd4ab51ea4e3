// Stand-in for SharePoint's workflow types: the context that SharePoint Designer binds to an
// action, and the history list service, whose entries are kept and printed.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.WorkflowActions
{
    public class WorkflowContext
    {
        public SPSite Site { get; set; }

        public SPWeb Web { get; set; }

        public string CurrentItemUrl { get; set; }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public enum SPWorkflowHistoryEventType
    {
        None, WorkflowStarted, WorkflowCompleted, WorkflowCancelled, WorkflowDeleted, TaskCreated,
        TaskCompleted, TaskModified, TaskRolledBack, TaskDeleted, WorkflowError, WorkflowComment
    }

    public interface ISharePointService
    {
        void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration, string outcome, string description, string otherData);
    }

    /// <summary>The workflow history list: records each entry and prints it.</summary>
    public class SPWorkflowHistoryService : ISharePointService
    {
        public List<string> Entries { get; } = new List<string>();

        public void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration, string outcome, string description, string otherData)
        {
            string entry = string.Format("{0} {1}: {2}", eventId, outcome, description);
            Entries.Add(entry);
            Console.WriteLine("history: " + entry);
        }
    }
}
