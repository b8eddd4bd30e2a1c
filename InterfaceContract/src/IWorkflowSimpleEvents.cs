/*
 * Workflow data-exchange interface with one uncorrelated Approve event.
 */
using System;
using System.Workflow.Activities;

namespace InterfaceContract
{
    [ExternalDataExchange]
    public interface IWorkflowSimpleEvents
    {
        event EventHandler<ExternalDataEventArgs> Approve;
    }
}
