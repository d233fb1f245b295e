using System;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
   /// <summary>
   /// Interface representing an actor that can be messaged and also publish routed messages
   /// </summary>
   public interface IMessagingActor : IDisposable
   {
      /// <summary>
      /// Publish a routed message via the actor's publication system
      /// </summary>
      /// <param name="message">Routed message to publish</param>
      void PublishRoutedMessage(RoutedMessage message);
   }
}
