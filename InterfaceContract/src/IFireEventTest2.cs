/*
 * Second WCF contract with only Approve, published under a namespace string that names
 * IWorkflowSimpleEvents.
 */
using System;
using System.ServiceModel;
using System.Workflow.Activities; 

namespace InterfaceContract
{
    [ServiceContract(Namespace = "InterfaceContract.IWorkflowSimpleEvents, InterfaceContract")]
    public interface IFireEventTest2
    {
        [OperationContract(IsOneWay = true)]
        void Approve(Object sender, ExternalDataEventArgs e);
    }
}
