using System;
using System.Threading;
using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManager.Helpers;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManager
{
   /// <summary>
   /// Runs the actor tree rooted at the service manager until the manager has stopped.
   /// </summary>
   internal class ServiceManagerProgram : IServiceManagerProgram
   {
      private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
      private ActorSystem _actorSystem;

      public ServiceManagerProgramExitCode Run(bool impersonate)
      {
         try
         {
            Start(null);
         }
         catch (Exception ex)
         {
            Console.Error.WriteLine($"Service Manager on node '{ManagedServiceBase.NodeName}' cannot start: {ex.Message}");
            return ServiceManagerProgramExitCode.Error;
         }
         _stopEvent.WaitOne();
         _actorSystem.Terminate().Wait();
         return ServiceManagerProgramExitCode.Success;
      }

      public void Start(string[] args)
      {
         // Services and clients reach the manager of a node through this queue; without the bus
         // the manager can do nothing, so a broker that cannot be reached ends the start here.
         SkylineGateway.QueueName = SkylineGateway.ServiceManagerQueueName(ManagedServiceBase.NodeName);
         _ = SkylineGateway.Instance;
         _actorSystem = ActorSystem.Create("SkylineServiceManager", "akka.loglevel = WARNING\nakka.log-dead-letters = off");
         _actorSystem.ActorOf(Props.Create(() => new Actors.ServiceManager(_stopEvent)), Actors.ServiceManager.ModuleName);
      }

      /// <summary>Ending the shell starts the manager's own shutdown.</summary>
      public void Stop()
      {
         _actorSystem.ActorSelection(ActorPaths.ServiceManagerShell.Path).Tell(PoisonPill.Instance);
      }

      public void Suspend()
      {
      }

      public void ResumeSuspend()
      {
      }
   }
}
