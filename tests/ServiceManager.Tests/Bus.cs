using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   /// <summary>Sends bus messages as the client does and collects what comes back.</summary>
   internal static class Bus
   {
      /// <summary>Sends to every process registered for the name, or to one node's manager.</summary>
      public static List<JObject> Send(string messageName, object body, string nodeName = null, int expectedReplies = 1, int seconds = 10)
      {
         var gateway = SkylineGateway.Instance;
         var conversationId = Guid.NewGuid().ToString();
         var replies = new List<JObject>();
         Action<GenericMessage> collect = message =>
         {
            if (message.ConversationId == conversationId)
            {
               lock (replies)
               {
                  replies.Add(JObject.Parse(message.Body));
               }
            }
         };
         gateway.MessageReceived += collect;
         try
         {
            gateway.Publish(new GenericMessage
            {
               MessageName = messageName,
               Body = body as string ?? JsonConvert.SerializeObject(body),
               ReplyTo = gateway.Queue,
               ConversationId = conversationId
            }, nodeName == null ? null : SkylineGateway.ServiceManagerQueueName(nodeName));
            ManagerProcess.WaitUntil(() =>
            {
               lock (replies)
               {
                  return replies.Count >= expectedReplies;
               }
            }, seconds);
            lock (replies)
            {
               return replies.ToList();
            }
         }
         finally
         {
            gateway.MessageReceived -= collect;
         }
      }

      public static void Broadcast(string messageName, object body)
      {
         Send(messageName, body, expectedReplies: 0, seconds: 0);
      }

      /// <summary>The reply of one node's manager, null when none came.</summary>
      public static JObject Reply(ManagerProcess manager, string messageName, object body = null)
      {
         return Send(messageName, body ?? new { }, manager.NodeName, seconds: 5).FirstOrDefault();
      }

      /// <summary>The local and remote service instances that the node's manager reports.</summary>
      public static List<JObject> Snapshot(ManagerProcess manager)
      {
         return Reply(manager, "SvcMgrGetServiceInfoSnapshotRequest")?["Services"]?.Cast<JObject>().ToList() ?? new List<JObject>();
      }

      /// <summary>Local instances of a service in the snapshot that are in the state (IDLE for running).</summary>
      public static List<JObject> Instances(ManagerProcess manager, string name, string state = "IDLE")
      {
         return Snapshot(manager).Where(i => (string)i["NodeName"] == manager.NodeName && (string)i["Name"] == name && (string)i["ServiceState"] == state).ToList();
      }

      /// <summary>The state of each instance of a service that the manager reports for a node.</summary>
      public static List<string> States(ManagerProcess manager, string nodeName, string name)
      {
         return Snapshot(manager).Where(i => (string)i["NodeName"] == nodeName && (string)i["Name"] == name).Select(i => (string)i["ServiceState"]).ToList();
      }

      public static string NodeStatus(ManagerProcess manager, string nodeName)
      {
         return (string)Reply(manager, "SvcMgrRunningServiceManagersRequest")?["ServiceManagers"]?.FirstOrDefault(r => (string)r["NodeName"] == nodeName)?["Status"];
      }
   }
}
