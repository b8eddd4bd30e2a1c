/*
 * Local service for IWorkflowEvents whose Initializer only logs the task name, e.g. "Initializer -
 * Task1".
 */
using System;

namespace InterfaceContract
{
    public class MyLocalService : IWorkflowEvents
    {
        #region IWorkflowEvents Members

        public void Initializer(string taskName)
        {
            Console.WriteLine("Initializer - {0}", taskName);
        }

        public event EventHandler<MyEventArgs> Reject;

        #endregion
    }
}
