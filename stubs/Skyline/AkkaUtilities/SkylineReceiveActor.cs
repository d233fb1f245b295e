// Stand-in for the maker's Akka utilities (not served by any registry): the base of the service
// manager's actors. Bus messages registered here are delivered to Self and handled on the actor's
// own thread; every such actor answers WalkActorTreeRequest with the paths of its subtree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.AkkaUtilities
{
   public abstract class SkylineReceiveActor : ReceiveActor, IDisposable
   {
      private readonly Dictionary<string, Action<GenericMessage>> _busHandlers = new Dictionary<string, Action<GenericMessage>>();
      private readonly Action<GenericMessage> _deliverToSelf;

      protected SkylineReceiveActor(string moduleName)
      {
         TraceLogger = new TraceLogger(moduleName);
         TraceInfo = new TracePoint("Info");
         var self = Self;
         _deliverToSelf = message => self.Tell(message);

         Receive<GenericMessage>(message => _busHandlers[message.MessageName](message));
         Receive<WalkActorTreeRequest>(message => WalkActorTree());
      }

      protected TraceLogger TraceLogger { get; }

      protected TracePoint TraceInfo { get; }

      protected void ReceiveSkylineWorkMessage<T>(string messageName, Action<GenericMessage> handler) where T : MessageBase
      {
         _busHandlers[messageName] = handler;
         SkylineGateway.Instance.RegisterWorkMessage(messageName, _deliverToSelf);
      }

      protected void ReceiveSkylineInstanceMessage<T>(string messageName, Action<GenericMessage> handler) where T : MessageBase
      {
         _busHandlers[messageName] = handler;
         SkylineGateway.Instance.RegisterInstanceMessage(messageName, _deliverToSelf);
      }

      protected void PublishBroadcast(BroadcastMessage message)
      {
         SkylineGateway.Instance.PublishBroadcast(message);
      }

      protected void PublishResponse(ResponseMessage message)
      {
         SkylineGateway.Instance.PublishResponse(message);
      }

      protected void PublishRoutedMessage(RoutedMessage message)
      {
         SkylineGateway.Instance.PublishRoutedMessage(message);
      }

      protected void PublishGenericResponse(RoutedMessage message, Error error = null)
      {
         SkylineGateway.Instance.PublishGenericResponse(message, error);
      }

      private void WalkActorTree()
      {
         var sender = Sender;
         var ownPath = Self.Path.ToString();
         var children = Context.GetChildren()
            .Select(child => child.Ask<WalkActorTreeResponse>(new WalkActorTreeRequest(), TimeSpan.FromSeconds(5)))
            .ToList();
         // A child that stops or does not answer is left out of the tree.
         Task.WhenAll(children).ContinueWith(_ => new WalkActorTreeResponse(
               new[] { ownPath }.Concat(children.Where(c => c.Status == TaskStatus.RanToCompletion).SelectMany(c => c.Result.Tree)).ToList()))
            .PipeTo(sender);
      }

      protected override void PostStop()
      {
         if (_busHandlers.Count > 0)
         {
            SkylineGateway.Instance.Unregister(_deliverToSelf);
         }
         base.PostStop();
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool disposing)
      {
      }
   }

   public class WalkActorTreeRequest
   {
   }

   public class WalkActorTreeResponse
   {
      public WalkActorTreeResponse(List<string> tree)
      {
         Tree = tree;
      }

      public List<string> Tree { get; }
   }
}
