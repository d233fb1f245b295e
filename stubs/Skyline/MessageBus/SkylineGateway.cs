// Stand-in for the maker's message bus gateway (not served by any registry). It hands every
// message on to a RabbitMQ broker: work messages go to one shared queue per message name, where
// the registered processes compete for them; instance messages and broadcasts reach the own queue
// of every process that registered the name; routed messages and responses go to the queue that
// they name. Messages travel as JSON, their name, reply-to and conversation id as properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace NationalInstruments.Skyline.MessageBus
{
   public sealed class SkylineGateway : IDisposable
   {
      public const string ExchangeName = "skyline";

      public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
      {
         Converters = { new StringEnumConverter() }
      };

      private static readonly Lazy<SkylineGateway> LazyInstance = new Lazy<SkylineGateway>(() => new SkylineGateway(QueueName));

      private readonly object _lock = new object();
      private readonly IConnection _connection;
      private readonly IModel _channel;
      private readonly Dictionary<string, List<Action<GenericMessage>>> _instanceHandlers = new Dictionary<string, List<Action<GenericMessage>>>();
      private readonly Dictionary<string, List<Action<GenericMessage>>> _workHandlers = new Dictionary<string, List<Action<GenericMessage>>>();

      private SkylineGateway(string queueName)
      {
         _connection = new ConnectionFactory { HostName = Environment.GetEnvironmentVariable("SKYLINE_BUS_HOST") ?? "localhost" }.CreateConnection();
         _channel = _connection.CreateModel();
         _channel.ExchangeDeclare(ExchangeName, ExchangeType.Direct);
         // Exclusive: a second process asking for the same name is refused by the broker.
         Queue = _channel.QueueDeclare(queueName ?? string.Empty, false, true, true).QueueName;
         Consume(Queue, true);
      }

      /// <summary>Name of this process's own queue; set before the first use of Instance, else the broker names it.</summary>
      public static string QueueName { get; set; }

      public static SkylineGateway Instance => LazyInstance.Value;

      /// <summary>Every message that arrives on this process's own queue.</summary>
      public event Action<GenericMessage> MessageReceived;

      public string Queue { get; }

      /// <summary>The queue of the service manager of a node, where routed messages for it go.</summary>
      public static string ServiceManagerQueueName(string nodeName)
      {
         return "ServiceManager." + nodeName;
      }

      public void RegisterWorkMessage(string messageName, Action<GenericMessage> handler)
      {
         Register(_workHandlers, messageName, handler, "work." + messageName);
      }

      public void RegisterInstanceMessage(string messageName, Action<GenericMessage> handler)
      {
         Register(_instanceHandlers, messageName, handler, Queue);
      }

      public void Unregister(Action<GenericMessage> handler)
      {
         lock (_lock)
         {
            foreach (var handlers in _instanceHandlers.Values.Concat(_workHandlers.Values))
            {
               handlers.RemoveAll(h => h == handler);
            }
         }
      }

      public void PublishBroadcast(BroadcastMessage message)
      {
         Publish(message, null);
      }

      public void PublishResponse(ResponseMessage message)
      {
         if (!string.IsNullOrEmpty(message.ReplyTo))
         {
            Publish(message, message.ReplyTo);
         }
      }

      public void PublishRoutedMessage(RoutedMessage message)
      {
         message.ReplyTo = message.ReplyTo ?? Queue;
         Publish(message, message.RoutingQueue);
      }

      public void PublishGenericResponse(RoutedMessage message, Error error = null)
      {
         PublishResponse(new GenericResponse(message, error));
      }

      private void Publish(MessageBase message, string routingQueue)
      {
         Publish(new GenericMessage
         {
            MessageName = message.GetType().Name,
            Body = JsonConvert.SerializeObject(message, JsonSettings),
            ReplyTo = message.ReplyTo,
            ConversationId = message.ConversationId
         }, routingQueue);
      }

      /// <summary>Sends to the named queue, or with no queue to every queue registered for the message name.</summary>
      public void Publish(GenericMessage message, string routingQueue)
      {
         lock (_lock)
         {
            var properties = _channel.CreateBasicProperties();
            properties.Type = message.MessageName;
            properties.ContentType = "application/json";
            if (message.ReplyTo != null)
            {
               properties.ReplyTo = message.ReplyTo;
            }
            if (message.ConversationId != null)
            {
               properties.CorrelationId = message.ConversationId;
            }
            _channel.BasicPublish(routingQueue == null ? ExchangeName : string.Empty, routingQueue ?? message.MessageName, properties, Encoding.UTF8.GetBytes(message.Body));
         }
      }

      private void Register(Dictionary<string, List<Action<GenericMessage>>> handlers, string messageName, Action<GenericMessage> handler, string queue)
      {
         lock (_lock)
         {
            if (!handlers.TryGetValue(messageName, out var list))
            {
               handlers[messageName] = list = new List<Action<GenericMessage>>();
               if (queue != Queue)
               {
                  _channel.QueueDeclare(queue, false, false, true);
                  Consume(queue, false);
               }
               _channel.QueueBind(queue, ExchangeName, messageName);
            }
            list.Add(handler);
         }
      }

      private void Consume(string queue, bool ownQueue)
      {
         var consumer = new EventingBasicConsumer(_channel);
         consumer.Received += (sender, delivery) =>
         {
            var message = new GenericMessage
            {
               MessageName = delivery.BasicProperties.Type,
               Body = Encoding.UTF8.GetString(delivery.Body.Span),
               ReplyTo = delivery.BasicProperties.ReplyTo,
               ConversationId = delivery.BasicProperties.CorrelationId
            };
            List<Action<GenericMessage>> targets;
            lock (_lock)
            {
               // A request routed to this process's own queue reaches its work handlers too.
               if ((!ownQueue || !_instanceHandlers.TryGetValue(message.MessageName ?? string.Empty, out targets)) &&
                   !_workHandlers.TryGetValue(message.MessageName ?? string.Empty, out targets))
               {
                  targets = new List<Action<GenericMessage>>();
               }
               targets = targets.ToList();
            }
            targets.ForEach(handler => handler(message));
            if (ownQueue)
            {
               MessageReceived?.Invoke(message);
            }
         };
         _channel.BasicConsume(queue, true, consumer);
      }

      public void Dispose()
      {
         _connection.Dispose();
      }
   }
}
