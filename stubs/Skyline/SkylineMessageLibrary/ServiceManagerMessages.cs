// Stand-in for the maker's message library (not served by any registry): the requests, responses
// and broadcasts that the service manager handles, and their conversions from a received message.
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
   public class SvcMgrSendServiceStatusRequestBroadcast : BroadcastMessage
   {
   }

   public class SvcMgrHeartbeatBroadcast : BroadcastMessage
   {
      public SvcMgrHeartbeatBroadcast(string nodeName)
      {
         NodeName = nodeName;
      }

      public string NodeName { get; set; }
   }

   public class SvcMgrReportServicesRequestBroadcast : BroadcastMessage
   {
      public SvcMgrReportServicesRequestBroadcast(string requestingNodeName)
      {
         RequestingNodeName = requestingNodeName;
      }

      public string RequestingNodeName { get; set; }
   }

   public class SvcMgrReportServicesResponseBroadcast : BroadcastMessage
   {
      public SvcMgrReportServicesResponseBroadcast(string nodeName, List<ServiceInstanceBase> services)
      {
         NodeName = nodeName;
         Services = services;
      }

      public string NodeName { get; set; }
      public List<ServiceInstanceBase> Services { get; set; }
   }

   public class SvcMgrPurgeStoppedServicesRequestBroadcast : BroadcastMessage
   {
   }

   public class SvcMgrStopMultipleServicesBroadcast : BroadcastMessage
   {
      /// <summary>"name" or "name.group"; empty for all services.</summary>
      public string ServiceName { get; set; }

      /// <summary>Empty for every node.</summary>
      public string NodeName { get; set; }

      public bool Kill { get; set; }
   }

   public class SvcMgrStartServicesBroadcast : BroadcastMessage
   {
      public bool AllNodes { get; set; }
      public List<string> NodeNames { get; set; }
      public bool AllServices { get; set; }

      /// <summary>"name" or "name.group".</summary>
      public List<string> ServiceNames { get; set; }

      public int InstanceCount { get; set; }
   }

   public class SvcMgrStopOneServiceRoutedMessage : RoutedMessage
   {
      /// <summary>0 to look the instance up by ServiceGuid.</summary>
      public int ProcessId { get; set; }

      public string ServiceGuid { get; set; }
      public bool Kill { get; set; }
   }

   public class SvcMgrRegisterLocalServiceRoutedMessage : RoutedMessage
   {
      public string ServiceName { get; set; }
      public string ServiceGroupName { get; set; }
      public string ServiceGuid { get; set; }
      public int ProcessId { get; set; }
      public string ReplyToQueue { get; set; }
   }

   public class SvcMgrGetActorTreeRequest : RequestMessage
   {
   }

   public class SvcMgrGetActorTreeResponse : ResponseMessage
   {
      public SvcMgrGetActorTreeResponse(RequestMessage request, string nodeName, List<string> actorPaths) : base(request)
      {
         NodeName = nodeName;
         ActorPaths = actorPaths;
      }

      public string NodeName { get; set; }
      public List<string> ActorPaths { get; set; }
   }

   public class SvcMgrGetServiceGroupsRequest : RequestMessage
   {
      public string ServiceName { get; set; }
   }

   public class SvcMgrGetServiceGroupsResponse : ResponseMessage
   {
      public SvcMgrGetServiceGroupsResponse(RequestMessage request, Error error) : base(request, error)
      {
      }

      public SvcMgrGetServiceGroupsResponse(RequestMessage request, List<ServiceGroup> serviceGroups) : base(request)
      {
         ServiceGroups = serviceGroups;
      }

      public List<ServiceGroup> ServiceGroups { get; set; }
   }

   public class SvcMgrUpdateServiceGroupRequest : RequestMessage
   {
      public string ServiceName { get; set; }
      public ServiceGroup Group { get; set; }
   }

   public class SvcMgrUpdateServiceGroupResponse : ResponseMessage
   {
      public SvcMgrUpdateServiceGroupResponse(RequestMessage request, Error error = null) : base(request, error)
      {
      }
   }

   public class SvcMgrGetServiceInfoSnapshotRequest : RequestMessage
   {
   }

   public class SvcMgrGetServiceInfoSnapshotResponse : ResponseMessage
   {
      public SvcMgrGetServiceInfoSnapshotResponse(RequestMessage request, List<ServiceInstanceBase> services) : base(request)
      {
         Services = services;
      }

      public List<ServiceInstanceBase> Services { get; set; }
   }

   public class SvcMgrRunningServiceManagersRequest : RequestMessage
   {
   }

   public class SvcMgrRunningServiceManagersResponse : ResponseMessage
   {
      public SvcMgrRunningServiceManagersResponse(RequestMessage request, List<NodeStatusRecord> serviceManagers) : base(request)
      {
         ServiceManagers = serviceManagers;
      }

      public List<NodeStatusRecord> ServiceManagers { get; set; }
   }

   public class SvcMgrUnavailableLocalServiceRequest : RequestMessage
   {
      public string ServiceName { get; set; }
      public string ServiceGroupName { get; set; }
      public string ServiceGuid { get; set; }
   }

   public class SvcMgrUnavailableLocalServiceResponse : ResponseMessage
   {
      public SvcMgrUnavailableLocalServiceResponse(RequestMessage request) : base(request)
      {
      }
   }

   public static class ServiceManagerMessageExtensions
   {
      public static SvcMgrHeartbeatBroadcast ToSvcMgrHeartbeatBroadcast(this GenericMessage message) => message.To<SvcMgrHeartbeatBroadcast>();
      public static SvcMgrReportServicesRequestBroadcast ToSvcMgrReportServicesRequestBroadcast(this GenericMessage message) => message.To<SvcMgrReportServicesRequestBroadcast>();
      public static SvcMgrReportServicesResponseBroadcast ToSvcMgrReportServicesResponseBroadcast(this GenericMessage message) => message.To<SvcMgrReportServicesResponseBroadcast>();
      public static SvcMgrStopMultipleServicesBroadcast ToSvcMgrStopMultipleServicesBroadcast(this GenericMessage message) => message.To<SvcMgrStopMultipleServicesBroadcast>();
      public static SvcMgrStartServicesBroadcast ToSvcMgrStartServicesBroadcast(this GenericMessage message) => message.To<SvcMgrStartServicesBroadcast>();
      public static SvcMgrStopOneServiceRoutedMessage ToSvcMgrStopOneServiceRoutedMessage(this GenericMessage message) => message.To<SvcMgrStopOneServiceRoutedMessage>();
      public static SvcMgrRegisterLocalServiceRoutedMessage ToSvcMgrRegisterLocalServiceRoutedMessage(this GenericMessage message) => message.To<SvcMgrRegisterLocalServiceRoutedMessage>();
      public static SvcMgrGetActorTreeRequest ToSvcMgrGetActorTreeRequest(this GenericMessage message) => message.To<SvcMgrGetActorTreeRequest>();
      public static SvcMgrGetServiceGroupsRequest ToSvcMgrGetServiceGroupsRequest(this GenericMessage message) => message.To<SvcMgrGetServiceGroupsRequest>();
      public static SvcMgrUpdateServiceGroupRequest ToSvcMgrUpdateServiceGroupRequest(this GenericMessage message) => message.To<SvcMgrUpdateServiceGroupRequest>();
      public static SvcMgrGetServiceInfoSnapshotRequest ToSvcMgrGetServiceInfoSnapshotRequest(this GenericMessage message) => message.To<SvcMgrGetServiceInfoSnapshotRequest>();
      public static SvcMgrRunningServiceManagersRequest ToSvcMgrRunningServiceManagersRequest(this GenericMessage message) => message.To<SvcMgrRunningServiceManagersRequest>();
      public static SvcMgrUnavailableLocalServiceRequest ToSvcMgrUnavailableLocalServiceRequest(this GenericMessage message) => message.To<SvcMgrUnavailableLocalServiceRequest>();
   }
}
