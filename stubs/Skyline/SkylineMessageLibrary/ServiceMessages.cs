// Stand-in for the maker's message library (not served by any registry): the messages between
// the service manager and the services it runs.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages
{
   public class ServiceStatusBroadcast : BroadcastMessage
   {
      public string ServiceName { get; set; }
      public string ServiceGroupName { get; set; }
      public string ServiceGuid { get; set; }
      public string NodeName { get; set; }
      public ServiceState ServiceState { get; set; }
      public string ServiceReplyTo { get; set; }
   }

   public class ServiceShutdownRoutedMessage : RoutedMessage
   {
      public ServiceShutdownRoutedMessage(string routingQueue) : base(routingQueue)
      {
      }
   }

   public class ServiceGoLiveRoutedMessage : RoutedMessage
   {
      public ServiceGoLiveRoutedMessage(string routingQueue, string serviceGuid) : base(routingQueue)
      {
         ServiceGuid = serviceGuid;
      }

      public string ServiceGuid { get; set; }
   }

   public static class ServiceMessageExtensions
   {
      public static ServiceStatusBroadcast ToServiceStatusBroadcast(this GenericMessage message) => message.To<ServiceStatusBroadcast>();
   }
}
