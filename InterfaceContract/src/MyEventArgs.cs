/*
 * Event arguments that carry a task name and id along with the workflow instance id. They are
 * serializable so they can be passed between the host and the workflow runtime.
 */
using System;
using System.Workflow.Activities;

namespace InterfaceContract
{
    [Serializable]
    public class MyEventArgs : ExternalDataEventArgs
    {
        private string _taskName = String.Empty;
        private int _taskId = 0;

        /// <summary>
        /// Defaults to an empty task name and an id of 0.
        /// </summary>
        public MyEventArgs(Guid InstanceId) : this(InstanceId, String.Empty, 0) { }

        public MyEventArgs(Guid InstanceId, string taskName, int taskId) 
            : base(InstanceId)
        {
            _taskName = taskName;
            _taskId = taskId;
        }

        /// <summary>
        /// Supplies the correlation value that IWorkflowEvents.Reject reads through its taskName
        /// alias.
        /// </summary>
        public string TaskName 
        { 
            get{ return _taskName;} 
            set{ _taskName = value;}
        }

        public int TaskId
        {
            get { return _taskId; }
            set { _taskId = value; }
        }
    }

}
