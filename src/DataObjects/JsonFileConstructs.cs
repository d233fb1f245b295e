using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using System;

namespace NationalInstruments.Skyline.ServiceManager.DataObjects
{
   public class ServiceInstance : ServiceInstanceBase
   {
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      public ServiceInstance()
      {
         // Gives every new instance a unique identifier unless one is already set; "D" gives
         // hyphenated form without braces.
         if (ServiceGuid == null)
         {
            ServiceGuid = Guid.NewGuid().ToString("D");
         }
      }

      [Newtonsoft.Json.JsonProperty("isLocal")]
      public bool IsLocal { get; set; }

      [Newtonsoft.Json.JsonProperty("launchState")]
      public LaunchState LaunchState { get; set; }

      /// <summary>
      /// Copies only the fields needed for display and leaves out local and launch state.
      /// </summary>
      public ServiceLaunchable ToServiceLaunchable()
      {
         return new ServiceLaunchable()
         {
            ServiceGuid = ServiceGuid,
            Name = Name,
            ServiceGroupName = ServiceGroupName,
            ProcessId = ProcessId,
            ServiceDescriptor = ServiceDescriptor
         };
      }
                                     
      /// <summary>
      /// All three checks must pass: exact case-sensitive name, version within the range, and node
      /// only when OnSameNode is set.
      /// </summary>
      public static bool SatisfiesDependency(ServiceInstanceBase instance, Dependency dependency, string nodeName)
      {
         // Service names are case sensitive
         if (dependency.Name != instance.Name)
         {
            return false;
         }

         // Check if this instance's version is not within this dependency's semantic range requirement.
         if (!new SemanticVersioning.Range(dependency.Version, false).IsSatisfied(instance.Version, false))
         {
            return false;
         }

         // Check if on same node is required, and this instance is not on the required node
         if (dependency.OnSameNode && instance.NodeName != nodeName)
         {
            return false;
         }

         // All checks pass if it got this far
         return true;
      }
   }

   //These are a special classes to preserve the OnSameNode property when deserializing 
   //  service descriptors embedded in other JSON messages (e.g. requests and responses).
   public class Dependency : DependencyBase
   {
      public Dependency() { }
      public Dependency(DependencyBase dependencyBase)
      {
         Name = dependencyBase.Name;
         Version = dependencyBase.Version;
         OnSameNode = dependencyBase.OnSameNode;
      }
      /// <summary>
      /// Newtonsoft calls this by naming convention, so OnSameNode is written only when true and a
      /// false value is omitted.
      /// </summary>
      public bool ShouldSerializeOnSameNode()
      {
          return OnSameNode;
      }
   }

   //Remove unused fields for display
   public class ServiceLaunchable
   {
      public string ServiceGuid { get; set; }
      public string Name { get; set; }
      public string ServiceGroupName { get; set; }
      public int ProcessId { get; set; }
      public ServiceDescriptor ServiceDescriptor { get; set; }
   }
}
