// Stand-in for the service processes that the service manager runs (NationalInstruments.SkylineService.exe).
// It takes the service name from its arguments ("<name>" or "ExecutableLauncher <name>"), its node,
// guid and group from the environment, registers with the service manager of its node, reports
// IDLE after go-live, answers status requests, and exits on a shutdown message, Ctrl+C or SIGTERM.
// For the Launcher start type it runs the launcher file with its arguments and ends with it.
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.SkylineService
{
   internal static class Program
   {
      private static readonly ManualResetEventSlim ExitRequested = new ManualResetEventSlim();

      private static int Main(string[] args)
      {
         var serviceName = args.LastOrDefault();
         var nodeName = ManagedServiceBase.NodeName;
         var serviceGuid = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.ServiceGuid);
         var groupName = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.ServiceGroupName) ?? SkylineEnvironmentConstants.DefaultServiceGroupName;
         var state = ServiceState.WAITING_FOR_LAUNCH;

         using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, StopOnSignal);
         using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, StopOnSignal);

         Process launched = null;
         var launcherFile = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.LauncherFileName);
         if (!string.IsNullOrEmpty(launcherFile))
         {
            launched = Process.Start(launcherFile, Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.LauncherArguments) ?? string.Empty);
            launched.EnableRaisingEvents = true;
            launched.Exited += (sender, e) => ExitRequested.Set();
         }

         var gateway = SkylineGateway.Instance;
         void BroadcastStatus() => gateway.PublishBroadcast(new ServiceStatusBroadcast
         {
            ServiceName = serviceName,
            ServiceGroupName = groupName,
            ServiceGuid = serviceGuid,
            NodeName = nodeName,
            ServiceState = state,
            ServiceReplyTo = gateway.Queue
         });
         gateway.RegisterInstanceMessage(nameof(ServiceGoLiveRoutedMessage), message =>
         {
            serviceGuid = message.To<ServiceGoLiveRoutedMessage>().ServiceGuid;
            state = ServiceState.IDLE;
            BroadcastStatus();
         });
         gateway.RegisterInstanceMessage(nameof(ServiceShutdownRoutedMessage), message => ExitRequested.Set());
         gateway.RegisterInstanceMessage(nameof(SvcMgrSendServiceStatusRequestBroadcast), message => BroadcastStatus());

         gateway.PublishRoutedMessage(new SvcMgrRegisterLocalServiceRoutedMessage
         {
            RoutingQueue = SkylineGateway.ServiceManagerQueueName(nodeName),
            ServiceName = serviceName,
            ServiceGroupName = groupName,
            ServiceGuid = serviceGuid,
            ProcessId = Environment.ProcessId,
            ReplyToQueue = gateway.Queue
         });

         ExitRequested.Wait();
         gateway.Dispose();
         if (launched == null)
         {
            return 0;
         }
         if (!launched.HasExited)
         {
            launched.Kill();
            launched.WaitForExit();
         }
         return launched.ExitCode;
      }

      private static void StopOnSignal(PosixSignalContext context)
      {
         context.Cancel = true;
         ExitRequested.Set();
      }
   }
}
