/*
 * Acts as the root actor of the Service Manager and keeps the process alive until its shell child
 * stops. The constructor stores the stop event and registers handlers. PreStart creates and
 * watches the shell, then points the static NetConsoleDisplay at it. When the shell terminates,
 * the router sets ShuttingDown and stops itself, and PostStop then releases the stop event. Actor
 * tree requests are answered by querying each child in turn and publishing the merged, sorted
 * paths.
 */
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManager.Helpers;
using NationalInstruments.Skyline.ServiceManagerShell;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
   [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
   public class MessageRouter : SkylineReceiveActor
   {
      public static readonly string ModuleName = "ServiceManager";

      private readonly System.Threading.ManualResetEvent _stopEvent;
      private IActorRef _serviceManagerShell;

      [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      public MessageRouter(System.Threading.ManualResetEvent stopEvent)
         : base(ModuleName)
      {
         TraceLogger.Info(string.Format("Service Manager starting on node {0}", ManagedServiceBase.NodeName));
         _stopEvent = stopEvent;

         Receive<Terminated>(m => Handle(m));
         ReceiveSkylineWorkMessage<SvcMgrGetActorTreeRequest>("SvcMgrGetActorTreeRequest",
            m => Handle(m.ToSvcMgrGetActorTreeRequest()));
      }

      [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      protected override void PreStart()
      {
         string terminationString = string.Format("Service Manager on node '{0}' is shutting down", ManagedServiceBase.NodeName);
         // The shell is created under Shell.ModuleName, so the ActorPaths.ServiceManagerShell
         // selection below resolves to it when this router runs at the path in
         // ActorPaths.MessageRouter.
         _serviceManagerShell = Context.ActorOf(Props.Create<Shell>(() => new Shell(SkylineGateway.Instance, null, terminationString, null, false)), Shell.ModuleName);
         // Watching the shell is what delivers the Terminated message that drives shutdown.
         Context.Watch(_serviceManagerShell);

         NetConsoleDisplay = Context.ActorSelection(ActorPaths.ServiceManagerShell.Path);
         NetConsoleDisplay.Tell(string.Format("ServiceManager on node '{0}' starting up", ManagedServiceBase.NodeName));
      }

      private void Handle(Terminated message)
      {
         // Terminated messages for any actor other than the shell are ignored.
         if (!message.ActorRef.Equals(_serviceManagerShell))
         {
            return;
         }

         ShuttingDown = true;
         TraceLogger.Info(@"Service Manager stopping on node " + ManagedServiceBase.NodeName);
         Context.Stop(Self);
      }

      protected override void PostStop()
      {
         base.PostStop();
         // Setting the event after base.PostStop means a thread waiting on it resumes only after
         // the actor's own cleanup has run.
         _stopEvent.Set();
      }

      private void Handle(SvcMgrGetActorTreeRequest request)
      {
         // The list is seeded with the router's own path, and each child's reply adds its subtree.
         List<string> actorPaths = new List<string>{ Self.Path.ToString() };

         foreach (IActorRef childRef in Context.GetChildren())
         {
            // Result blocks this actor until each child answers, one child after another, and no
            // timeout is given.
            WalkActorTreeResponse response = childRef.Ask<WalkActorTreeResponse>(new WalkActorTreeRequest()).Result;
            actorPaths.AddRange(response.Tree);
         }

         // Sorting gives callers a stable order no matter which child replies with which entries.
         actorPaths.Sort();
         PublishResponse(new SvcMgrGetActorTreeResponse(request, ManagedServiceBase.NodeName, actorPaths));
      }

      /// <summary>
      /// These are static, so every instance and any other code share the same display selection
      /// and shutdown flag.
      /// </summary>
      public static ActorSelection NetConsoleDisplay { get; private set; }
      public static bool ShuttingDown { get; private set; }
   }
}
