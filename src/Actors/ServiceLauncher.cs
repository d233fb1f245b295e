/*
 * Runs an Akka actor that starts or attaches to services by creating one child SkylineLauncher per
 * service guid, watching it, and keeping a guid-to-child map. Stop and unavailable requests are
 * routed to the child registered for that guid. Launch results and stop notifications are logged,
 * shown on the net console, and passed on to the service actor addressed by name and group.
 * Terminated messages clean up the map. A stop request only reaches a launcher after a launch or
 * attach request for the same guid has created it; otherwise the request is dropped.
 */
using Akka.Actor;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.ServiceManager.Helpers;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
    /// <summary>
    /// Initiates Skyline Services per the Instance Guid assigned by the Service Management Infrastructure 
    /// module. Returns information including the processid of the launched/attached executable along
    /// with controlling messages for start, stop, attach, etc.
    /// </summary>
    public class ServiceLauncher : AkkaUtilities.SkylineReceiveActor
    {
        public static readonly string ModuleName = "ServiceLauncher";

        /// <summary>
        /// Carries the instance to stop and a kill flag; the registry only routes it by the
        /// instance's guid and does not read the flag.
        /// </summary>
        public class StopServiceRequest
        {
            public ServiceInstanceBase Instance { get; private set; }
            public bool Kill { get; private set; }

            public StopServiceRequest(ServiceInstanceBase instance, bool kill)
            {
                Instance = instance;
                Kill = kill;
            }
        }

        public class LaunchServiceRequest
        {
            public ServiceLaunchable Instance { get; private set; }

            public LaunchServiceRequest(ServiceLaunchable instance)
            {
                Instance = instance;
            }
        }

        public class AttachToServiceRequest
        {
            public ServiceLaunchable Instance { get; private set; }

            public AttachToServiceRequest(ServiceLaunchable instance)
            {
                Instance = instance;
            }
        }

        /// <summary>
        /// Raised with the service's name, group and guid so that Handle can build the service
        /// actor path; StopRequested is passed along untouched.
        /// </summary>
        public class ServiceHasStoppedNotification
        {
            public string ServiceName { get; private set; }
            public string ServiceGroupName { get; private set; }
            public string ServiceGuid { get; private set; }
            public bool StopRequested { get; private set; }

            public ServiceHasStoppedNotification(string serviceName, string serviceGroupName, string serviceGuid, bool stopRequested)
            {
                ServiceName = serviceName;
                ServiceGroupName = serviceGroupName;
                ServiceGuid = serviceGuid;
                StopRequested = stopRequested;
            }
        }

        public class ServiceUnavailableRequest
        {
            public ServiceInstanceBase Instance { get; private set; }

            public ServiceUnavailableRequest(ServiceInstanceBase instance)
            {
                Instance = instance;
            }
        }

        public enum LaunchType
        {
            Launch,
            Attach,
        }

        /// <summary>
        /// Immutable outcome of a launch or attach; its name and group select the service actor
        /// that receives it, and it is delivered there on failure as well as on success.
        /// </summary>
        public class LaunchResult
        {
            public bool Success { get; private set; }
            public LaunchType LaunchType { get; private set; }
            public string ServiceName { get; private set; }
            public string ServiceGroupName { get; private set; }
            public string ServiceGuid { get; private set; }
            public int ProcessId { get; private set; }
            public string ErrorMessage { get; private set; }

            public LaunchResult(bool success, LaunchType launchType, string serviceName, string serviceGroupName, string serviceGuid, int processId, string errorMessage)
            {
                Success = success;
                LaunchType = launchType;
                ServiceName = serviceName;
                ServiceGroupName = serviceGroupName;
                ServiceGuid = serviceGuid;
                ProcessId = processId;
                ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Maps each service guid to the child launcher created for it; entries are added on launch
        /// or attach and removed only when that child's Terminated message arrives.
        /// </summary>
        private readonly Dictionary<string, IActorRef> _specificLaunchersByServiceGuid;

        public ServiceLauncher() : base(ModuleName)
        {
            _specificLaunchersByServiceGuid = new Dictionary<string, IActorRef>();

            // Launch and attach share one path, differing only in the attachOnly flag handed to
            // the child.
            Receive<LaunchServiceRequest>(m => LaunchOrAttachToService(m.Instance, false));
            Receive<AttachToServiceRequest>(m => LaunchOrAttachToService(m.Instance, true));
            Receive<LaunchResult>((m) => Handle(m));
            Receive<ServiceHasStoppedNotification>((m) => Handle(m));
            Receive<Terminated>(m => Handle(m));
            Receive<StopServiceRequest>(m => Handle(m));
            Receive<ServiceUnavailableRequest>(m => Handle(m));
        }

        private void LaunchOrAttachToService(ServiceLaunchable launchable, bool attachOnly)
        {
            TraceLogger.Log(TraceInfo, "LaunchOrAttachToService Service={0}, Action={1}", launchable.Name, attachOnly ? "Attach" : "Launch");
            CreateSkylineLauncher(launchable, attachOnly);
        }

        private void CreateSkylineLauncher(ServiceLaunchable launchable, bool attachOnly)
        {
            // The child is named by the service guid, so a second request for a guid whose child
            // is still alive fails here because child names must be unique. Each child receives
            // this actor's reference as its first argument.
            var serviceLauncher = Context.ActorOf(Props.Create<SkylineLauncher>(() => new SkylineLauncher(Self, launchable, attachOnly)), launchable.ServiceGuid);
            // Dictionary.Add throws on a duplicate key, which keeps the map at one launcher per
            // guid.
            _specificLaunchersByServiceGuid.Add(launchable.ServiceGuid, serviceLauncher);

            // Watch the service launcher so that we receive a Terminated message should the launcher abnormally terminate.
            Context.Watch(serviceLauncher);
        }

        /// <summary>
        /// Removes Skyline launchers from our collection when their actor is terminated
        /// </summary>
        private void Handle(Terminated msg)
        {
            // The map is keyed by guid, so the terminated child is found by scanning values.
            // ToList materialises the keys first, because removing entries while enumerating the
            // dictionary would throw.
            _specificLaunchersByServiceGuid
                .Where(kvp => kvp.Value.Equals(msg.ActorRef))
                .Select(kvp => kvp.Key)
                .ToList()
                .ForEach(key => _specificLaunchersByServiceGuid.Remove(key));
        }

        private void Handle(LaunchResult response)
        {
            if (response.Success)
            {
                // For example, name "Foo" with group "Bar" gives "Foo.Bar". A null, empty or
                // default group leaves just "Foo".
                var nameDotGroup = response.ServiceName;
                if (!string.IsNullOrEmpty(response.ServiceGroupName) && response.ServiceGroupName != SkylineUtilities.SkylineEnvironmentConstants.DefaultServiceGroupName)
                {
                    nameDotGroup = $"{nameDotGroup}.{response.ServiceGroupName}";
                }
                TraceLogger.Log(TraceInfo, "{0} {1} successfully", nameDotGroup, response.LaunchType == LaunchType.Launch ? "launched" : "attached");
                // {0,-7} left-aligns the PID in seven columns, so PID 42 prints as "PID 42     "
                // before the node name, keeping console lines aligned.
                ServiceManager.NetConsoleDisplay.Tell(string.Format("PID {0,-7} {1} - {2} {3}", response.ProcessId, SkylineUtilities.ManagedServiceBase.NodeName, nameDotGroup, response.LaunchType == LaunchType.Launch ? "launched" : "attached"));
            }
            else
            {
                TraceLogger.Error("{0} failed for service '{1} - {2}' / '{3}'. Error: {4}",
                                           response.LaunchType == LaunchType.Launch ? "Launch" : "Attach",
                                           SkylineUtilities.ManagedServiceBase.NodeName,
                                           response.ServiceName,
                                           response.ServiceGuid,
                                           response.ErrorMessage);
                // On failure only the raw error text goes to the console; the log entry above
                // carries the node, name and guid.
                ServiceManager.NetConsoleDisplay.Tell(response.ErrorMessage);
            }

            // The path uses the raw group name, not the dotted display name. An ActorSelection
            // with no matching actor sends the message to dead letters.
            Context.ActorSelection(ActorMetadata.Combine(ActorPaths.Services.Path, response.ServiceName, response.ServiceGroupName)).Tell(response);
        }

        private void Handle(ServiceHasStoppedNotification notification)
        {
            TraceLogger.Log(TraceInfo, "{0} / {1} has stopped", notification.ServiceName, notification.ServiceGuid);
            // The notification is relayed unchanged, so the service actor sees whether the stop
            // was requested.
            Context.ActorSelection(ActorMetadata.Combine(ActorPaths.Services.Path, notification.ServiceName, notification.ServiceGroupName)).Tell(notification);
        }

        private void Handle(StopServiceRequest request)
        {
            IActorRef specificLauncher;
            // A guid with no live launcher silently drops the request. Forward keeps the original
            // sender, so the child can reply directly to the requester.
            if(_specificLaunchersByServiceGuid.TryGetValue(request.Instance.ServiceGuid, out specificLauncher))
            {
                specificLauncher.Forward(request);
            }
        }

        private void Handle(ServiceUnavailableRequest request)
        {
            IActorRef specificLauncher;
            // Uses the same routing as stop requests: if no launcher exists for the guid, nothing
            // is sent.
            if (_specificLaunchersByServiceGuid.TryGetValue(request.Instance.ServiceGuid, out specificLauncher))
            {
                specificLauncher.Forward(request);
            }
        }
    }
}
