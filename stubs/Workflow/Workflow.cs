// Stand-in for the workflow engine of .NET 3 (System.Workflow.*), which does not run under Mono:
// activities with dependency properties, sequences, and a runtime that runs a workflow's
// activities in order with the services it holds.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus { Initialized, Executing, Canceling, Closed, Compensating, Faulting }

    public sealed class DependencyProperty
    {
        private DependencyProperty(string name, Type type) { Name = name; PropertyType = type; }

        public string Name { get; }

        public Type PropertyType { get; }

        /// <summary>
        /// Here ownerType is ignored and each call makes a new key, so a repeated name gives two
        /// unrelated properties; the library throws on a name already registered for that owner.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty(name, propertyType);
        }
    }

    public class Activity
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public Activity() { }

        public Activity(string name) { Name = name; }

        public string Name { get; set; }

        public CompositeActivity Parent { get; internal set; }

        public Guid WorkflowInstanceId { get; internal set; }

        public object GetValue(DependencyProperty property)
        {
            object value;
            if (_values.TryGetValue(property, out value))
                return value;
            return property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;
        }

        public void SetValue(DependencyProperty property, object value)
        {
            _values[property] = value;
        }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }
    }

    public class ActivityCollection : Collection<Activity>
    {
        private readonly CompositeActivity _owner;

        internal ActivityCollection(CompositeActivity owner) { _owner = owner; }

        protected override void InsertItem(int index, Activity item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }
    }

    public class CompositeActivity : Activity
    {
        public CompositeActivity() { Activities = new ActivityCollection(this); }

        public ActivityCollection Activities { get; }

        public ReadOnlyCollection<Activity> EnabledActivities
        {
            get { return new ReadOnlyCollection<Activity>(Activities.ToList()); }
        }

        /// <summary>
        /// Runs the children in order, each with its own context; stops at the first that does
        /// not close.
        /// </summary>
        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // Children run inline and share the caller's services; the library's SequenceActivity
            // instead schedules each child and returns Executing until they close.
            foreach (Activity child in EnabledActivities)
            {
                child.WorkflowInstanceId = WorkflowInstanceId;
                var status = child.Execute(new ActivityExecutionContext(child, executionContext));
                if (status != ActivityExecutionStatus.Closed)
                    return status;
            }
            return ActivityExecutionStatus.Closed;
        }
    }

    public sealed class ActivityExecutionContext : IServiceProvider
    {
        private readonly IServiceProvider _services;

        internal ActivityExecutionContext(Activity activity, IServiceProvider services)
        {
            Activity = activity;
            _services = services;
        }

        public Activity Activity { get; }

        public object GetService(Type serviceType)
        {
            return _services.GetService(serviceType);
        }
    }
}

namespace System.Workflow.ComponentModel.Compiler
{
    public enum ValidationOption { None, Optional, Required }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidationOptionAttribute : Attribute
    {
        public ValidationOptionAttribute(ValidationOption validationOption) { ValidationOption = validationOption; }

        public ValidationOption ValidationOption { get; }
    }
}

namespace System.Workflow.Activities
{
    using System.Workflow.ComponentModel;

    public class SequenceActivity : CompositeActivity
    {
    }
}

namespace System.Workflow.Runtime
{
    using System.Workflow.ComponentModel;

    /// <summary>
    /// Holds the services that activities ask for and runs workflows to their end. A workflow that
    /// throws or returns Faulting stops there, and the fault is handed back.
    /// </summary>
    public class WorkflowRuntime : IServiceProvider
    {
        private readonly List<object> _services = new List<object>();

        public void AddService(object service)
        {
            _services.Add(service);
        }

        public object GetService(Type serviceType)
        {
            return _services.FirstOrDefault(serviceType.IsInstanceOfType);
        }

        /// <summary>
        /// The library has no such method and runs started workflows on its scheduler; here the
        /// workflow runs on the calling thread and its last status is returned.
        /// </summary>
        public ActivityExecutionStatus RunWorkflow(Activity workflow)
        {
            workflow.WorkflowInstanceId = Guid.NewGuid();
            return workflow.Execute(new ActivityExecutionContext(workflow, this));
        }
    }
}
