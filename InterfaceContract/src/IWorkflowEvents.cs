/*
 * Workflow data-exchange interface whose Reject events reach workflow instances matched by a
 * taskName value.
 */
using System;
using System.Workflow.Activities;

namespace InterfaceContract
{
    [ExternalDataExchange]
    [CorrelationParameter("taskName")]
    public interface IWorkflowEvents
    {
        [CorrelationInitializer]
        void Initializer(string taskName);

        /// <summary>
        /// The correlation value is read from the event args' TaskName property.
        /// </summary>
        [CorrelationAlias("taskName", "e.TaskName")]
        event EventHandler<MyEventArgs> Reject;
    }
}
