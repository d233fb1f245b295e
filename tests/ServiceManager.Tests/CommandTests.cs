/*
 * Sends start and stop commands to a running manager over the bus and checks which instances
 * result. It reads Bus.Instances for the running instances of a service and Bus.Snapshot for every
 * instance the manager keeps, stopped ones included, as the Alpha counts below show. It also reads
 * the lines the manager writes to its console output. Each test waits for the initial launches
 * before sending anything. Fixed sleeps give the manager time to act on commands that must have no
 * effect, so that their absence can be checked.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class CommandTests
   {
      [Fact]
      public void StartServicesBroadcastStartsTheNamedGroupsOnTheListedNodes()
      {
         // Both of Foo's groups are Auto with one instance, and Auto groups are not launched on
         // their own, so every Foo instance here comes from a broadcast.
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Foo.json", ManagerProcess.Descriptor("Foo", "[{\"StartMode\": \"Auto\", \"DefaultInstanceCount\": 1}]"))
            .Install("Foo_group_1.json", "[{\"Name\": \"Extra\", \"StartMode\": \"Auto\", \"DefaultInstanceCount\": 1}]")
            .Start();
         // One Configuration instance shows the manager is up before any command is sent.
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Configuration").Count == 1));

         // Only another node is named, so this manager must ignore it; otherwise a Default
         // instance would appear and the check that follows would fail.
         Bus.Broadcast("SvcMgrStartServicesBroadcast", new { NodeNames = new[] { "elsewhere" }, ServiceNames = new[] { "Foo.Extra", "Foo" } });
         // "Foo.Extra" names group Extra of Foo, and InstanceCount 2 overrides the group's
         // DefaultInstanceCount of 1.
         Bus.Broadcast("SvcMgrStartServicesBroadcast", new { NodeNames = new[] { manager.NodeName }, ServiceNames = new[] { "Foo.Extra" }, InstanceCount = 2 });

         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Foo").Count(i => (string)i["ServiceGroupName"] == "Extra") == 2), manager.Output);
         Assert.DoesNotContain(Bus.Instances(manager, "Foo"), i => (string)i["ServiceGroupName"] == "Default");

         // Bar is not installed, so this starts nothing; the final total of 3 (two Extra, one
         // Default) depends on it.
         Bus.Broadcast("SvcMgrStartServicesBroadcast", new { NodeNames = new[] { manager.NodeName }, ServiceNames = new[] { "Bar.Extra" }, InstanceCount = 3 });
         // AllNodes stands in for a node list, and a bare service name starts only its default
         // group: Default gets its one instance while Extra stays at two.
         Bus.Broadcast("SvcMgrStartServicesBroadcast", new { AllNodes = true, ServiceNames = new[] { "Foo" } });
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Foo").Count(i => (string)i["ServiceGroupName"] == "Default") == 1));
         // The pause lets any unwanted launch happen before the total is counted.
         Thread.Sleep(2000);
         Assert.Equal(3, Bus.Instances(manager, "Foo").Count);
      }

      [Fact]
      public void StopOneServiceByProcessIdOrGuidStopsOrKillsItUntilAllServicesAreStartedAgain()
      {
         // Pair keeps two instances, awaited next, which are stopped in two different ways below.
         using var manager = new ManagerProcess().InstallBuiltIns().Install("Pair.json", ManagerProcess.Descriptor("Pair", ManagerProcess.Keep(2))).Start();
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Pair").Count == 2));
         var pair = Bus.Instances(manager, "Pair");

         // The routed stop is answered with a generic response whose only field, Error, is null
         // when the stop is accepted.
         Assert.Equal("{\"Error\":null}", Bus.Reply(manager, "SvcMgrStopOneServiceRoutedMessage", new { ProcessId = (int)pair[0]["ProcessId"] }).ToString(Newtonsoft.Json.Formatting.None));
         // With ProcessId left at 0 the instance is found by ServiceGuid, and Kill makes it end as
         // killed rather than stopped.
         Bus.Reply(manager, "SvcMgrStopOneServiceRoutedMessage", new { ServiceGuid = (string)pair[1]["ServiceGuid"], Kill = true });
         // A PID that no instance has is only logged as non-existent.
         Bus.Reply(manager, "SvcMgrStopOneServiceRoutedMessage", new { ProcessId = 999999 });

         Assert.True(manager.WaitFor($"Stop Request for PID {pair[0]["ProcessId"]} on node '{manager.NodeName}'"));
         Assert.True(manager.WaitFor($"Kill Request for guid {pair[1]["ServiceGuid"]} on node '{manager.NodeName}'"));
         Assert.True(manager.WaitFor($"Stop Request for non-existent PID 999999 on node '{manager.NodeName}'"));
         Assert.True(manager.WaitFor($"Service {manager.NodeName} - Pair stopped"));
         Assert.True(manager.WaitFor($"Service {manager.NodeName} - Pair killed"));
         // After the pause, no Pair instance runs, so kept instances stopped by command are not
         // launched again.
         Thread.Sleep(2000);
         Assert.Empty(Bus.Instances(manager, "Pair"));

         // AllServices with AllNodes starts every group again, bringing Pair back to two
         // instances.
         Bus.Broadcast("SvcMgrStartServicesBroadcast", new { AllServices = true, AllNodes = true });
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Pair").Count == 2));
      }

      [Fact]
      public void StopMultipleServicesStopsANameDotGroupOnTheNamedNodeAndPurgeRemovesTheStoppedOnes()
      {
         // The extra group is named "Beta.Gamma", so the command name "Alpha.Beta.Gamma" has to
         // resolve to service Alpha and group Beta.Gamma, dot included; the remaining Default
         // instance shows it did.
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Alpha.json", ManagerProcess.Descriptor("Alpha", ManagerProcess.Keep(1)))
            .Install("Alpha_group_1.json", ManagerProcess.Keep(1, "Beta.Gamma"))
            .Start();
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Alpha").Count == 2));

         // The first broadcast names another node and must be ignored; the count of exactly one
         // stop line checks this.
         Bus.Broadcast("SvcMgrStopMultipleServicesBroadcast", new { ServiceName = "Alpha.Beta.Gamma", NodeName = "elsewhere" });
         Bus.Broadcast("SvcMgrStopMultipleServicesBroadcast", new { ServiceName = "Alpha.Beta.Gamma", NodeName = manager.NodeName });

         Assert.True(manager.WaitFor($"Stop Request for Alpha.Beta.Gamma on node '{manager.NodeName}': Count = 1"));
         Assert.True(manager.WaitFor($"Service {manager.NodeName} - Alpha.Beta.Gamma stopped"));
         Assert.Equal(1, manager.Count("Stop Request for Alpha.Beta.Gamma"));
         Assert.Equal("Default", (string)Bus.Instances(manager, "Alpha").Single()["ServiceGroupName"]);
         // The stopped instance stays in the snapshot next to the running one until the purge
         // below removes it.
         Assert.Equal(2, Bus.Snapshot(manager).Count(i => (string)i["Name"] == "Alpha"));

         Bus.Broadcast("SvcMgrPurgeStoppedServicesRequestBroadcast", new { });
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Snapshot(manager).Count(i => (string)i["Name"] == "Alpha") == 1));

         // With no ServiceName, the broadcast covers all services on the node; the logged count is
         // the number of instances it acts on.
         Bus.Broadcast("SvcMgrStopMultipleServicesBroadcast", new { Kill = true, NodeName = manager.NodeName });
         Assert.True(manager.WaitFor($"Kill Request for all services on node '{manager.NodeName}': Count = 3"));
         Assert.True(manager.WaitFor($"Service {manager.NodeName} - Alpha killed"));
      }

      /// <summary>
      /// Reporting a running local instance as unavailable is answered, marks it LAUNCH_FAILED in
      /// the snapshot and drops it from the running instances. A later stop by its guid finds
      /// nothing, and exactly one "launched" line shows that the kept instance was not launched
      /// again.
      /// </summary>
      [Fact]
      public void UnavailableLocalServiceIsMarkedFailedAndAnswered()
      {
         using var manager = new ManagerProcess().InstallBuiltIns().Install("Gone.json", ManagerProcess.Descriptor("Gone", ManagerProcess.Keep(1))).Start();
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Gone").Count == 1));
         var gone = Bus.Instances(manager, "Gone").Single();

         var reply = Bus.Reply(manager, "SvcMgrUnavailableLocalServiceRequest", new { ServiceName = "Gone", ServiceGroupName = "Default", ServiceGuid = (string)gone["ServiceGuid"] });

         Assert.NotNull(reply);
         var failed = Bus.Snapshot(manager).Single(i => (string)i["Name"] == "Gone");
         Assert.Equal("LAUNCH_FAILED", (string)failed["launchState"]);
         Assert.Empty(Bus.Instances(manager, "Gone"));
         Bus.Reply(manager, "SvcMgrStopOneServiceRoutedMessage", new { ServiceGuid = (string)gone["ServiceGuid"] });
         Assert.True(manager.WaitFor($"Service {manager.NodeName} - Gone not found"));
         Assert.Equal(1, manager.Count($"{manager.NodeName} - Gone launched"));
      }
   }
}
