/*
 * Opens the service hosts in process on one shared WorkflowRuntime2, calls them through net.tcp
 * clients and polls each workflow's queues until the fired event arrives under the expected name.
 * Queue names follow WorkflowHelper.QueueName: the interface's full name, the event, then any
 * correlation value. Jobs starts ServiceHost.exe under mono, binds Program's private runtime
 * handlers by name and checks what they print. Parallel runs are disabled for the assembly because
 * CaptureConsole swaps the process-wide Console.Out, and every ServiceTests test shares the
 * fixture's hosts and runtime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using InterfaceContract;
using ServiceHost;
using WelvaLix.WorkflowEventService;
using Xunit;
using Host = System.ServiceModel.ServiceHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The hosts as Program opens them, sharing one runtime, and ServiceTest2 beside them.
    public class Hosts : IDisposable
    {
        /// <summary>
        /// Each host finds this runtime in its Extensions through WorkflowHelper.Runtime, and the
        /// tests create workflows on it directly, so events sent to any host land in workflows the
        /// tests can see.
        /// </summary>
        public readonly WorkflowRuntime2 Runtime = new WorkflowRuntime2("WorkflowRuntimeConfig");
        public readonly Host[] All;

        public Hosts()
        {
            var test2 = new Host(typeof(ServiceTest2));
            test2.AddServiceEndpoint(typeof(IFireEventTest), new NetTcpBinding(), "net.tcp://localhost:8704/ServiceTest2");
            // Client looks hosts up by service type, so the order of this array does not matter to
            // the tests.
            All = new[] { new Host(typeof(WorkflowEventService)), ServiceHostActivation.Create(typeof(ServiceTest1)), new Host(typeof(ServiceTest3)), test2 };
            foreach (var host in All)
            {
                // This is added before Open because Attach rewrites the description's instance
                // mode and operation behaviors, and WCF reads those only when the host opens.
                host.Extensions.Add(Runtime);
                host.Open();
            }
        }

        public void Dispose()
        {
            foreach (var host in All) host.Close();
        }
    }

    public class ServiceTests : IClassFixture<Hosts>
    {
        /// <summary>
        /// These are the queue names QueueName builds: Approve carries no correlation value, and
        /// Reject takes the task name, so Reject + "t1" gives
        /// "InterfaceContract.IWorkflowEvents.Reject taskName=t1".
        /// </summary>
        private const string Approve = "InterfaceContract.IWorkflowSimpleEvents.Approve", Reject = "InterfaceContract.IWorkflowEvents.Reject taskName=";
        private readonly Hosts _hosts;

        public ServiceTests(Hosts hosts) { _hosts = hosts; }

        private T Client<T>(Type service)
        {
            // The host is matched by its service type, and the client calls the first endpoint's
            // address with a fresh NetTcpBinding.
            var address = _hosts.All.First(h => h.Description.ServiceType == service).Description.Endpoints[0].Address;
            return ChannelFactory<T>.CreateChannel(new NetTcpBinding(), address);
        }

        private WorkflowInstance Workflow()
        {
            // Any type will do here, because the runtime keeps only its name. The instance stays
            // loaded until its first item arrives; then the runtime drops it, but the reference
            // kept here can still read its queues.
            var workflow = _hosts.Runtime.CreateWorkflow(typeof(ServiceTests));
            workflow.Start();
            return workflow;
        }

        private static T Item<T>(WorkflowInstance workflow, string queueName)
        {
            Func<WorkflowQueueInfo> queue = () => workflow.GetWorkflowQueueData().SingleOrDefault(q => (string)q.QueueName == queueName);
            // This waits until a queue with exactly this name exists. Single then fails if two
            // items arrived, and Cast fails if the item is not a T.
            Jobs.Until(() => queue() != null);
            return queue().Items.Cast<T>().Single();
        }

        // ServiceTest1 fires both by attribute; ServiceTest3 fires Approve through the connection proxy.
        [Theory]
        [InlineData(typeof(ServiceTest1))]
        [InlineData(typeof(ServiceTest3))]
        public void ApproveReachesTheInstanceAndRejectTheTaskNameAfterAnUnknownInstance(Type service)
        {
            WorkflowInstance approved = Workflow(), rejected = Workflow();
            // No workflow has this random id. The calls below use a new channel, so they do not
            // depend on the channel that carried the unknown instance.
            Client<IFireEventTest>(service).Approve(null, new ExternalDataEventArgs(Guid.NewGuid()));
            var client = Client<IFireEventTest>(service);
            client.Approve(null, new ExternalDataEventArgs(approved.InstanceId));
            client.Reject(null, new MyEventArgs(rejected.InstanceId, "t1", 7));
            Assert.Equal(approved.InstanceId, Item<ExternalDataEventArgs>(approved, Approve).InstanceId);
            Assert.Equal(7, Item<MyEventArgs>(rejected, Reject + "t1").TaskId);
            // Only the Approve queue may exist on approved, so neither the unknown-instance
            // Approve nor the Reject reached it.
            Assert.Single(approved.GetWorkflowQueueData());
        }

        [Fact]
        public void ServiceTest2LogsAndFiresApproveByNameAndRejectToEachWorkflow()
        {
            // The capture must start before the calls because the services run in this process and
            // write to the swapped Console.Out.
            var output = Jobs.CaptureConsole();
            WorkflowInstance approved = Workflow(), first = Workflow(), second = Workflow();
            var client = Client<IFireEventTest>(typeof(ServiceTest2));
            client.Approve(null, new ExternalDataEventArgs(approved.InstanceId) { WorkItem = MyObject.Create("item", 2) });
            // Reading Name back shows the MyObject in WorkItem made it through the service and
            // into the queue.
            Assert.Equal("item", ((MyObject)Item<ExternalDataEventArgs>(approved, Approve).WorkItem).Name);
            client.Reject(null, new MyEventArgs(Guid.Empty, "t2", 1));
            // Assert.Same demands the very same args object in both queues, so one deserialized
            // value was handed to each loaded workflow. By this point approved has already
            // completed and left the runtime, so it does not get this Reject.
            Assert.Same(Item<MyEventArgs>(first, Reject + "t2"), Item<MyEventArgs>(second, Reject + "t2"));
            Assert.Contains("Operation Approve - item", output.ToString());
            Assert.Contains("Operation Reject - t2", output.ToString());
        }

        [Fact]
        public void WorkflowEventServiceFiresApproveFromAnIFireEventTest2Client()
        {
            var workflow = Workflow();
            // The event reaches the workflow only if FireEvent can parse the event interface and
            // event name out of the action this client sends.
            Client<IFireEventTest2>(typeof(WorkflowEventService)).Approve(null, new ExternalDataEventArgs(workflow.InstanceId));
            Assert.Equal(workflow.InstanceId, Item<ExternalDataEventArgs>(workflow, Approve).InstanceId);
        }
    }

    public class Jobs
    {
        public static void Until(Func<bool> done)
        {
            // This polls up to 100 times, sleeping 100 ms between tries, for about 10 s in all.
            // The final assert checks once more, so a condition met on the last sleep still passes
            // and a timeout fails the test.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        public static StringWriter CaptureConsole()
        {
            var output = new StringWriter();
            // The writer is synchronized because service threads may write while the test reads.
            Console.SetOut(TextWriter.Synchronized(output));
            return output;
        }

        private static Process Start(StringBuilder output)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceHost.exe");
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Output lines arrive on another thread, hence the lock, which the callers also take
            // while reading. At end of stream a.Data is null, which appends an empty line.
            process.OutputDataReceived += (s, a) => { lock (output) output.AppendLine(a.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        [Fact]
        public void TheHostStartsStopsOnEnterAndPrintsAStartFailure()
        {
            StringBuilder first = new StringBuilder(), second = new StringBuilder();
            var host = Start(first);
            Until(() => { lock (first) return first.ToString().Contains("Press any key to stop server..."); });
            var copy = Start(second);
            // A second copy started while the first is serving must print an exception. Only its
            // exit is awaited below; its exit code is not checked.
            Until(() => { lock (second) return second.ToString().Contains("Exception"); });
            copy.StandardInput.WriteLine();
            host.StandardInput.WriteLine();
            Assert.True(host.WaitForExit(10000) && copy.WaitForExit(10000));
            Assert.Equal(0, host.ExitCode);
            Assert.Contains("The '.\\private$\\rk.workflow_test' queue has been created", first.ToString());
        }

        [Fact]
        public void ProgramLogsTheLifecycleOfAWorkflow()
        {
            var runtime = new WorkflowRuntime2("WorkflowRuntimeConfig");
            var program = typeof(ServiceTest1).Assembly.GetType("ServiceHost.Program");
            // Each WorkflowRuntime event is bound to Program's private static handler named "wr_"
            // plus the event name, so WorkflowCreated binds to wr_WorkflowCreated. A missing
            // handler makes GetMethod return null, and CreateDelegate then throws.
            foreach (var ev in typeof(WorkflowRuntime).GetEvents())
                ev.AddEventHandler(runtime, Delegate.CreateDelegate(ev.EventHandlerType, program.GetMethod("wr_" + ev.Name, BindingFlags.NonPublic | BindingFlags.Static)));
            var output = CaptureConsole();
            var workflow = runtime.CreateWorkflow(typeof(Jobs));
            workflow.Start();
            workflow.EnqueueItem("queue", null, null, null);
            var id = workflow.InstanceId;
            // With the runtime used here, Start raises Started and then Idled, and the enqueue
            // raises Completed. "Jobs" is the definition name taken from typeof(Jobs). Stripping
            // "\r" makes either platform's line endings compare equal.
            Assert.Equal($"Created:\t{id}, Jobs\nStarted:\t{id}\nIdled:\t\t{id}\nCompleted:\t{id}\n", output.ToString().Replace("\r", ""));
        }

        [Fact]
        public void LocalServiceLogsTheTaskNameAndMyObjectIsStamped()
        {
            var output = CaptureConsole();
            new MyLocalService().Initializer("t1");
            Assert.Equal("Initializer - t1", output.ToString().Trim());
            var record = MyObject.Create("item", 2);
            Assert.Equal(new object[] { "item", 2 }, new object[] { record.Name, record.Counter });
            // Created must fall within the minute before the check, which shows Create stamps the
            // current local time.
            Assert.InRange(record.Created, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }
    }
}
