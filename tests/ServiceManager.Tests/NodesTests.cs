/*
 * Runs two managers on separate nodes, or fakes a node by broadcasting its heartbeat and service
 * report, and checks how each side reports the other's services and node status. Reports arrive
 * asynchronously, so every check polls with WaitUntil.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class NodesTests
   {
      /// <summary>
      /// Every service of a node takes this state once that node has missed heartbeats.
      /// </summary>
      private const string Lost = "RemoteNodeHeartbeatLost";

      [Fact]
      public void TwoNodesReportEachOthersServicesMeetRemoteDependenciesAndNoticeAStoppedNode()
      {
         using var a = new ManagerProcess().InstallBuiltIns().Install("NodeBase.json", ManagerProcess.Descriptor("NodeBase", ManagerProcess.Keep(1))).Start();
         // NodeUser runs on node B and needs NodeBase, which only node A runs.
         using var b = new ManagerProcess().InstallBuiltIns().Install("NodeUser.json", ManagerProcess.Descriptor("NodeUser", ManagerProcess.Keep(1),
            "[{\"Name\": \"NodeBase\", \"Version\": \"^1.0.0\", \"OnSameNode\": false}]")).Start();

         // Forty seconds, because NodeUser can start only after b learns from a that NodeBase is
         // running.
         Assert.True(ManagerProcess.WaitUntil(() => Bus.States(b, b.NodeName, "NodeUser").Contains("IDLE"), 40), b.Output);
         // Each node must list the other's service as IDLE, so the two views agree.
         Assert.True(ManagerProcess.WaitUntil(() => Bus.States(b, a.NodeName, "NodeBase").Contains("IDLE") && Bus.States(a, b.NodeName, "NodeUser").Contains("IDLE")));
         Assert.True(ManagerProcess.WaitUntil(() => new[] { a, b }.All(m => Bus.NodeStatus(m, a.NodeName) == "Active" && Bus.NodeStatus(m, b.NodeName) == "Active")));

         // A clean stop on SIGINT ends with exit code 0.
         Assert.Equal(0, a.Stop());
         Assert.True(b.WaitFor($"Warning: Node {a.NodeName} has missed heartbeats", 30), b.Output);
         // After the warning, every service b knew on a's node must be in the lost state; NotEmpty
         // keeps All from passing on an empty list.
         var remote = Bus.Snapshot(b).Where(i => (string)i["NodeName"] == a.NodeName).Select(i => (string)i["ServiceState"]).ToList();
         Assert.NotEmpty(remote);
         Assert.All(remote, state => Assert.Equal(Lost, state));
      }

      [Fact]
      public void SilentNodeTurnsTardyAfter15SecondsOnceAndActiveAgainWhenItsHeartbeatsResume()
      {
         using var manager = new ManagerProcess().InstallBuiltIns().Start();
         var node = "fake-" + Guid.NewGuid().ToString("N").Substring(0, 8);
         // A report as the fake node would send it, with one IDLE instance of FarService.
         var report = new { NodeName = node, Services = new[] { new { ServiceGuid = Guid.NewGuid().ToString(), Name = "FarService", ServiceGroupName = "Default", Version = "1.0.0", NodeName = node, ServiceState = "IDLE" } } };
         var lastHeartbeat = DateTime.UtcNow;
         // Sends a heartbeat and the report on each pass until the manager shows the node Active
         // with FarService IDLE; lastHeartbeat keeps the time of the last send.
         Assert.True(ManagerProcess.WaitUntil(() =>
         {
            lastHeartbeat = DateTime.UtcNow;
            Bus.Broadcast("SvcMgrHeartbeatBroadcast", new { NodeName = node });
            Bus.Broadcast("SvcMgrReportServicesResponseBroadcast", report);
            return Bus.NodeStatus(manager, node) == "Active" && Bus.States(manager, node, "FarService").SequenceEqual(new[] { "IDLE" });
         }));

         var warning = $"Warning: Node {node} has missed heartbeats";
         Assert.True(manager.WaitFor(warning, 30));
         // The warning must come 15 to 25 seconds after the last heartbeat, which allows for
         // polling and reporting delay.
         Assert.InRange((DateTime.UtcNow - lastHeartbeat).TotalSeconds, 15, 25);
         Assert.Equal("Tardy", Bus.NodeStatus(manager, node));
         Assert.Equal(new[] { Lost }, Bus.States(manager, node, "FarService"));
         // Six more seconds of silence must not repeat the warning.
         Thread.Sleep(6000);
         Assert.Equal(1, manager.Count(warning));

         // One heartbeat, with no new report, must restore both Active and IDLE.
         Bus.Broadcast("SvcMgrHeartbeatBroadcast", new { NodeName = node });
         Assert.True(ManagerProcess.WaitUntil(() => Bus.NodeStatus(manager, node) == "Active" && Bus.States(manager, node, "FarService").SequenceEqual(new[] { "IDLE" })));
      }
   }
}
