/*
 * Checks a manager's startup line, its public key file, its status request broadcast and its clean
 * Ctrl+C shutdown, and that a second manager for a node that is already served ends with exit code
 * 1.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class StartAndStopTests
   {
      [Fact]
      public void StartsWritesPubFileAsksForStatusAndStopsItsServicesOnCtrlC()
      {
         var statusRequests = 0;
         // Registered before the manager starts, so the first broadcast is counted; Interlocked is
         // used because the handler runs on another thread.
         SkylineGateway.Instance.RegisterInstanceMessage("SvcMgrSendServiceStatusRequestBroadcast", m => Interlocked.Increment(ref statusRequests));
         using var manager = new ManagerProcess().InstallBuiltIns().Start();

         Assert.True(manager.WaitFor($"ServiceManager on node '{manager.NodeName}' starting up"));
         Assert.True(ManagerProcess.WaitUntil(() => File.Exists(manager.PubFile)));
         Assert.StartsWith("-----BEGIN PUBLIC KEY-----", File.ReadAllText(manager.PubFile));
         Assert.True(ManagerProcess.WaitUntil(() => statusRequests > 0));
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Configuration").Count == 1));
         // The service process is taken before Stop, so it can be checked after the manager exits.
         var service = Process.GetProcessById((int)Bus.Instances(manager, "Configuration").Single()["ProcessId"]);

         Assert.Equal(0, manager.Stop());
         Assert.Contains($"Service Manager on node '{manager.NodeName}' is shutting down", manager.Output);
         // The manager must have ended its services before its own exit.
         Assert.True(service.HasExited);
      }

      [Fact]
      public void ASecondManagerForTheSameNodeEndsWithTheErrorExitCode()
      {
         using var manager = new ManagerProcess().Start();
         // A different data folder, so only the node name clashes.
         using var second = new ManagerProcess(manager.NodeName, manager.DataDirectory + "-second").Start();

         Assert.Equal(1, second.WaitForExit());
         Assert.Contains($"Service Manager on node '{manager.NodeName}' cannot start: ", second.Output);
         // The second manager must end through its own error path, not through an unhandled
         // exception.
         Assert.DoesNotContain("Unhandled exception", second.Output);
      }
   }
}
