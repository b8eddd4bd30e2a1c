/*
 * Three WCF service classes implement IFireEventTest, each with an Approve and a Reject operation
 * linked to workflow event interfaces through the WorkflowFireEvent attribute. ServiceTest1 and
 * ServiceTest3 leave both bodies empty. ServiceTest2 logs both operations to the console and
 * dispatches Approve by hand through WorkflowHelper.
 */
using System;
using System.ServiceModel;
using InterfaceContract;
using System.Workflow.Activities;
using WelvaLix.WorkflowEventService;

namespace ServiceHost
{
    /// <summary>
    /// Both operations carry only the attribute and no code: Approve names IWorkflowSimpleEvents
    /// and Reject names IWorkflowEvents.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    public class ServiceTest1 : IFireEventTest
    {
        #region IFireEventTest Members

        [WorkflowFireEvent(EventType = typeof(IWorkflowSimpleEvents))]
		public void Approve(object sender, ExternalDataEventArgs e)
        {
        }

        [WorkflowFireEvent(EventType = typeof(IWorkflowEvents))]
        public void Reject(object sender, MyEventArgs e)
        {
        }
        #endregion
    }

	[ServiceBehavior(IncludeExceptionDetailInFaults = true)]
	public class ServiceTest2 : IFireEventTest
	{
		#region IFireEventTest Members

        public void Approve(object sender, ExternalDataEventArgs e)
		{
			// The "as" cast yields null for a work item of another type, which logs no name.
			MyObject my = e.WorkItem as MyObject;
			Console.WriteLine("Operation Approve - {0}", my?.Name);
			// Approve has no WorkflowFireEvent attribute, so it raises the event itself, naming
			// the same interface and the event name Approve and passing sender and e along
			// unchanged.
			WorkflowHelper.DispatchEvent(typeof(IWorkflowSimpleEvents), "Approve", sender, e); 
		}

		[WorkflowFireEvent(EventType = typeof(IWorkflowEvents), EventName = "Reject", Option = WorkflowFireEventOption.NoInstance)]
		public void Reject(object sender, MyEventArgs e)
		{
			Console.WriteLine("Operation Reject - {0}", e.TaskName);
		}
		#endregion
	}


	[ServiceBehavior(IncludeExceptionDetailInFaults = true)]
	public class ServiceTest3 : IFireEventTest
	{
		#region IFireEventTest Members

		/// <summary>
		/// TransactionScopeRequired with TransactionAutoComplete runs the call inside a transaction
		/// that WCF completes when the method returns without an exception.
		/// </summary>
		[WorkflowFireEvent(EventType = typeof(IWorkflowSimpleEvents), Option = WorkflowFireEventOption.UseConnectionProxy)]
		[OperationBehavior(TransactionAutoComplete = true, TransactionScopeRequired = true)]
		public void Approve(object sender, ExternalDataEventArgs e)
		{
		}
		
		[WorkflowFireEvent(EventType = typeof(IWorkflowEvents))]
		public void Reject(object sender, MyEventArgs e)
		{
		}
		#endregion
	}
}
