/*
 * Creates one NamedService child actor for each distinct service name in the descriptors it
 * receives. It tells its parent about each new child through AddServiceGroupType. A duplicate name
 * is reported as an error and nothing is created.
 */
using System.Diagnostics.CodeAnalysis;
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
	[SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces")]
	public class Services : SkylineReceiveActor
	{
		public static readonly string ModuleName = "Services";

		/// <summary>
		/// Names already used, kept so that a repeated name is caught before ActorOf, which would
		/// reject a second child with the same name.
		/// </summary>
		private readonly HashSet<string> _namedServiceNames;

		private readonly IActorRef _serviceStateTracker;

		public class CreateNamedService
		{
			public ServiceDescriptor Descriptor
			{
				get;
				set;
			}
		}

		public Services(IActorRef serviceStateTracker)
			: base(ModuleName)
		{
			_namedServiceNames = new HashSet<string>();
			_serviceStateTracker = serviceStateTracker;
			Receive(delegate(CreateNamedService m)
			{
				Handle(m);
			});
		}

		private void Handle(CreateNamedService message)
		{
			if (_namedServiceNames.Add(message.Descriptor.Name))
			{
				// The child actor is named after the service, so the service name must also be a
				// valid actor name.
				IActorRef namedService = Context.ActorOf(Props.Create(() => new NamedService(message.Descriptor, _serviceStateTracker)), message.Descriptor.Name);
				Context.Parent.Tell(new ServiceManager.AddServiceGroupType(message.Descriptor.Name, namedService));
			}
			else
			{
				// Only the first descriptor with a given name gets a service; the later one is
				// reported on the console and in the log, and then ignored.
				string error = $"Two service descriptor files contain the service name '{message.Descriptor.Name}' on node '{ManagedServiceBase.NodeName}'";
				ServiceManager.NetConsoleDisplay.Tell("ERROR: " + error, null);
				TraceLogger.Error(error);
			}
		}
	}
}
