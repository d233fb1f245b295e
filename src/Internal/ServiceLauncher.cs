/*
 * Keeps one Pod per service instance, keyed by service GUID, and guards that map and the set of
 * blocked stop requests with a single lock. Launch and attach create a Pod and register it,
 * resetting the no-services event when the first pod appears, then start or attach outside the
 * lock. A stop whose listed dependencies still have pods is parked; RemoveProcess drops a pod,
 * sets the event when none remain, and hands on any parked stop whose last outstanding dependency
 * just went away. Launch results and stop notifications are logged and forwarded to the service
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Akka.Actor;
using NationalInstruments.MessageBus;
using NationalInstruments.Skyline.ServiceManager.Actors;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.ServiceManager.Messages;
using NationalInstruments.Skyline.ServiceManager.Utilities;
using NationalInstruments.Skyline.SkylineDataObjects.Services.ServiceManager;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
   /// <summary>
   /// This class supports launching a service.
   /// </summary>
   public class ServiceLauncher : MessageManagerBase, IServiceLauncher
   {
      /// <summary>
      /// Name passed to the base constructor for this module.
      /// </summary>
      public static readonly string ModuleName = "ServiceLauncher";

      [SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      public class StopServiceRequest
      {
         public ServiceInstanceBase Instance { get; private set; }
         public bool Kill { get; private set; }
         /// <summary>
         /// May be null, which StopService treats the same as an empty list.
         /// </summary>
         public List<ServiceInstanceBase> Dependencies { get; private set; }

         public StopServiceRequest(ServiceInstanceBase instance, List<ServiceInstanceBase> dependencies, bool kill)
         {
            Instance = instance;
            Dependencies = dependencies;
            Kill = kill;
         }
      }

      [SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      public class ServiceHasStoppedNotification
      {
         public string ServiceName { get; private set; }
         public string ServiceGroupName { get; private set; }
         public string ServiceGuid { get; private set; }
         public LaunchType LaunchType { get; private set; }
         public bool StopRequested { get; private set; }
         public ServiceHasStoppedNotification(string serviceName, string serviceGroupName, string serviceGuid, LaunchType launchType, bool stopRequested)
         {
            ServiceName = serviceName;
            ServiceGroupName = serviceGroupName;
            ServiceGuid = serviceGuid;
            LaunchType = launchType;
            StopRequested = stopRequested;
         }
      }

      /// <summary>
      /// Chooses the wording in NotifyLaunchResult ("launched"/"attached" and "Launch"/"Attach").
      /// </summary>
      public enum LaunchType
      {
         Launch,
         Attach
      }

      [SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      public class LaunchResult : IEquatable<LaunchResult>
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

         /// <summary>
         /// Compares every field except ErrorMessage, so two failures that differ only in their
         /// error text are equal.
         /// </summary>
         public bool Equals(LaunchResult other)
         {
            if (ReferenceEquals(other, this))
            {
               return true;
            }
            return other != null &&
                   Success == other.Success &&
                   LaunchType == other.LaunchType &&
                   ServiceName == other.ServiceName &&
                   ServiceGroupName == other.ServiceGroupName &&
                   ServiceGuid == other.ServiceGuid &&
                   ProcessId == other.ProcessId;
         }

         public override bool Equals(object obj)
         {
            // The as cast yields null for null or for any other type, so Equals(object) returns
            // false for them.
            var result = obj as LaunchResult;

            return result != null && Equals(result);
         }

         public override int GetHashCode()
         {
            // Combines the same fields that Equals compares, leaving out ErrorMessage, so equal
            // results hash alike; the default string comparer hashes a null name as 0.
            var hashCode = 1265308361;
            hashCode = hashCode * -1521134295 + Success.GetHashCode();
            hashCode = hashCode * -1521134295 + LaunchType.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ServiceName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ServiceGroupName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ServiceGuid);
            hashCode = hashCode * -1521134295 + ProcessId.GetHashCode();
            return hashCode;
         }
      }

      // Inner class that supports handling a stop when the stop has been blocked by a dependency
      private class BlockedStopServiceRequest
      {
         public StopServiceRequest Request { get; private set; }
         /// <summary>
         /// Shrinks as RemoveProcess sees each dependency's pod go away; an empty set means the
         /// parked stop can be issued.
         /// </summary>
         public HashSet<string> DependencyGuids { get; private set; } // Still need to stop

         public BlockedStopServiceRequest(StopServiceRequest request, HashSet<string> dependencyGuids)
         {
            Request = request;
            DependencyGuids = dependencyGuids;
         }
      }

      private readonly ServiceManager _serviceManager;
      /// <summary>
      /// Holds one pod per service GUID; CreateSkylineLauncher uses Add, so a second pod for a GUID
      /// already present throws.
      /// </summary>
      private readonly Dictionary<string, Pod> _podsByServiceGuid;
      /// <summary>
      /// Keyed by the GUID of the service waiting to stop; a later blocked stop for the same GUID
      /// replaces the earlier one.
      /// </summary>
      private readonly Dictionary<string, BlockedStopServiceRequest> _blockedStopRequestsByGuid;
      /// <summary>
      /// Reset while at least one pod is registered and set when the last one is removed.
      /// </summary>
      private readonly ManualResetEventSlim _noServicesRunningEvent;
      private readonly bool _impersonate;
      /// <summary>
      /// Guards both dictionaries; every read or write of them happens under this lock.
      /// </summary>
      private readonly object _lock;

      /// <summary>
      /// Constructor for a service launcher object
      /// </summary>
      public ServiceLauncher(ServiceManager serviceManager, ManualResetEventSlim noServicesRunningEvent, bool impersonate) : base(ModuleName)
      {
         _serviceManager = serviceManager;
         _podsByServiceGuid = new Dictionary<string, Pod>();
         _blockedStopRequestsByGuid = new Dictionary<string, BlockedStopServiceRequest>();
         _noServicesRunningEvent = noServicesRunningEvent;
         _impersonate = impersonate;
         _lock = new object();
      }

      public void LaunchService(ServiceLaunchable launchable)
      {
         TraceLogger.Log(TraceInfo, "LaunchService Service={0}", launchable.Name);
         // false selects a new process launch rather than an attach.
         CreateSkylineLauncher(launchable, false);
      }

      public void AttachToService(ServiceLaunchable launchable)
      {
         TraceLogger.Log(TraceInfo, "AttachToService Service={0}", launchable.Name);
         // true makes the pod attach to launchable.ProcessId instead of starting a process.
         CreateSkylineLauncher(launchable, true);
      }

      /// <summary>
      /// A request for a GUID with no registered pod is dropped without any log or error.
      /// </summary>
      public void StopService(StopServiceRequest request)
      {
         Pod pod = null;
         lock (_lock)
         {
            if (_podsByServiceGuid.TryGetValue(request.Instance.ServiceGuid, out var value))
            {
               var guidsToCheckFor = new HashSet<string>();
               if (request.Dependencies != null)
               {
                  // Check whether any dependencies are still running
                  foreach (var dep in request.Dependencies)
                  {
                     // Only dependencies that still have a pod block the stop. Example:
                     // dependencies A and B, only B running, gives the set {B}, so the stop waits
                     // for RemoveProcess(B).
                     if (_podsByServiceGuid.ContainsKey(dep.ServiceGuid))
                     {
                        guidsToCheckFor.Add(dep.ServiceGuid);
                     }
                  }
               }

               if (guidsToCheckFor.Count == 0)
               {
                  // Issue the stop command outside the lock
                  pod = value;
               }
               else
               {
                  // Stop will be finished once all dependencies have stopped
                  _blockedStopRequestsByGuid[request.Instance.ServiceGuid] = new BlockedStopServiceRequest(request, guidsToCheckFor);
               }
            }
         }

         // Runs outside the lock; pod stays null when the service is unknown or the stop was
         // parked.
         pod?.StopService(request);
      }

      private void CreateSkylineLauncher(ServiceLaunchable launchable, bool attachOnly)
      {
         // The pod is built before the lock is taken and receives this launcher as its owner.
         var pod = new Pod(this, launchable, Pod.BuildActor(), new ProcessFactory(), _impersonate);
         lock (_lock)
         {
            _podsByServiceGuid.Add(launchable.ServiceGuid, pod);
            // A count of 1 right after Add means the map just went from empty to non-empty, so the
            // event is reset only on that change.
            if (_podsByServiceGuid.Count == 1)
            {
               _noServicesRunningEvent.Reset();
            }
         }
         // Launch or attach runs outside the lock, after the pod is already registered.
         if (attachOnly)
         {
            pod.Attach(launchable.ProcessId);
         }
         else
         {
            pod.Launch();
         }
      }

      /// <summary>
      /// Calling this for a GUID already removed, or never added, returns at once with no effect.
      /// </summary>
      public void RemoveProcess(string serviceGuid)
      {
         lock (_lock)
         {
            // If the pod has already been removed, there is nothing to do
            var hasRemoved = _podsByServiceGuid.Remove(serviceGuid);
            if (!hasRemoved)
            {
               return;
            }

            // Emit when there are no more pods
            if (_podsByServiceGuid.Count == 0)
            {
               _noServicesRunningEvent.Set();
            }

            // Check for any pods blocked on this service being stopped
            var guidKeysToRemove = new List<string>();
            var requestsToStop = new List<StopServiceRequest>();
            foreach (var blockedStopRequestKvp in _blockedStopRequestsByGuid)
            {
               var blockedStopRequest = blockedStopRequestKvp.Value;
               // Remove is true only when this GUID was still pending, so a request is released
               // once, on the removal that empties its set. Example: pending {A, B}; removing A
               // leaves {B}; removing B empties it and queues the stop.
               if (blockedStopRequest.DependencyGuids.Remove(serviceGuid) && blockedStopRequest.DependencyGuids.Count == 0)
               {
                  requestsToStop.Add(blockedStopRequest.Request);
                  guidKeysToRemove.Add(blockedStopRequestKvp.Key);
               }
            }

            // Keys are removed after the loop because changing a dictionary while enumerating it
            // throws.
            guidKeysToRemove.ForEach(key => _blockedStopRequestsByGuid.Remove(key));

            requestsToStop.ForEach(request =>
            {
               // Released stops go to the service manager's StopServiceInBackground, called while
               // the lock is still held.
               _serviceManager.StopServiceInBackground(request);
            });
         }
      }

      /// <summary>
      /// Notification of the result of launching or attaching to a service.
      /// </summary>
      /// <param name="response">response from service manager child actor that launched the service</param>
      [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      public void NotifyLaunchResult(LaunchResult response)
      {
         lock (_lock)
         {
            if (response.Success)
            {
               // Example: service "Foo" in group "G" shows as "Foo.G"; an empty group or the
               // default group leaves "Foo".
               var serviceDisplayName = response.ServiceName;
               // Append the group name to the end if we are not in the default group
               if (!string.IsNullOrEmpty(response.ServiceGroupName) && response.ServiceGroupName != SkylineEnvironmentConstants.DefaultServiceGroupName)
               {
                  serviceDisplayName = serviceDisplayName + "." + response.ServiceGroupName;
               }
               TraceLogger.Log(TraceInfo, "{0} {1} successfully", serviceDisplayName, response.LaunchType == LaunchType.Launch ? "launched" : "attached");
               // {0,-7} left-aligns the PID in seven characters, so PID 42 gives "PID 42      node
               // - Foo launched" with aligned columns.
               MessageRouter.NetConsoleDisplay.Tell(string.Format("PID {0,-7} {1} - {2} {3}", response.ProcessId, ManagedServiceBase.NodeName, serviceDisplayName, response.LaunchType == LaunchType.Launch ? "launched" : "attached"));
            }
            else
            {
               var launchOrAttach = response.LaunchType == LaunchType.Launch ? "Launch" : "Attach";
               // The failure text carries the node name, service name, GUID and the pod's error
               // message.
               var message = launchOrAttach + " failed for service '" + ManagedServiceBase.NodeName + " - " + response.ServiceName + "' / '" + response.ServiceGuid + "'. Error: " + response.ErrorMessage;
               MessageRouter.NetConsoleDisplay.Tell(message);
               //Make sure launch failure is always output to traces.
               TraceLogger.Error(message);
            }
         }

         // Forwarded outside the lock, for successful and failed results alike.
         _serviceManager.NotifyGroupLaunchResult(response);
      }

      public void NotifyServiceStopped(ServiceHasStoppedNotification notification)
      {
         // Takes no lock and leaves the pod map as it is; pods are dropped only through
         // RemoveProcess.
         TraceLogger.Log(TraceInfo, "{0} / {1} has stopped", notification.ServiceName, notification.ServiceGuid);
         _serviceManager.NotifyGroupServiceHasStopped(notification);
      }

      /// <summary>
      /// An unknown GUID is ignored; for a known one the pod's handler runs while the lock is held.
      /// </summary>
      public void NotifyServiceUnavailable(ServiceInstanceBase instance)
      {
         lock (_lock)
         {
            // Give the pod an opportunity to clean up after itself in response to its dependency going down
            if (_podsByServiceGuid.TryGetValue(instance.ServiceGuid, out var pod))
            {
               pod.HandleServiceUnavailable();
            }
         }
      }
   }
}
