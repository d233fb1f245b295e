/*
 * Starts one ServiceGroupCoordinator child for each service group in a descriptor and registers
 * each child with the parent. It forwards Shutdown to every live child and removes children from
 * its map when they terminate.
 */
namespace NationalInstruments.Skyline.ServiceManager.Actors
{

    #region Using Directives

    using AkkaUtilities;
    using Akka.Actor;
    using Akka.Util.Internal;
    using System.Collections.Generic;
    using System.Linq;
    using SkylineMessageLibrary.ServiceManagerMessages;
    using SkylineUtilities;

    #endregion

    public class NamedService : SkylineReceiveActor
    {
        #region Fields

        public static readonly string ModuleName = "NamedService";
        /// <summary>
        /// Keyed by group name, which is also the name of the child actor.
        /// </summary>
        private readonly Dictionary<string, IActorRef> _serviceGroupActors;
        private readonly IActorRef _serviceStateTracker;

        #endregion

        #region Constructors

        public NamedService(ServiceDescriptor descriptor, IActorRef serviceStateTracker) : base(ModuleName)
        {
            _serviceGroupActors = new Dictionary<string, IActorRef>();
            _serviceStateTracker = serviceStateTracker;
            foreach (var group in descriptor.ServiceGroups)
            {
                StartServiceGroup(descriptor, group.Name);
            }

            Receive<ServiceGroupCoordinator.Shutdown>(m => Handle(m));
            Receive<Terminated>(m => Handle(m));
        }

        #endregion

        #region Implementation

        private void Handle(ServiceGroupCoordinator.Shutdown message)
        {
            // Forward keeps the original sender, so coordinators reply to whoever sent Shutdown.
            _serviceGroupActors.Values.ForEach(coordinator => coordinator.Forward(message));
        }

        private void Handle(Terminated message)
        {
            // Terminated carries only the actor reference, so the group is found by matching
            // values.
            var kvp = _serviceGroupActors.FirstOrDefault(entry => entry.Value.Equals(message.ActorRef));
            if (kvp.Value.Equals(message.ActorRef))
            {
                _serviceGroupActors.Remove(kvp.Key);
            }
        }

        private void StartServiceGroup(ServiceDescriptor descriptor, string serviceGroupName)
        {
            // A second group with the same name is refused, because ActorOf would reject a
            // duplicate child name.
            if (!_serviceGroupActors.ContainsKey(serviceGroupName))
            {
                var serviceGroup = Context.ActorOf(
                    Props.Create<ServiceGroupCoordinator>(() => new ServiceGroupCoordinator(descriptor, serviceGroupName, _serviceStateTracker)),
                    serviceGroupName);
                // Watching makes Terminated arrive when the child stops, which keeps the map
                // current.
                Context.Watch(serviceGroup);
                // The parent receives the name and reference of each group before any other group
                // is started.
                Context.Parent.Tell(new ServiceManager.AddServiceGroupType(serviceGroupName, serviceGroup));
                _serviceGroupActors.Add(serviceGroupName, serviceGroup);
            }
            else
            {
                var message =
                    $"ERROR: Two service group descriptors for service {descriptor.Name} contain the name '{serviceGroupName}' on node '{ManagedServiceBase.NodeName}'";
                ServiceManager.NetConsoleDisplay.Tell(message, ActorRefs.NoSender);
                TraceLogger.Error(message);
            }

        }

        #endregion

    }
}
