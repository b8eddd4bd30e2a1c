// Replacement for the namespace WelvaLix.WorkflowEventService, which no registry serves: written
// from Back end's callers, with only the members that they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using System.Xml;

namespace WelvaLix.WorkflowEventService
{
    /// <summary>One runtime, found in the Extensions of each host that shares it.</summary>
    public class WorkflowRuntime2 : WorkflowRuntime, IExtension<ServiceHostBase>
    {
        public WorkflowRuntime2(string configSectionName) : base(configSectionName) { }

        // Mono leaves a synchronous operation's known types out of its serializers: hand them on.
        // Its per-session instances sit in a dictionary without a lock, so two sessions' first calls
        // at once can drop one: the services keep no state, so each call gets its own instance.
        public void Attach(ServiceHostBase owner)
        {
            owner.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.PerCall;
            foreach (var operation in owner.Description.Endpoints.SelectMany(endpoint => endpoint.Contract.Operations))
                if (operation.Behaviors.Find<DataContractSerializerOperationBehavior>() == null)
                    operation.Behaviors.Add(new KnownTypesBehavior(operation));
        }

        public void Detach(ServiceHostBase owner) { }
    }

    internal class KnownTypesBehavior : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription _operation;

        public KnownTypesBehavior(OperationDescription operation) : base(operation) { _operation = operation; }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            => base.CreateSerializer(type, name, ns, _operation.KnownTypes.Concat(knownTypes).ToList());
    }

    public static class ServiceHostActivation
    {
        public static System.ServiceModel.ServiceHost Create(Type serviceType) => new System.ServiceModel.ServiceHost(serviceType);
    }

    public enum WorkflowFireEventOption { None, NoInstance, UseConnectionProxy }

    /// <summary>Runs the operation, then fires event EventName of EventType with its sender and e.</summary>
    public class WorkflowFireEventAttribute : Attribute, IOperationBehavior, IOperationInvoker
    {
        private IOperationInvoker _inner;

        public Type EventType { get; set; }
        public string EventName { get; set; }
        public WorkflowFireEventOption Option { get; set; }

        public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch)
        {
            EventName = EventName ?? description.Name;
            _inner = dispatch.Invoker;
            dispatch.Invoker = this;
        }

        public void AddBindingParameters(OperationDescription description, BindingParameterCollection parameters) { }
        public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy) { }
        public void Validate(OperationDescription description) { }

        public bool IsSynchronous => true;
        public object[] AllocateInputs() => _inner.AllocateInputs();
        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) => throw new NotSupportedException();
        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => throw new NotSupportedException();

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            object result = _inner.Invoke(instance, inputs, out outputs);
            var e = (ExternalDataEventArgs)inputs[1];
            if (Option == WorkflowFireEventOption.NoInstance)
            {
                var queueName = WorkflowHelper.QueueName(EventType, EventName, e);
                foreach (var workflow in WorkflowHelper.Runtime.GetLoadedWorkflows())
                    workflow.EnqueueItem(queueName, e, null, null);
            }
            else if (Option == WorkflowFireEventOption.UseConnectionProxy)
                WorkflowEventService.Send(EventType, EventName, inputs[0], e);
            else
                WorkflowHelper.DispatchEvent(EventType, EventName, inputs[0], e);
            return result;
        }
    }

    public static class WorkflowHelper
    {
        internal static WorkflowRuntime2 Runtime => OperationContext.Current.Host.Extensions.Find<WorkflowRuntime2>();

        /// <summary>Names the queue after the interface, the event and its correlation values (alias paths start at e).</summary>
        internal static IComparable QueueName(Type eventType, string eventName, ExternalDataEventArgs e)
        {
            string name = eventType.FullName + "." + eventName;
            foreach (CorrelationParameterAttribute parameter in eventType.GetCustomAttributes(typeof(CorrelationParameterAttribute), true))
                foreach (CorrelationAliasAttribute alias in eventType.GetEvent(eventName).GetCustomAttributes(typeof(CorrelationAliasAttribute), true))
                    if (alias.Name == parameter.Name)
                        name += " " + parameter.Name + "=" + e.GetType().GetProperty(alias.Path.Split('.')[1]).GetValue(e, null);
            return name;
        }

        public static void DispatchEvent(Type eventType, string eventName, object sender, ExternalDataEventArgs e)
        {
            Runtime.GetWorkflow(e.InstanceId).EnqueueItem(QueueName(eventType, eventName, e), e, null, null);
        }
    }

    [ServiceContract]
    public interface IWorkflowEventService
    {
        // The action names the event interface before its first '/' and the event after its last.
        [OperationContract(IsOneWay = true, Action = "*")]
        void FireEvent(Message message);
    }

    public class WorkflowEventService : IWorkflowEventService
    {
        public void FireEvent(Message message)
        {
            string action = message.Headers.Action;
            Type eventType = Type.GetType(action.Substring(0, action.IndexOf('/')), true);
            string eventName = action.Substring(action.LastIndexOf('/') + 1);
            using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
            {
                reader.ReadStartElement();
                object sender = Serializer(eventType, eventName, "sender").ReadObject(reader);
                WorkflowHelper.DispatchEvent(eventType, eventName, sender, (ExternalDataEventArgs)Serializer(eventType, eventName, "e").ReadObject(reader));
            }
        }

        // The connection proxy: the same form, sent through the client endpoint.
        internal static void Send(Type eventType, string eventName, object sender, ExternalDataEventArgs e)
        {
            var body = new MemoryStream();
            using (var writer = XmlDictionaryWriter.CreateTextWriter(body, Encoding.UTF8, false))
            {
                writer.WriteStartElement(eventName, Namespace(eventType));
                Serializer(eventType, eventName, "sender").WriteObject(writer, sender);
                Serializer(eventType, eventName, "e").WriteObject(writer, e);
                writer.WriteEndElement();
            }
            body.Position = 0;
            var factory = new ChannelFactory<IWorkflowEventService>("WorkflowEventService");
            factory.CreateChannel().FireEvent(Message.CreateMessage(factory.Endpoint.Binding.MessageVersion, Namespace(eventType) + "/" + eventName, XmlReader.Create(body)));
            factory.Close();
        }

        private static string Namespace(Type eventType) => eventType.FullName + ", " + eventType.Assembly.GetName().Name;

        // sender is an object; e is of the args type of the event's handler.
        private static DataContractSerializer Serializer(Type eventType, string eventName, string part)
        {
            Type type = part == "sender" ? typeof(object) : eventType.GetEvent(eventName).EventHandlerType.GetMethod("Invoke").GetParameters()[1].ParameterType;
            return new DataContractSerializer(type, part, Namespace(eventType));
        }
    }
}
