// Stand-in client for the message bus: sends one message, named and given as JSON, to every
// process registered for that name, or with --node to the service manager of that node only, and
// prints each message that comes back to it, one line each, for a few seconds.
//   SkylineClient <MessageName> [<json>] [--node <node>] [--seconds <n>]
using System;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.SkylineClient
{
   internal static class Program
   {
      private static int Main(string[] args)
      {
         if (args.Length == 0)
         {
            Console.Error.WriteLine("usage: SkylineClient <MessageName> [<json>] [--node <node>] [--seconds <n>]");
            return 1;
         }
         string json = "{}", node = null;
         var seconds = 3;
         for (var i = 1; i < args.Length; i++)
         {
            switch (args[i])
            {
               case "--node":
                  node = args[++i];
                  break;
               case "--seconds":
                  seconds = int.Parse(args[++i]);
                  break;
               default:
                  json = args[i];
                  break;
            }
         }

         using var gateway = SkylineGateway.Instance;
         gateway.MessageReceived += message => Console.WriteLine($"{message.MessageName} {message.Body}");
         gateway.Publish(new GenericMessage
         {
            MessageName = args[0],
            Body = json,
            ReplyTo = gateway.Queue,
            ConversationId = Guid.NewGuid().ToString()
         }, node == null ? null : SkylineGateway.ServiceManagerQueueName(node));
         Thread.Sleep(TimeSpan.FromSeconds(seconds));
         return 0;
      }
   }
}
