using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   /// <summary>Requests to one node's manager that tolerate a manager whose actors are not up yet.</summary>
   internal static class Ask
   {
      public static JObject Reply(ManagerProcess manager, string message, object body = null)
      {
         // The manager's queue exists once it prints its startup line.
         Assert.True(manager.WaitFor("starting up"));
         return Bus.Send(message, body ?? new { }, manager.NodeName, seconds: 5).FirstOrDefault();
      }

      public static List<JObject> Services(ManagerProcess manager)
      {
         return Reply(manager, "SvcMgrGetServiceInfoSnapshotRequest")?["Services"]?.Cast<JObject>().ToList() ?? new List<JObject>();
      }

      /// <summary>The state of each instance of a service that the manager reports for a node.</summary>
      public static List<string> States(ManagerProcess manager, string nodeName, string name)
      {
         return Services(manager).Where(i => (string)i["NodeName"] == nodeName && (string)i["Name"] == name).Select(i => (string)i["ServiceState"]).ToList();
      }

      public static string NodeStatus(ManagerProcess manager, string nodeName)
      {
         return (string)Reply(manager, "SvcMgrRunningServiceManagersRequest")?["ServiceManagers"]?.FirstOrDefault(r => (string)r["NodeName"] == nodeName)?["Status"];
      }
   }

   public class NodesTests
   {
      private const string Lost = "RemoteNodeHeartbeatLost";

      [Fact]
      public void TwoNodesReportEachOthersServicesMeetRemoteDependenciesAndNoticeAStoppedNode()
      {
         using var a = new ManagerProcess().InstallBuiltIns().Install("NodeBase.json", ManagerProcess.Descriptor("NodeBase", ManagerProcess.Keep(1))).Start();
         // NodeUser runs on node B and needs NodeBase, which only node A runs.
         using var b = new ManagerProcess().InstallBuiltIns().Install("NodeUser.json", ManagerProcess.Descriptor("NodeUser", ManagerProcess.Keep(1),
            "[{\"Name\": \"NodeBase\", \"Version\": \"^1.0.0\", \"OnSameNode\": false}]")).Start();

         Assert.True(ManagerProcess.WaitUntil(() => Ask.States(b, b.NodeName, "NodeUser").Contains("IDLE"), 40), b.Output);
         Assert.True(ManagerProcess.WaitUntil(() => Ask.States(b, a.NodeName, "NodeBase").Contains("IDLE") && Ask.States(a, b.NodeName, "NodeUser").Contains("IDLE")));
         Assert.True(ManagerProcess.WaitUntil(() => new[] { a, b }.All(m => Ask.NodeStatus(m, a.NodeName) == "Active" && Ask.NodeStatus(m, b.NodeName) == "Active")));

         Assert.Equal(0, a.Stop());
         Assert.True(b.WaitFor($"Warning: Node {a.NodeName} has missed heartbeats", 30), b.Output);
         var remote = Ask.Services(b).Where(i => (string)i["NodeName"] == a.NodeName).Select(i => (string)i["ServiceState"]).ToList();
         Assert.NotEmpty(remote);
         Assert.All(remote, state => Assert.Equal(Lost, state));
      }

      [Fact]
      public void SilentNodeTurnsTardyAfter15SecondsOnceAndActiveAgainWhenItsHeartbeatsResume()
      {
         using var manager = new ManagerProcess().InstallBuiltIns().Start();
         var node = "fake-" + Guid.NewGuid().ToString("N").Substring(0, 8);
         var report = new { NodeName = node, Services = new[] { new { ServiceGuid = Guid.NewGuid().ToString(), Name = "FarService", ServiceGroupName = "Default", Version = "1.0.0", NodeName = node, ServiceState = "IDLE" } } };
         var lastHeartbeat = DateTime.UtcNow;
         Assert.True(ManagerProcess.WaitUntil(() =>
         {
            lastHeartbeat = DateTime.UtcNow;
            Bus.Broadcast("SvcMgrHeartbeatBroadcast", new { NodeName = node });
            Bus.Broadcast("SvcMgrReportServicesResponseBroadcast", report);
            return Ask.NodeStatus(manager, node) == "Active" && Ask.States(manager, node, "FarService").SequenceEqual(new[] { "IDLE" });
         }));

         var warning = $"Warning: Node {node} has missed heartbeats";
         Assert.True(manager.WaitFor(warning, 30));
         Assert.InRange((DateTime.UtcNow - lastHeartbeat).TotalSeconds, 15, 25);
         Assert.Equal("Tardy", Ask.NodeStatus(manager, node));
         Assert.Equal(new[] { Lost }, Ask.States(manager, node, "FarService"));
         Thread.Sleep(6000);
         Assert.Equal(1, manager.Count(warning));

         Bus.Broadcast("SvcMgrHeartbeatBroadcast", new { NodeName = node });
         Assert.True(ManagerProcess.WaitUntil(() => Ask.NodeStatus(manager, node) == "Active" && Ask.States(manager, node, "FarService").SequenceEqual(new[] { "IDLE" })));
      }
   }
}
