/*
 * An Akka actor that runs the local instances of one named service group from a service
 * descriptor. It decides when and how many instances to start, sends launch, restart and attach
 * requests to a launcher actor, and reports every change of an instance to a state-tracker actor.
 * Launch decisions are made when the tracker sends a snapshot update, and the result depends on
 * the group's start mode, on counts of running, pending and deliberately stopped instances, and on
 * whether the descriptor's dependencies have an IDLE provider. Message-bus traffic from services
 * (status, registration, unavailability, start requests) adjusts those counts and instance states.
 * Stop notifications from the launcher remove instances and can schedule a relaunch.
 */
using System;
using Akka.Actor;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.ServiceManager.Helpers;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
    using NationalInstruments.Skyline.MessageBus;
    
    public class ServiceGroupCoordinator : SkylineReceiveActor
    {
        // the actor selection is the inbox messages will get sent to:
        private readonly ActorSelection _serviceLauncher;
        private readonly ServiceDescriptor _descriptor;
        private readonly ServiceGroup _serviceGroup;
        private readonly string _myServiceGroupName;
        private readonly string _myName;
        private readonly IActorRef _serviceStateTracker;
        private readonly List<Dependency> _myDependencies;
        private readonly List<ServiceInstance> _instancesOfMyServiceGroup;
        /// <summary>
        /// Raised by one for each launch, restart or attach request sent to the launcher and
        /// lowered by one on each LaunchResult. It is counted alongside running instances so that a
        /// snapshot arriving before results come back does not start duplicates.
        /// </summary>
        private int _outstandingLaunchesRequested;
        /// <summary>
        /// Stops that were asked for are counted as if those instances still existed, so they are
        /// not relaunched to reach DefaultInstanceCount; a start broadcast lowers or clears this
        /// count.
        /// </summary>
        private int _explicitStopsRequested;
        /// <summary>
        /// A one-shot count set by a start broadcast. While it is nonzero it replaces the
        /// default-count calculation in the snapshot handler, and it returns to zero only after a
        /// snapshot passes the dependency check.
        /// </summary>
        private int _extraInstancesToStart;
        private static readonly string BaseModuleName = "ServiceGroupCoordinator";
        /// <summary>
        /// Used by the singleton check during registration; it starts empty so that check finds
        /// nothing before the first real snapshot.
        /// </summary>
        private ServiceStateTracker.SnapshotUpdate _mostRecentSnapshotUpdate;
        /// <summary>
        /// Holds reply-to queue names. It stops a second shutdown request being sent to the same
        /// instance and makes a later stop count as requested.
        /// </summary>
        private readonly List<string> _instancesAskedToShutdown;
        /// <summary>
        /// A placeholder instance made at construction, which is already in the tracked list and
        /// already announced to the tracker. The next NextServiceInstance call hands it out instead
        /// of creating a new one and leaves this field null.
        /// </summary>
        private ServiceInstance _firstInstance;

        public ServiceGroupCoordinator(ServiceDescriptor descriptor, string serviceGroupName,IActorRef serviceStateTracker)
            : base(BaseModuleName)
        {
            _descriptor = descriptor;
            _myServiceGroupName = serviceGroupName;
            // SingleOrDefault throws if two groups share the name; no match gives null and the
            // ArgumentException below.
            _serviceGroup = _descriptor.ServiceGroups.SingleOrDefault(it=>it.Name==serviceGroupName);
            if (_serviceGroup == null)
            {
                throw new ArgumentException($"Cannot find service group name {serviceGroupName} in service descriptor for {descriptor.Name}");
            }
            _serviceStateTracker = serviceStateTracker;
            // A selection is resolved by path each time a message is sent, so the launcher does
            // not need to exist yet when this actor is built.
            _serviceLauncher = Context.ActorSelection(ActorPaths.ServiceLauncher.Path);
            _myName = descriptor.Name;
            _myDependencies = new List<Dependency>();
            // One Dependency is wrapped per DependsOn entry; MyDependenciesSatisfied checks these
            // against each snapshot.
            _descriptor.DependsOn.ForEach(dependencyBase => _myDependencies.Add(new Dependency(dependencyBase)));
            _outstandingLaunchesRequested = 0;
            _explicitStopsRequested = 0;
            _extraInstancesToStart = 0;
            _instancesOfMyServiceGroup = new List<ServiceInstance>();
            _mostRecentSnapshotUpdate =new ServiceStateTracker.SnapshotUpdate(  new List<ServiceInstanceBase>());
            _instancesAskedToShutdown = new List<string>();
            // The placeholder's starting state follows the start mode: Immediate gives
            // RESTART_REQUIRED, Auto or a default count of zero gives DEPENDENCIES_SATISFIED,
            // anything else gives WAITING_FOR_DEPENDENCIES. The last two are excluded from the
            // count in the snapshot handler.
            _firstInstance = NextServiceInstance(LaunchState.OPTIONS);
            if (_serviceGroup.StartMode == ServiceStartMode.Immediate)
            {
                _firstInstance.ServiceState = ServiceState.RESTART_REQUIRED;
            }
            else if (_serviceGroup.StartMode == ServiceStartMode.Auto || _serviceGroup.DefaultInstanceCount ==0)
            {
                _firstInstance.ServiceState = ServiceState.DEPENDENCIES_SATISFIED;
            }
            else
            {
                _firstInstance.ServiceState = ServiceState.WAITING_FOR_DEPENDENCIES;
            }
            
            Receive<ServiceLauncher.LaunchResult>(m=> Handle(m));
            Receive<ServiceStateTracker.SnapshotUpdate>(m => Handle(m));
            Receive<ServiceLauncher.ServiceHasStoppedNotification>(m=> Handle(m));
            Receive<Shutdown>(m=>ShutdownServices());
            

            ReceiveSkylineInstanceMessage<SvcMgrRegisterLocalServiceRoutedMessage>(
                "SvcMgrRegisterLocalServiceRoutedMessage", 
                m => Handle(m.ToSvcMgrRegisterLocalServiceRoutedMessage()));
            ReceiveSkylineInstanceMessage<ServiceStatusBroadcast>(
                "ServiceStatusBroadcast",
                m=> Handle(m.ToServiceStatusBroadcast()));
            ReceiveSkylineInstanceMessage<SvcMgrStartServicesBroadcast>("SvcMgrStartServicesBroadcast",
                m => Handle(m.ToSvcMgrStartServicesBroadcast()));
            ReceiveSkylineInstanceMessage<SvcMgrUnavailableLocalServiceRequest>(
                "SvcMgrUnavailableLocalServiceRequest",
                m => Handle(m.ToSvcMgrUnavailableLocalServiceRequest()));

            // Snapshot updates are what drive launching; PostStop cancels this subscription.
            _serviceStateTracker.Tell(new ServiceStateTracker.SubscribeToSnapshotUpdates());
            // Running services answer with ServiceStatusBroadcast. Any that this actor does not
            // track, such as processes left from before it existed, are then asked to shut down by
            // the status handler.
            PublishBroadcast(new SvcMgrSendServiceStatusRequestBroadcast());
        }

        protected override void PostStop()
        {
            _serviceStateTracker.Tell(new ServiceStateTracker.UnsubscribeFromSnapshotUpdates());
            base.PostStop();
        }

        /// <summary>
        /// Every tracked instance is recorded as asked, so its later stop notification counts as
        /// requested and a Keep group does not restart it.
        /// </summary>
        private void ShutdownServices()
        {
            _instancesOfMyServiceGroup.ForEach(
                instance => PublishRoutedMessage(new ServiceShutdownRoutedMessage(instance.ReplyToQueue)));
            _instancesAskedToShutdown.AddRange(_instancesOfMyServiceGroup.Select(i=>i.ReplyToQueue));
        }

        /// <summary>
        /// Ignores reports from other nodes and other services. If this group's name is empty,
        /// reports from any group name are accepted.
        /// </summary>
        private void Handle(ServiceStatusBroadcast message)
        {
            TraceLogger.Log(TraceInfo,"Handle(ServiceStatusBroadcast) {0} / {1}",message.ServiceName,message.ServiceState);
            if (message.NodeName != ManagedServiceBase.NodeName)
            {
                return;
            }
            if (message.ServiceName != _myName)
            {
                return;
            }
            if (!string.IsNullOrEmpty(_serviceGroup.Name) && message.ServiceGroupName != _serviceGroup.Name)
            {
                return;
            }
            var currentServiceInstance =
                   _instancesOfMyServiceGroup.SingleOrDefault(i => i.ServiceGuid ==  message.ServiceGuid);

            // An instance on this node with an unknown guid gets exactly one shutdown request,
            // unless it already reports DEAD.
            if (currentServiceInstance == null)
            {
                if (message.NodeName == ManagedServiceBase.NodeName && (message.ServiceState == ServiceState.DEAD || _instancesAskedToShutdown.Contains(message.ServiceReplyTo)))
                {
                    // we told the instance to shut down already so don't do it again
                    return;
                }
                _instancesAskedToShutdown.Add(message.ServiceReplyTo);
                var logMessage =
                    $"Asked old {message.ServiceName} / {message.ServiceGuid} in state {message.ServiceState} to shut down";
                ServiceManager.NetConsoleDisplay.Tell(logMessage);
                TraceLogger.Log(TraceInfo, "Asked old {0} / {1} in state {2} to shut down", message.ServiceName,
                    message.ServiceGuid, message.ServiceState);
                PublishRoutedMessage(new ServiceShutdownRoutedMessage(message.ServiceReplyTo));
                return;
            }

            // The reported state is stored even when it is DEAD; the instance stays in the list
            // until the launcher's stop notification removes it.
            currentServiceInstance.ServiceState = message.ServiceState;
            if (currentServiceInstance.ServiceState == ServiceState.DEAD)
            {
                currentServiceInstance.StopTime = DateTime.UtcNow;
                
                // In Auto mode, once every tracked instance is dead a placeholder in
                // DEPENDENCIES_SATISFIED is produced, so the group stays visible to the tracker
                // without being launched.
                if (_serviceGroup.StartMode == ServiceStartMode.Auto)
                {
                    if (_instancesOfMyServiceGroup.All(i => i.ServiceState == ServiceState.DEAD))
                    {
                        // if there are no alive instances, create one
                        _firstInstance = NextServiceInstance(LaunchState.OPTIONS);
                        _firstInstance.ServiceState = ServiceState.DEPENDENCIES_SATISFIED;
                    }
                }
            }
            _serviceStateTracker.Tell(new ServiceStateTracker.UpdateLocalServiceInstance( currentServiceInstance));
        }

        /// <summary>
        /// Whatever the outcome, one pending launch is released so the snapshot handler can count
        /// correctly again.
        /// </summary>
        private void Handle(ServiceLauncher.LaunchResult result)
        {
            var serviceInstance = _instancesOfMyServiceGroup.FirstOrDefault(i => i.ServiceGuid == result.ServiceGuid);
            serviceInstance.LaunchState = result.Success ? LaunchState.LAUNCHED : LaunchState.LAUNCH_FAILED;
            _outstandingLaunchesRequested--;
            _serviceStateTracker.Tell(new ServiceStateTracker.UpdateLocalServiceInstance(serviceInstance));
        }

        /// <summary>
        /// Only instances this actor tracks are handled; other notifications are dropped and not
        /// forwarded.
        /// </summary>
        private void Handle(ServiceLauncher.ServiceHasStoppedNotification message)
        {
            var instance = _instancesOfMyServiceGroup.SingleOrDefault(i => i.ServiceGuid == message.ServiceGuid);
            if (instance != null)
            {
                instance.ServiceState = ServiceState.DEAD;
                _serviceStateTracker.Tell(new ServiceStateTracker.UpdateLocalServiceInstance(instance));
                // A stop counts as requested if the launcher flags it or if this actor sent the
                // shutdown.
                var stopRequested = message.StopRequested || _instancesAskedToShutdown.Contains(instance.ReplyToQueue);
                if (stopRequested)
                {
                    _explicitStopsRequested++;
                }
                // An unrequested stop in Keep mode is relaunched after 1000 ms. The new instance
                // is created and counted as pending now, so snapshots that arrive during the delay
                // do not launch another.
                if (!stopRequested && _serviceGroup.StartMode == ServiceStartMode.Keep)
                {
                    Context.System.Scheduler.ScheduleTellOnce(1000, _serviceLauncher,
                         new ServiceLauncher.LaunchServiceRequest(NextServiceInstance(LaunchState.RESTART).ToServiceLaunchable()),
                         Self);
                    
                    _outstandingLaunchesRequested++;
                }
                // The dead instance is removed before the parent receives the same notification.
                _instancesOfMyServiceGroup.Remove(instance);
                Context.Parent.Forward(message);
            }
        }

        /// <summary>
        /// True for placeholders that have not been launched yet; they are not counted as instances
        /// in the snapshot handler.
        /// </summary>
        private static bool WaitingToStart(ServiceInstance instance)
        {
            return instance.ServiceState == ServiceState.DEPENDENCIES_SATISFIED ||
                   instance.ServiceState == ServiceState.WAITING_FOR_DEPENDENCIES;
        }
        
        /// <summary>
        /// Example with DefaultInstanceCount 3: one running, one pending and no stops gives 2,
        /// which is below 3, so if dependencies are met it requests 3 - 1 - 1 - 0 = 1. With one
        /// explicit stop the total reaches 3 and it returns.
        /// </summary>
        private void Handle(ServiceStateTracker.SnapshotUpdate update)
        {
            _mostRecentSnapshotUpdate = update;  // save off message in case it's needed in the future (reset case)
            if (_serviceGroup.StartMode == ServiceStartMode.Immediate)
            {
                // don't have to start anything here...
                return;
            }
            // In Auto mode only a start broadcast (which sets _extraInstancesToStart) can lead to
            // a launch from here.
            if (_serviceGroup.StartMode == ServiceStartMode.Auto && _extraInstancesToStart == 0)
            {
                return;
            }
            var numInstances = _instancesOfMyServiceGroup.Count(instance => !WaitingToStart(instance));
            if (numInstances + _outstandingLaunchesRequested + _explicitStopsRequested >= _serviceGroup.DefaultInstanceCount && _extraInstancesToStart == 0)
            {
                return;
            }
            if (!MyDependenciesSatisfied(update))
            {
                return;
            }
            
            // A nonzero extra count is launched in full whatever is already running; otherwise the
            // shortfall may come out negative, and LaunchServiceInstances ignores that.
            var numInstancesToRequest = _extraInstancesToStart > 0 ? _extraInstancesToStart : _serviceGroup.DefaultInstanceCount - _outstandingLaunchesRequested - numInstances - _explicitStopsRequested;
            LaunchServiceInstances(numInstancesToRequest);
            _extraInstancesToStart = 0;
        }

        private void LaunchServiceInstances(int numInstancesToRequest)
        {
            // Zero or negative requests launch nothing.
            if (numInstancesToRequest < 1)
            {
                return;
            }
            for (int i = 0; i < numInstancesToRequest; i++)
            {
                // Each request takes a fresh instance from NextServiceInstance, and the first
                // request uses up the placeholder if one is still waiting.
                _serviceLauncher.Tell(
                    new ServiceLauncher.LaunchServiceRequest(NextServiceInstance(LaunchState.RESTART).ToServiceLaunchable()));
                _outstandingLaunchesRequested++;
            }
        }

        private void Handle(SvcMgrRegisterLocalServiceRoutedMessage request)
        {
            TraceLogger.Log(TraceInfo,"Handle(SvcMgrRegisterLocalServiceRoutedMessage) {0}-{1}",request.ServiceName, request.ServiceGroupName);
            // Registrations for another service or group still receive a generic response.
            if (request.ServiceName != _myName)
            {
                PublishGenericResponse(request);
                return;
            }
            if (!string.IsNullOrEmpty(request.ServiceGroupName) && request.ServiceGroupName != _serviceGroup.Name)
            {
                PublishGenericResponse(request);
                return;
            }

            ServiceInstance instance = null;
            // A known guid means this actor launched the instance, and its tracked record is
            // filled in below.
            if (!string.IsNullOrEmpty(request.ServiceGuid))
            {
                instance = _instancesOfMyServiceGroup.FirstOrDefault(i => i.ServiceGuid == request.ServiceGuid);
            }
            if (instance == null)
            {
                // The singleton check matches on service name alone, so an IDLE instance of this
                // service in any group in the last snapshot makes the newcomer get shut down with
                // an error.
                if (_serviceGroup.Singleton && _mostRecentSnapshotUpdate.CurrentSnapshot.Where(si=> si.Name == _myName && si.ServiceState==ServiceState.IDLE).ToList().Any())
                {
                    var error = $"Received secondary registration for Singleton service {_myName}.  Asking the new instance to shut down.";
                    var skylineError = new Error(ErrorCodes.ServiceManagerDuplicateRegistration, error);
                    TraceLogger.Error(skylineError);
                    PublishRoutedMessage(new ServiceShutdownRoutedMessage(request.ReplyToQueue));
                    PublishGenericResponse(request, skylineError);
                    return;
                }
                // An unknown registrant is adopted as already running, and the launcher is asked
                // to attach to its process. This counts as pending until its LaunchResult arrives.
                instance = NextServiceInstance(LaunchState.AlREADY_RUNNING);
                instance.ProcessId = request.ProcessId;
                _serviceLauncher.Tell(new ServiceLauncher.AttachToServiceRequest(instance.ToServiceLaunchable()));
                _outstandingLaunchesRequested++;
            }

            // flesh out the instance we are tracking
            TraceLogger.Log(TraceInfo,"Handle(SvcMgrRegisterLocalServiceRoutedMessage) Known local instance of {0}",request.ServiceName);
            instance.ReplyToQueue = request.ReplyToQueue;
            instance.ProcessId = request.ProcessId;
            instance.LaunchTime = DateTime.UtcNow;
            instance.LaunchState = LaunchState.RUNNING;
            _serviceStateTracker.Tell(new ServiceStateTracker.UpdateLocalServiceInstance(instance));

            // The go-live message carries the guid this actor assigned, which links the service's
            // later status reports to this record.
            PublishRoutedMessage(new ServiceGoLiveRoutedMessage(request.ReplyToQueue, instance.ServiceGuid));
            PublishGenericResponse(request);
        }

        private void Handle(SvcMgrUnavailableLocalServiceRequest request)
        {
            TraceLogger.Log(TraceInfo,"Handle(SvcMgrUnavailableLocalServiceRequest) {0}-{1}", request.ServiceName, request.ServiceGroupName);
            // A mismatched name or group is dropped without any response.
            if (request.ServiceName != _myName)
            {
                return;
            }
            if (!string.IsNullOrEmpty(request.ServiceGroupName) && request.ServiceGroupName != _serviceGroup.Name)
            {
                return;
            }
            ServiceInstance instance = null;
            if (!string.IsNullOrEmpty(request.ServiceGuid))
            {
                instance = _instancesOfMyServiceGroup.FirstOrDefault(i => i.ServiceGuid == request.ServiceGuid);
            }
            if (instance != null)
            {
                TraceLogger.Error("Service failed to start, check configuration: {0}({1})", request.ServiceName, request.ServiceGroupName);
                instance.LaunchState = LaunchState.LAUNCH_FAILED;
                instance.ServiceState = ServiceState.LAUNCH_FAILED;
                instance.StopTime= DateTime.UtcNow;
                _serviceStateTracker.Tell(new ServiceStateTracker.UpdateLocalServiceInstance(instance));
                
                // Blocks this actor for up to 60 seconds while waiting for the launcher's reply;
                // Wait with a timeout returns false rather than throwing when time runs out, and
                // other messages queue in the mailbox meanwhile.
                _serviceLauncher.Ask(new ServiceLauncher.ServiceUnavailableRequest(instance)).Wait(60*1000);
            }

            // Sent for every matching request, including ones whose guid is unknown.
            PublishResponse(new SvcMgrUnavailableLocalServiceResponse(request));
        }

        private void Handle(SvcMgrStartServicesBroadcast message)
        {
            // A message that is not for all nodes but has a null node list is still accepted.
            if (!message.AllNodes && message.NodeNames != null &&
                !message.NodeNames.Contains(ManagedServiceBase.NodeName))
            {
                return;
            }

            // Clearing the stops lets the next snapshot fill back up to DefaultInstanceCount. In
            // Auto mode this alone launches nothing, because the snapshot handler returns while
            // the extra count is zero.
            if (message.AllServices)
            {
                _explicitStopsRequested = 0;
                _serviceStateTracker.Tell(new ServiceStateTracker.RequestSnapshotUpdate());
            }
            else
            {
                foreach (var serviceId in message.ServiceNames)
                {
                    // A bare service name is accepted only by the default group; other groups must
                    // be named as "service.group", and both parts must match this service and
                    // group.
                    if (!serviceId.Contains("."))
                    {
                        // this is a name (no service group specified)
                        if (serviceId != _myName)
                        {
                            continue;
                        }
                        // it's my name
                        // if we are not on the "default" service, this service group 
                        // must be specified by the launch message.
                        if (_myServiceGroupName != SkylineEnvironmentConstants.DefaultServiceGroupName)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // "Svc.Group" splits into two parts and is accepted only if both parts
                        // match; "Svc.A.B" gives three parts and is ignored.
                        var separated = serviceId.Split(".");
                        if (separated.Length != 2 || separated[0] != _myName || separated[1] != _myServiceGroupName)
                        {
                            // a wrong named service is contained in the start message, ignore it
                            continue;
                        }
                    }
                    // this is my name
                    if (message.InstanceCount != 0)
                    {
                        _extraInstancesToStart = message.InstanceCount;
                        _explicitStopsRequested = Math.Max(0, _explicitStopsRequested - message.InstanceCount);
                         _serviceStateTracker.Tell(new ServiceStateTracker.RequestSnapshotUpdate());
                    }
                    else
                    {
                        // Only Auto groups get an extra count here; other modes depend on the
                        // stops being cleared so that the count falls below the default.
                        if (_serviceGroup.StartMode == ServiceStartMode.Auto)
                        {
                            _extraInstancesToStart = _serviceGroup.DefaultInstanceCount;
                        }
                        _explicitStopsRequested = 0;
                        _serviceStateTracker.Tell(new ServiceStateTracker.RequestSnapshotUpdate());
                        // the outstanding launches will get reconciled when the snapshot is returned
                    }
                }
            }
        }

        /// <summary>
        /// The placeholder is reset to WAITING_FOR_LAUNCH with the requested launch state and is
        /// not added again, because it is already listed and already known to the tracker.
        /// </summary>
        private ServiceInstance NextServiceInstance(LaunchState launchState)
        {
            if (_firstInstance != null)
            {
                var result = _firstInstance;
                _firstInstance = null;
                result.LaunchState = launchState;
                result.ServiceState = ServiceState.WAITING_FOR_LAUNCH;
                return result;
            }
            // only instances we control create this ...
            var serviceInstance = new ServiceInstance
            {
                Name = _myName,
                ServiceGroupName = _serviceGroup.Name,
                Version = _descriptor.Version,
                NodeName = ManagedServiceBase.NodeName,
                ServiceDescriptor = _descriptor,
                IsLocal = true,
                ServiceState = ServiceState.WAITING_FOR_LAUNCH,
                LaunchState = launchState
            };
           // A new instance is tracked here and announced to the tracker before the caller sends
           // any launch request.
           _instancesOfMyServiceGroup.Add(serviceInstance);
            _serviceStateTracker.Tell(new ServiceStateTracker.AddLocalServiceInstance(serviceInstance));

           return serviceInstance;
        }

        /// <summary>
        /// A dependency counts as met when any snapshot element that satisfies it for this node is
        /// IDLE. Example: dependencies A and B, with A having an IDLE provider and B none, gives
        /// false. Results are keyed by dependency name, so two dependencies with the same name
        /// leave only the later result.
        /// </summary>
        private bool MyDependenciesSatisfied(ServiceStateTracker.SnapshotUpdate update)
        {
            var depsToMatch = new Dictionary<string, bool>();
            _myDependencies.ForEach(dependency =>
            {
                // first set it to false
                depsToMatch[dependency.Name] = false;
                // now find if any instances satisfy the dependency:
                if (update.CurrentSnapshot.Where(
                    element => ServiceInstance.SatisfiesDependency(element,dependency,ManagedServiceBase.NodeName)).Any(element => element.ServiceState == ServiceState.IDLE))
                {
                    depsToMatch[dependency.Name] = true;
                    return;
                }
                if (update.CurrentSnapshot.Where(element => ServiceInstance.SatisfiesDependency(element, dependency,ManagedServiceBase.NodeName)).Any(element => element.ServiceState == ServiceState.IDLE))
                {
                    depsToMatch[dependency.Name] = true;
                }
            });
            if (depsToMatch.Any())
            {
                // all dependencies are satisfied
                return depsToMatch.All(value => value.Value);
            }
            // With no dependencies the check passes.
            return true;
        }

        /// <summary>
        /// When this message is received, ShutdownServices runs.
        /// </summary>
        public class Shutdown
        {
        }
    }
}
