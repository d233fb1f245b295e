/*
 * Starts a manager with the built-in services and waits until Configuration reports IDLE. It then
 * asks over the bus for the actor tree and checks that the reply names this node and lists each
 * path once, in sorted order, including a launcher actor named after Configuration's ServiceGuid.
 */
using System.Linq;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class ActorTreeTests
   {
      [Fact]
      public void ActorTreeAnswersTheSortedPathsOfTheRunningActors()
      {
         using var manager = new ManagerProcess().InstallBuiltIns().Start();
         Assert.True(ManagerProcess.WaitUntil(() => Bus.States(manager, manager.NodeName, "Configuration").Contains("IDLE")));
         var guid = (string)Bus.Snapshot(manager).Single(i => (string)i["Name"] == "Configuration")["ServiceGuid"];

         var reply = Bus.Reply(manager, "SvcMgrGetActorTreeRequest");
         var paths = reply["ActorPaths"].Select(p => (string)p).ToList();

         Assert.Equal(manager.NodeName, (string)reply["NodeName"]);
         Assert.Equal(paths.OrderBy(p => p).ToList(), paths);
         Assert.Equal(paths.Count, paths.Distinct().Count());
         const string root = "akka://SkylineServiceManager/user/ServiceManager";
         // The fixed paths need only be among those answered; the tree may hold further actors.
         Assert.Subset(paths.ToHashSet(), new[] { root, root + "/ServiceManagerShell", root + "/ServiceStateTracker", root + "/ServiceManagersTracker",
            root + "/Services/TraceLogger/Default", root + "/Services/Configuration/Default", root + "/ServiceLauncher/" + guid,
            root + "/DescriptorFileCoordinator/RuntimeDescriptorFileProcessor/DescriptorFileLoader" }.ToHashSet());
      }
   }
}
