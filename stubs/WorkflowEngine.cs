// Stand-in for the workflow engine (System.Workflow.*), which Mono ships empty and no registry
// serves: only the members that Back end calls, in memory, with no persistence service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Workflow.ComponentModel;

namespace System.Workflow.Activities
{
    public class ExternalDataExchangeAttribute : Attribute { }

    public class CorrelationInitializerAttribute : Attribute { }

    public class CorrelationParameterAttribute : Attribute
    {
        public CorrelationParameterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public class CorrelationAliasAttribute : Attribute
    {
        public CorrelationAliasAttribute(string name, string path) { Name = name; Path = path; }
        public string Name { get; }
        public string Path { get; }
    }

    [Serializable]
    public class ExternalDataEventArgs : EventArgs
    {
        public ExternalDataEventArgs(Guid instanceId) { InstanceId = instanceId; }
        public Guid InstanceId { get; }
        public object WorkItem { get; set; }
    }
}

namespace System.Workflow.ComponentModel
{
    public class Activity
    {
        public string Name { get; set; }
    }
}

namespace System.Workflow.Runtime.Hosting
{
    public abstract class WorkflowRuntimeService { }
}

namespace System.Workflow.Runtime.Tracking
{
    public abstract class TrackingService { }
}

namespace System.Workflow.Runtime
{
    public interface IPendingWork { }

    public class WorkflowEventArgs : EventArgs
    {
        internal WorkflowEventArgs(WorkflowInstance instance) { WorkflowInstance = instance; }
        public WorkflowInstance WorkflowInstance { get; }
    }

    public class WorkflowCompletedEventArgs : WorkflowEventArgs
    {
        internal WorkflowCompletedEventArgs(WorkflowInstance instance) : base(instance) { }
    }

    public class WorkflowQueueInfo
    {
        internal WorkflowQueueInfo(IComparable queueName, ICollection items) { QueueName = queueName; Items = items; }
        public IComparable QueueName { get; }
        public ICollection Items { get; }
    }

    public class WorkflowRuntime
    {
        private readonly Dictionary<Guid, WorkflowInstance> _instances = new Dictionary<Guid, WorkflowInstance>();

        /// <summary>
        /// configSectionName is ignored here, whereas the real runtime loads its services from the
        /// named configuration section.
        /// </summary>
        public WorkflowRuntime(string configSectionName) { }

        // Persisted, Loaded and Unloaded are never raised: there is no persistence service.
        public event EventHandler<WorkflowEventArgs> WorkflowIdled, WorkflowPersisted, WorkflowCreated, WorkflowStarted, WorkflowLoaded, WorkflowUnloaded;
        public event EventHandler<WorkflowCompletedEventArgs> WorkflowCompleted;

        public WorkflowInstance CreateWorkflow(Type workflowType)
        {
            // Only the type's Name is kept as the definition, and no activity tree is built from
            // workflowType, unlike the real runtime, which instantiates the workflow type.
            var instance = new WorkflowInstance(this, new Activity { Name = workflowType.Name });
            lock (_instances) _instances.Add(instance.InstanceId, instance);
            WorkflowCreated?.Invoke(this, new WorkflowEventArgs(instance));
            return instance;
        }

        public WorkflowInstance GetWorkflow(Guid instanceId)
        {
            lock (_instances)
                if (_instances.TryGetValue(instanceId, out var instance)) return instance;
            throw new InvalidOperationException("Workflow " + instanceId + " not found.");
        }

        public ReadOnlyCollection<WorkflowInstance> GetLoadedWorkflows()
        {
            lock (_instances) return _instances.Values.ToList().AsReadOnly();
        }

        internal void Started(WorkflowInstance instance)
        {
            WorkflowStarted?.Invoke(this, new WorkflowEventArgs(instance));
            WorkflowIdled?.Invoke(this, new WorkflowEventArgs(instance));
        }

        internal void Completed(WorkflowInstance instance)
        {
            lock (_instances) _instances.Remove(instance.InstanceId);
            WorkflowCompleted?.Invoke(this, new WorkflowCompletedEventArgs(instance));
        }
    }

    public class WorkflowInstance
    {
        private readonly WorkflowRuntime _runtime;
        private readonly Activity _definition;
        private readonly Dictionary<IComparable, List<object>> _queues = new Dictionary<IComparable, List<object>>();

        internal WorkflowInstance(WorkflowRuntime runtime, Activity definition)
        {
            _runtime = runtime;
            _definition = definition;
        }

        public Guid InstanceId { get; } = Guid.NewGuid();

        public Activity GetWorkflowDefinition() => _definition;

        // The stand-in workflow idles until it has one event, then completes.
        public void Start() => _runtime.Started(this);

        public void EnqueueItem(IComparable queueName, object item, IPendingWork pendingWork, object workItem)
        {
            lock (_queues)
            {
                if (!_queues.ContainsKey(queueName)) _queues.Add(queueName, new List<object>());
                _queues[queueName].Add(item);
            }
            // Every enqueue completes the instance and drops it from the runtime, and pendingWork
            // and workItem are ignored; the real runtime only delivers the item to the queue and
            // leaves completion to the workflow.
            _runtime.Completed(this);
        }

        public ReadOnlyCollection<WorkflowQueueInfo> GetWorkflowQueueData()
        {
            lock (_queues) return _queues.Select(q => new WorkflowQueueInfo(q.Key, q.Value.ToArray())).ToList().AsReadOnly();
        }
    }
}
