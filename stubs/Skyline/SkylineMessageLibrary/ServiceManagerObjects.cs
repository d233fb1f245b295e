// Stand-in for the maker's message library (not served by any registry): the service descriptor,
// its groups and dependencies, and the service instances that the service manager reports.
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
   public class ServiceDescriptor
   {
      public string Name { get; set; }
      public string Version { get; set; }
      public ServiceStartType StartType { get; set; }
      public List<DependencyBase> DependsOn { get; set; }
      public List<ServiceGroup> ServiceGroups { get; set; }
   }

   public class DependencyBase
   {
      public string Name { get; set; }

      /// <summary>A semantic version range.</summary>
      public string Version { get; set; }

      public bool OnSameNode { get; set; }
   }

   public class ServiceGroup
   {
      public string Name { get; set; }
      public ServiceStartMode StartMode { get; set; }
      public int DefaultInstanceCount { get; set; }
      public bool Singleton { get; set; }
      public Dictionary<string, string> Properties { get; set; }
      public Dictionary<string, string> EnvironmentVariables { get; set; }
   }

   public class ServiceInstanceBase
   {
      public string ServiceGuid { get; set; }
      public string Name { get; set; }
      public string ServiceGroupName { get; set; }
      public string Version { get; set; }
      public string NodeName { get; set; }
      public int ProcessId { get; set; }
      public ServiceState ServiceState { get; set; }
      public DateTime? LaunchTime { get; set; }
      public DateTime? StopTime { get; set; }
      public string ReplyToQueue { get; set; }
      public ServiceDescriptor ServiceDescriptor { get; set; }
   }

   public enum NodeStatus
   {
      Active,
      Tardy
   }

   public class NodeStatusRecord
   {
      public string NodeName { get; set; }
      public DateTime LastHeartbeatTime { get; set; }
      public NodeStatus Status { get; set; }
   }
}
