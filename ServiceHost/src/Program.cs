/*
 * Hosts the workflow event services in one console process. It makes sure a transactional private
 * MSMQ queue exists, then opens three WCF service hosts that share a single WorkflowRuntime2 as a
 * host extension, and keeps them open until a line is typed. Each of the runtime's lifecycle
 * events goes to a small handler that prints the instance id in dark yellow. Any exception from
 * setup or hosting is printed, and the process waits for input before exiting.
 */
using System;
using System.ServiceModel;
using WelvaLix.WorkflowEventService;
using System.Workflow.Runtime;
using System.Workflow.Runtime.Hosting;
using System.Workflow.Runtime.Tracking;
using System.Transactions;
using System.Messaging;

namespace ServiceHost
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
				string path = @".\private$\rk.workflow_test";

				// Passing true to MessageQueue.Create makes the queue transactional. The queue is
				// created only when it is absent, and an existing queue is reused as it is.
				if (!MessageQueue.Exists(path))
				{
					MessageQueue.Create(path, true);
					Console.WriteLine("The '{0}' queue has been created", path);
				}

				// WorkflowEventService
				using (var service = new System.ServiceModel.ServiceHost(typeof(WorkflowEventService), new Uri[] { }))
                {
                    // The middle host comes from ServiceHostActivation.Create rather than a
                    // ServiceHost constructor, and ServiceTest2 is not hosted by this program.
                    using (var service2 = ServiceHostActivation.Create(typeof(ServiceTest1)))
                    {
						using (var service3 = new System.ServiceModel.ServiceHost(typeof(ServiceTest3)))
						{
							// WorkflowRuntime2 (WorkflowRuntime)
							var runtime = new WorkflowRuntime2("WorkflowRuntimeConfig");
							{
								// WorkflowRuntime2 (WorkflowRuntime)
								service.Extensions.Add(runtime);
								// The same runtime object is added to every host, so all three
								// services work against one runtime instance.
								service2.Extensions.Add(runtime);
								service3.Extensions.Add(runtime);

								// Handlers are attached before any host opens, so events raised by
								// the first incoming calls are already logged.
								runtime.WorkflowIdled += new EventHandler<System.Workflow.Runtime.WorkflowEventArgs>(wr_WorkflowIdled);
								runtime.WorkflowPersisted += new EventHandler<System.Workflow.Runtime.WorkflowEventArgs>(wr_WorkflowPersisted);
								runtime.WorkflowCompleted += new EventHandler<System.Workflow.Runtime.WorkflowCompletedEventArgs>(wr_WorkflowCompleted);
								runtime.WorkflowCreated += new EventHandler<System.Workflow.Runtime.WorkflowEventArgs>(wr_WorkflowCreated);
								runtime.WorkflowStarted += new EventHandler<System.Workflow.Runtime.WorkflowEventArgs>(wr_WorkflowStarted);
								runtime.WorkflowLoaded += new EventHandler<System.Workflow.Runtime.WorkflowEventArgs>(wr_WorkflowLoaded);
								runtime.WorkflowUnloaded += new EventHandler<System.Workflow.Runtime.WorkflowEventArgs>(wr_WorkflowUnloaded);

								// Hosts open one at a time; if any Open throws, the catch below
								// takes over after the using blocks dispose the hosts.
								service.Open();
								service2.Open();
								service3.Open();

								Console.WriteLine("Press any key to stop server...");
								Console.ReadLine();

								// Close runs explicitly in opening order, and the using blocks
								// then dispose the already closed hosts in reverse order.
								service.Close();
								service2.Close();
								service3.Close();
							}
						}
					}
                }
            }
            catch (Exception ex)
            {
                // The trailing ReadLine keeps the console open so the exception text can be read
                // before the process ends.
                Console.WriteLine(ex);
                Console.ReadLine();
            }
        }

		static void wr_WorkflowUnloaded(object sender, System.Workflow.Runtime.WorkflowEventArgs e)
		{
			// Each handler sets the colour, writes one line and resets it, so lifecycle lines
			// stand apart from service output in the normal colour.
			Console.ForegroundColor = ConsoleColor.DarkYellow;
			Console.WriteLine("Unloaded:\t{0}", e.WorkflowInstance.InstanceId);
			Console.ResetColor();
		}

		static void wr_WorkflowLoaded(object sender, System.Workflow.Runtime.WorkflowEventArgs e)
		{
			Console.ForegroundColor = ConsoleColor.DarkYellow;
			// The double tab after the shorter labels lines the ids up with the output of the
			// other handlers.
			Console.WriteLine("Loaded:\t\t{0}", e.WorkflowInstance.InstanceId);
			Console.ResetColor();
		}

		static void wr_WorkflowStarted(object sender, System.Workflow.Runtime.WorkflowEventArgs e)
		{
			Console.ForegroundColor = ConsoleColor.DarkYellow;
			Console.WriteLine("Started:\t{0}", e.WorkflowInstance.InstanceId);
			Console.ResetColor();
		}

		static void wr_WorkflowCreated(object sender, System.Workflow.Runtime.WorkflowEventArgs e)
		{
			Console.ForegroundColor = ConsoleColor.DarkYellow;
			// This is the only handler that also prints the workflow definition's name, which it
			// reads from the instance.
			Console.WriteLine("Created:\t{0}, {1}", e.WorkflowInstance.InstanceId, e.WorkflowInstance.GetWorkflowDefinition().Name);
			Console.ResetColor();
		}

		static void wr_WorkflowCompleted(object sender, System.Workflow.Runtime.WorkflowCompletedEventArgs e)
		{
			Console.ForegroundColor = ConsoleColor.DarkYellow;
			Console.WriteLine("Completed:\t{0}", e.WorkflowInstance.InstanceId);
			Console.ResetColor();
		}

		static void wr_WorkflowPersisted(object sender, System.Workflow.Runtime.WorkflowEventArgs e)
		{
			Console.ForegroundColor = ConsoleColor.DarkYellow;
			Console.WriteLine("Persisted:\t{0}", e.WorkflowInstance.InstanceId);
			Console.ResetColor();
		}

		static void wr_WorkflowIdled(object sender, System.Workflow.Runtime.WorkflowEventArgs e)
		{
			Console.ForegroundColor = ConsoleColor.DarkYellow;
			Console.WriteLine("Idled:\t\t{0}", e.WorkflowInstance.InstanceId);
			Console.ResetColor();
		}
    }
}
