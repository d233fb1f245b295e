// Stand-in for the maker's message bus library (not served by any registry): the message base
// classes, the envelope of a received message and the error objects, written from their callers.
using System;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus
{
   /// <summary>Base of every bus message; reply-to and conversation id travel beside the JSON body.</summary>
   public abstract class MessageBase
   {
      [JsonIgnore]
      public string ReplyTo { get; set; }

      [JsonIgnore]
      public string ConversationId { get; set; }
   }

   /// <summary>Delivered to every process that registered its name.</summary>
   public abstract class BroadcastMessage : MessageBase
   {
   }

   /// <summary>A request; the response goes back to its reply-to queue.</summary>
   public abstract class RequestMessage : MessageBase
   {
   }

   public abstract class ResponseMessage : MessageBase
   {
      protected ResponseMessage(MessageBase request)
      {
         ReplyTo = request.ReplyTo;
         ConversationId = request.ConversationId;
      }

      protected ResponseMessage(MessageBase request, Error error) : this(request)
      {
         Error = error;
      }

      public Error Error { get; set; }
   }

   /// <summary>Sent to the one queue that it names.</summary>
   public abstract class RoutedMessage : MessageBase
   {
      protected RoutedMessage()
      {
      }

      protected RoutedMessage(string routingQueue)
      {
         RoutingQueue = routingQueue;
      }

      [JsonIgnore]
      public string RoutingQueue { get; set; }
   }

   /// <summary>The answer to a routed message.</summary>
   public class GenericResponse : ResponseMessage
   {
      public GenericResponse(MessageBase request, Error error) : base(request, error)
      {
      }
   }

   /// <summary>A message as it arrives: its name, JSON body, reply-to and conversation id.</summary>
   public class GenericMessage
   {
      public string MessageName { get; set; }
      public string Body { get; set; }
      public string ReplyTo { get; set; }
      public string ConversationId { get; set; }

      /// <summary>Reads the body as the typed message and hands on the reply-to and conversation id.</summary>
      public T To<T>() where T : MessageBase
      {
         var message = JsonConvert.DeserializeObject<T>(string.IsNullOrEmpty(Body) ? "{}" : Body, SkylineGateway.JsonSettings);
         message.ReplyTo = ReplyTo;
         message.ConversationId = ConversationId;
         return message;
      }
   }

   public sealed class ErrorCode
   {
      public static readonly ErrorCode Unknown = Register("Skyline", "Unknown");

      private ErrorCode(string category, string name)
      {
         Category = category;
         Name = name;
      }

      public string Category { get; }
      public string Name { get; }

      public static ErrorCode Register(string category, string name)
      {
         return new ErrorCode(category, name);
      }

      public override string ToString()
      {
         return Category + "." + Name;
      }
   }

   public class Error
   {
      public Error(ErrorCode code, params string[] args)
      {
         Name = code.ToString();
         Args = args;
      }

      public string Name { get; }
      public string[] Args { get; }

      public override string ToString()
      {
         return Name + ": " + string.Join(Environment.NewLine, Args);
      }
   }
}
