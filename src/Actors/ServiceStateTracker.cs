/*
 * Keeps this node's service instances and those reported by other nodes' service managers, and
 * merges them into one snapshot held as an Akka actor's state. Local instances change through Add,
 * Update and Remove messages. Remote instances arrive through report-response broadcasts and are
 * re-marked by heartbeat messages from ServiceManagersTracker. Every change goes through
 * MakeCurrentSnapshot, which rebuilds the snapshot, pushes it to subscribers and, when asked,
 * broadcasts it to other nodes. After a Shutdown it also replies to the requester and stops the
 * actor once no local instance is running. Stop and kill requests are not carried out here but
 * forwarded to the service launcher actor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Akka.Actor;
using Akka.Util.Internal;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManager.Helpers;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
    public class ServiceStateTracker : SkylineReceiveActor
    {
        public static readonly string ModuleName = "ServiceStateTracker";

        #region Messages

        public class SubscribeToSnapshotUpdates { }

        public class UnsubscribeFromSnapshotUpdates { }

        public class Shutdown { }

        /// <summary>
        /// Forces a snapshot rebuild and a broadcast to other nodes without any change to the
        /// tracked instances.
        /// </summary>
        public class SendUpdates { }

        /// <summary>
        /// Gets a one-time reply with the current snapshot and does not register the sender for
        /// later updates.
        /// </summary>
        public class RequestSnapshotUpdate { }

        public class AddLocalServiceInstance
        {
            public ServiceInstanceBase Instance { get; private set; }

            public AddLocalServiceInstance(ServiceInstanceBase instance)
            {
                Instance = instance;
            }
        }

        public class UpdateLocalServiceInstance
        {
            public ServiceInstanceBase Instance { get; private set; }

            public UpdateLocalServiceInstance(ServiceInstanceBase instance)
            {
                Instance = instance;
            }
        }

        public class RemoveLocalServiceInstance
        {
            public string ServiceGuid { get; private set; }

            public RemoveLocalServiceInstance(string serviceGuid)
            {
                ServiceGuid = serviceGuid;
            }
        }

        public class SnapshotUpdate
        {
            public ImmutableList<ServiceInstanceBase> CurrentSnapshot { get; private set; }
            /// <summary>
            /// The sequence is copied into an immutable list, so a receiver's list stays the same
            /// when the tracker later replaces _currentSnapshot; the instance objects inside are
            /// the same references.
            /// </summary>
            public SnapshotUpdate(IEnumerable<ServiceInstanceBase> snapshot)
            {
                CurrentSnapshot = snapshot.ToImmutableList();
            }
        }

        #endregion

        /// <summary>
        /// Stays null until a Shutdown arrives. Once it is set, every snapshot rebuild checks
        /// whether shutdown has finished.
        /// </summary>
        private IActorRef _shutdownRequester;

        private readonly ActorSelection _serviceLauncher;
        /// <summary>
        /// Update and Remove find entries by ServiceGuid, so each guid is expected to appear once.
        /// Remove uses SingleOrDefault, which throws if two entries share a guid.
        /// </summary>
        private readonly List<ServiceInstanceBase> _localServiceInstances;
        /// <summary>
        /// Remote instances for each reporting node; a new report from a node replaces all of that
        /// node's entries at once.
        /// </summary>
        private readonly List<ServiceInstanceBase> _remoteServicesRunning;
        /// <summary>
        /// Replaced by a new list on each rebuild rather than changed in place.
        /// </summary>
        private List<ServiceInstanceBase> _currentSnapshot;
        private readonly List<IActorRef> _currentSnapshotSubscribers;
        /// <summary>
        /// States counted as not running when deciding whether shutdown is complete. Initializing
        /// is included, so an instance that is still starting does not hold up shutdown. Running
        /// and RemoteNodeHeartbeatLost are not included.
        /// </summary>
        private readonly List<ServiceState> _nonRunningStates;

        public ServiceStateTracker() : base(ModuleName)
        {
            _shutdownRequester = null;
            // The launcher is reached by path selection, so messages sent to it are simply dropped
            // if no actor exists at that path.
            _serviceLauncher = Context.ActorSelection(ActorPaths.ServiceLauncher.Path);
            _localServiceInstances = new List<ServiceInstanceBase>();
            _remoteServicesRunning = new List<ServiceInstanceBase>();
            _currentSnapshot = new List<ServiceInstanceBase>();
            _currentSnapshotSubscribers = new List<IActorRef>();
            _nonRunningStates = new List<ServiceState>
                                    {
                                        ServiceState.NotRegistered,
                                        ServiceState.Stopped,
                                        ServiceState.Stopping,
                                        ServiceState.AppFailed,
                                        ServiceState.AppCrashed,
                                        ServiceState.Initializing
                                    };

            // The new subscriber gets the current snapshot at once instead of waiting for the next
            // change. Subscribing twice adds the sender twice, and it then receives two copies of
            // each update.
            Receive<SubscribeToSnapshotUpdates>(m =>
                                                    {
                                                        _currentSnapshotSubscribers.Add(Sender);
                                                        Sender.Tell(new SnapshotUpdate(_currentSnapshot));
                                                    });
            Receive<RequestSnapshotUpdate>(m => Sender.Tell(new SnapshotUpdate(_currentSnapshot)));
            // List.Remove drops only the first matching entry, so a sender that subscribed twice
            // still gets updates after one unsubscribe.
            Receive<UnsubscribeFromSnapshotUpdates>(m => _currentSnapshotSubscribers.Remove(Sender));
            Receive<AddLocalServiceInstance>(Handle);
            Receive<RemoveLocalServiceInstance>(Handle);
            Receive<SendUpdates>(m => MakeCurrentSnapshot(true));
            Receive<UpdateLocalServiceInstance>(Handle);
            Receive<ServiceManagersTracker.ServiceManagerMissedHeartbeats>(Handle);
            Receive<ServiceManagersTracker.ServiceManagerHeartbeatsResumed>(Handle);
            Receive<ServiceManagersTracker.ServiceManagerPresumedDead>(Handle);
            Receive<Shutdown>(Handle);
            ReceiveSkylineWorkMessage<SvcMgrGetServiceInfoSnapshotRequest>(nameof(SvcMgrGetServiceInfoSnapshotRequest), m => Handle(m.ToSvcMgrGetServiceInfoSnapshotRequest()));
            ReceiveSkylineInstanceMessage<SvcMgrReportServicesRequestBroadcast>(nameof(SvcMgrReportServicesRequestBroadcast), m => Handle(m.ToSvcMgrReportServicesRequestBroadcast()));
            ReceiveSkylineInstanceMessage<SvcMgrReportServicesResponseBroadcast>(nameof(SvcMgrReportServicesResponseBroadcast), m => Handle(m.ToSvcMgrReportServicesResponseBroadcast()));
            ReceiveSkylineInstanceMessage<SvcMgrPurgeStoppedServicesRequestBroadcast>(nameof(SvcMgrPurgeStoppedServicesRequestBroadcast), m => PurgeStoppedServices());
            ReceiveSkylineInstanceMessage<SvcMgrStopOneServiceRoutedMessage>(nameof(SvcMgrStopOneServiceRoutedMessage), m => Handle(m.ToSvcMgrStopOneServiceRoutedMessage()));
            ReceiveSkylineInstanceMessage<SvcMgrStopMultipleServicesBroadcast>(nameof(SvcMgrStopMultipleServicesBroadcast), m => Handle(m.ToSvcMgrStopMultipleServicesBroadcast()));

            // On startup the tracker asks the other nodes to report their services. Their response
            // broadcasts fill _remoteServicesRunning.
            PublishBroadcast(new SvcMgrReportServicesRequestBroadcast(ManagedServiceBase.NodeName));
        }

        private void Handle(UpdateLocalServiceInstance message)
        {
            // An update for a guid that is not tracked is ignored and causes no rebuild.
            var index = _localServiceInstances.FindIndex(
                si => si.ServiceGuid == message.Instance.ServiceGuid);

            if (index != -1)
            {
                _localServiceInstances[index] = message.Instance;
                MakeCurrentSnapshot(true);
            }
        }

        private void Handle(AddLocalServiceInstance message)
        {
            // Nothing checks for duplicates here. Adding the same guid twice would later make
            // Remove throw.
            _localServiceInstances.Add(message.Instance);
            MakeCurrentSnapshot(true);
        }

        private void Handle(RemoveLocalServiceInstance message)
        {
            var instance = _localServiceInstances.SingleOrDefault(
                si => si.ServiceGuid == message.ServiceGuid);

            if (instance != null)
            {
                _localServiceInstances.Remove(instance);
                MakeCurrentSnapshot(true);
            }
        }

        private void Handle(SvcMgrGetServiceInfoSnapshotRequest request)
        {
            TraceLogger.Log(TraceInfo, "Handle(SvcMgrGetServiceInfoSnapshotRequest)");

            // Replies with the snapshot as it stands, without rebuilding it.
            PublishResponse(new SvcMgrGetServiceInfoSnapshotResponse(request, _currentSnapshot));
        }

        private void Handle(SvcMgrReportServicesRequestBroadcast broadcast)
        {
            // The tracker's own startup request comes back to it through the bus and is ignored
            // here.
            if (broadcast.RequestingNodeName == ManagedServiceBase.NodeName)
            {
                return;
            }

            TraceLogger.Log(TraceInfo, "Handle(SvcMgrReportServicesRequestBroadcast)");

            // A request from another node is answered by rebuilding and broadcasting the full
            // snapshot.
            MakeCurrentSnapshot(true);
        }

        private void Handle(SvcMgrReportServicesResponseBroadcast broadcast)
        {
            if (broadcast.NodeName == ManagedServiceBase.NodeName)
            {
                return;
            }

            TraceLogger.Log(TraceInfo, "Handle(SvcMgrReportServicesBroadcast)");

            // Only the entries a node reports for itself are kept, because its snapshot also
            // contains the remote entries it knows about. For example, if node B broadcasts [B1,
            // B2, A1], node A stores only B1 and B2 under B.
            _remoteServicesRunning.RemoveAll(instance => instance.NodeName == broadcast.NodeName);
            _remoteServicesRunning.AddRange(broadcast.Services.Where(
                instance => instance.NodeName == broadcast.NodeName).ToList());

            // False because a rebuild caused by a response must not broadcast again. Otherwise
            // every node would answer every other node's response without end.
            MakeCurrentSnapshot(false);
        }

        private void MakeCurrentSnapshot(bool updateRemotes)
        {
            // Local instances come first, followed by remote instances.
            _currentSnapshot = _localServiceInstances.Concat(_remoteServicesRunning).ToList();

            var snapshotUpdate = new SnapshotUpdate(_currentSnapshot);

            _currentSnapshotSubscribers.ForEach(sub => sub.Tell(snapshotUpdate));

             if (updateRemotes)
            {
                var broadcast = new SvcMgrReportServicesResponseBroadcast(ManagedServiceBase.NodeName, _currentSnapshot);
                PublishBroadcast(broadcast);
            }

            // All returns true for an empty list, so with no local instances the actor replies and
            // stops on the first rebuild after Shutdown. The reply value true signals that
            // shutdown is complete.
            if ((_shutdownRequester != null) && _localServiceInstances.All(l => _nonRunningStates.Contains(l.ServiceState)))
            {
                _shutdownRequester.Tell(true);
                Context.Stop(Self);
            }
        }

        private void PurgeStoppedServices()
        {
            TraceLogger.Log(TraceInfo, "Handle(SvcMgrPurgeStoppedServicesRequestBroadcast)");

            // Only NotRegistered entries are dropped; entries in Stopped remain.
            _localServiceInstances.RemoveAll(instance => instance.ServiceState == ServiceState.NotRegistered);
            MakeCurrentSnapshot(true);
        }

        private void Handle(SvcMgrStopOneServiceRoutedMessage request)
        {
            var action = request.Kill ? "Kill" : "Stop";
            TraceLogger.Log(TraceInfo, "SvcMgrStopOneServiceRoutedMessage: {0} PID = {1} guid = {2}",
                action, request.ProcessId, request.ServiceGuid);

            ServiceInstanceBase instance;
            string parameterName;
            object parameterValue;

            // A ProcessId of 0 means the instance is chosen by guid. Otherwise it is chosen by
            // PID, and Find returns the first match or null.
            if (request.ProcessId == 0)
            {
                instance = _localServiceInstances.Find(serviceInstance => serviceInstance.ServiceGuid == request.ServiceGuid);
                parameterName = "guid";
                parameterValue = request.ServiceGuid;
            }
            else
            {
                instance = _localServiceInstances.Find(serviceInstance => serviceInstance.ProcessId == request.ProcessId);
                parameterName = "PID";
                parameterValue = request.ProcessId;
            }

            if (instance == null)
            {
                // A request for an instance that is not found is only reported on the console; the
                // caller is still acknowledged below.
                ServiceManager.NetConsoleDisplay.Tell(string.Format("{0} Request for non-existent {1} {2} on node '{3}'", action, parameterName, parameterValue, ManagedServiceBase.NodeName));
            }
            else
            {
                ServiceManager.NetConsoleDisplay.Tell(string.Format("{0} Request for {1} {2} on node '{3}'", action, parameterName, parameterValue, ManagedServiceBase.NodeName));

                _serviceLauncher.Tell(new ServiceLauncher.StopServiceRequest(instance, request.Kill));
            }

            // The generic response is sent whether or not an instance was found.
            PublishGenericResponse(request);
        }

        private void Handle(SvcMgrStopMultipleServicesBroadcast request)
        {
            var action = request.Kill ? "Kill" : "Stop";
            TraceLogger.Log(TraceInfo, "SvcMgrStopMultipleServicesBroadcast: {0} ServiceName = {1} NodeName = {2}",
                action, request.ServiceName, request.NodeName);

            // An empty NodeName addresses every node; otherwise only the named node acts on the
            // request.
            if (!string.IsNullOrEmpty(request.NodeName) && request.NodeName != ManagedServiceBase.NodeName)
            {
                return;
            }

            List<ServiceInstanceBase> services;

            if (!string.IsNullOrEmpty(request.ServiceName))
            {
                var longServiceName = request.ServiceName;
                var serviceName = longServiceName;
                var serviceGroup = SkylineEnvironmentConstants.DefaultServiceGroupName;
                // The name is split at the first dot. For example, "Foo.Bar" gives name "Foo" and
                // group "Bar", "a.b.c" gives name "a" and group "b.c", and "Foo" alone uses the
                // default group.
                var index = longServiceName.IndexOf(".", StringComparison.OrdinalIgnoreCase);
                if (index != -1)
                {
                    serviceGroup = longServiceName.Substring(index + 1);
                    serviceName = longServiceName.Substring(0, index);
                }
                // NotRegistered and Stopped instances are skipped. Every other state, including
                // AppCrashed, is sent a stop request.
                services = _localServiceInstances.Where(
                    instance => instance.Name == serviceName && instance.ServiceGroupName == serviceGroup &&
                                instance.ServiceState != ServiceState.NotRegistered &&
                                instance.ServiceState != ServiceState.Stopped).ToList();
            }
            else
            {
                services = _localServiceInstances.Where(
                    instance => instance.ServiceState != ServiceState.NotRegistered &&
                                instance.ServiceState != ServiceState.Stopped).ToList();
            }

            ServiceManager.NetConsoleDisplay.Tell(
                string.Format("{0} Request for {1} on node '{2}': Count = {3}", action,
                              string.IsNullOrEmpty(request.ServiceName) ? "all services" : request.ServiceName,
                              ManagedServiceBase.NodeName, services.Count));
            // Unlike the routed single-service request, this broadcast sends no response back.
            foreach (var instance in services)
            {
                _serviceLauncher.Tell(new ServiceLauncher.StopServiceRequest(instance, request.Kill));
            }
        }

        private void Handle(Shutdown message)
        {
            // The sender is stored so that MakeCurrentSnapshot can reply once every local instance
            // has left the running states.
            _shutdownRequester = Sender;

            TraceLogger.Log(TraceInfo, "StopLocalServices on node {0}", ManagedServiceBase.NodeName);

            // Subscribers are dropped so they receive no further snapshots while services shut
            // down.
            _currentSnapshotSubscribers.Clear();

            // Unlike the stop-multiple handler, this also skips AppCrashed instances.
            var services = _localServiceInstances.Where(
                instance => instance.ServiceState != ServiceState.NotRegistered &&
                            instance.ServiceState != ServiceState.Stopped &&
                            instance.ServiceState != ServiceState.AppCrashed).ToList();

            ServiceManager.NetConsoleDisplay.Tell(
                string.Format("Stopping all services on node '{0}': Count = {1}", ManagedServiceBase.NodeName,
                              services.Count));
            foreach (var instance in services)
            {
                _serviceLauncher.Tell(new ServiceLauncher.StopServiceRequest(instance, false));
            }

            // This call checks completion straight away, so if nothing is running the reply and
            // stop happen here. Otherwise they happen on a later rebuild, once updates leave every
            // local instance in a non-running state.
            MakeCurrentSnapshot(false);
        }

        private void Handle(ServiceManagersTracker.ServiceManagerMissedHeartbeats message)
        {
            var result = string.Format("Warning: Node {0} has missed heartbeats", message.NodeName);

            ServiceManager.NetConsoleDisplay.Tell(result);
            TraceLogger.Log(TraceInfo, result);

            // The remote entries are changed in place through the ForEach extension method.
            _remoteServicesRunning.Where(
                entry => entry.NodeName == message.NodeName).
                ForEach(entry => entry.ServiceState = ServiceState.RemoteNodeHeartbeatLost);
            MakeCurrentSnapshot(false);
        }

        private void Handle(ServiceManagersTracker.ServiceManagerHeartbeatsResumed message)
        {
            TraceLogger.Log(TraceInfo, "Warning: Node {0} has missed heartbeats", message.NodeName);

            // Only entries still marked RemoteNodeHeartbeatLost go back to Running. Entries set to
            // NotRegistered by a presumed-dead message stay that way.
            _remoteServicesRunning.Where(
                entry => entry.NodeName == message.NodeName && entry.ServiceState == ServiceState.RemoteNodeHeartbeatLost).
                ForEach(entry => entry.ServiceState = ServiceState.Running);
            MakeCurrentSnapshot(false);
        }

        private void Handle(ServiceManagersTracker.ServiceManagerPresumedDead message)
        {
            var result = string.Format("Warning: Node {0} appears to be DEAD", message.NodeName);

            ServiceManager.NetConsoleDisplay.Tell(result);
            TraceLogger.Error(result);

            // The dead node's entries stay in the list, marked NotRegistered with a stop time,
            // until that node sends a new report that replaces them.
            _remoteServicesRunning.Where(
                entry => entry.NodeName == message.NodeName).
                ForEach(entry =>
                            {
                                entry.ServiceState = ServiceState.NotRegistered;
                                entry.StopTime = DateTime.UtcNow;
                            });

            MakeCurrentSnapshot(false);
        }
    }
}
