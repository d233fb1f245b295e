/*
 * Starts service processes by hand, either against a running manager or before it starts, and
 * checks how the manager treats registrations it did not launch: it attaches one, refuses a second
 * singleton, and asks an untracked leftover copy to shut down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class RegistrationTests
   {
      /// <summary>A service process started by hand on the manager's node, as another program would.</summary>
      private static Process StartService(ManagerProcess manager, string name, string guid = null)
      {
         // The service executable sits next to the tests and takes the service name as its
         // argument; the node name ties it to this manager.
         var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "NationalInstruments.SkylineService.exe"), name);
         startInfo.Environment["SKYLINE_NODE_NAME"] = manager.NodeName;
         if (guid != null)
         {
            // Set only when given, so the leftover test can look for this GUID in the output.
            startInfo.Environment["SKYLINE_SERVICE_GUID"] = guid;
         }
         return Process.Start(startInfo);
      }

      [Fact]
      public void UnknownProcessIsAttachedAndASecondSingletonIsRefused()
      {
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Single.json", ManagerProcess.Descriptor("Single", "[{\"StartMode\": \"Keep\", \"DefaultInstanceCount\": 1, \"Singleton\": true}]"))
            .Install("Many.json", ManagerProcess.Descriptor("Many", "[{\"StartMode\": \"Auto\"}]"))
            .Start();
         // Waits for the manager's own Single instance, so the copy started by hand is the second.
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Single").Count == 1));

         using var attached = StartService(manager, "Many");
         using var second = StartService(manager, "Single");

         // The format {attached.Id,-7} left-aligns the PID in seven characters, matching the
         // padded log line.
         Assert.True(manager.WaitFor($"PID {attached.Id,-7} {manager.NodeName} - Many attached"));
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Many").Any(i => (int)i["ProcessId"] == attached.Id)));
         // The refused copy must exit by itself within 20 seconds.
         Assert.True(second.WaitForExit(20000));
         Assert.Contains("Received secondary registration for Singleton service Single", manager.Output);
         Assert.Single(Bus.Instances(manager, "Single"));
      }

      [Fact]
      public void LeftoverCopyThatTheManagerDoesNotTrackIsAskedToShutDown()
      {
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Left.json", ManagerProcess.Descriptor("Left", "[{\"StartMode\": \"Auto\"}]"));
         var guid = Guid.NewGuid().ToString();
         // Started before the manager: its registration reaches no one.
         using var leftover = StartService(manager, "Left", guid);
         // Gives the service time to send its registration before the manager is there to hear it.
         System.Threading.Thread.Sleep(2000);
         manager.Start();

         Assert.True(manager.WaitFor($"Asked old Left / {guid} in state "), manager.Output);
         Assert.True(leftover.WaitForExit(20000));
      }
   }
}
