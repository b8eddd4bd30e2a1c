/*
 * WCF contract that sends workflow events as one-way calls. MyObject is a known type, so it can be
 * sent as the Object-typed sender.
 */
using System;
using System.ServiceModel; 
using System.Workflow.Activities; 

namespace InterfaceContract
{
    [ServiceContract]
    [ServiceKnownType(typeof(MyObject))]
    public interface IFireEventTest
    {
        /// <summary>
        /// Being one-way, the caller gets no reply and no service fault back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Reject(Object sender, MyEventArgs e);

        [OperationContract(IsOneWay = true)]
        void Approve(Object sender, ExternalDataEventArgs e);
    }
}
