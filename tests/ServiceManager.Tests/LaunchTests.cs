/*
 * Checks how the manager launches service processes: which start modes launch at startup, how a
 * dependency holds a launch back, how a group's launcher file, arguments and environment reach the
 * process, and what follows when a kept process dies or its executable is missing. Each test
 * starts a manager with the built-ins and reads instances over the bus and lines from the console
 * output.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class LaunchTests
   {
      [Fact]
      public void StartModesLaunchTheirInstanceCountsOnceDependenciesAreMet()
      {
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Kept.json", ManagerProcess.Descriptor("Kept", ManagerProcess.Keep(2)))
            .Install("Auto.json", ManagerProcess.Descriptor("Auto", "[{\"StartMode\": \"Auto\", \"DefaultInstanceCount\": 1}]"))
            .Install("Immediate.json", ManagerProcess.Descriptor("Immediate", "[{\"StartMode\": \"Immediate\", \"DefaultInstanceCount\": 1}]"))
            .Install("Met.json", ManagerProcess.Descriptor("Met", ManagerProcess.Keep(1), "[{\"Name\": \"Kept\", \"Version\": \"^1.0.0\"}]"))
            .Install("Unmet.json", ManagerProcess.Descriptor("Unmet", ManagerProcess.Keep(1), "[{\"Name\": \"Kept\", \"Version\": \"^2.0.0\"}]"))
            .Start();

         // Met waits for Kept, so once Met runs the startup launches have settled.
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Met").Count == 1), manager.Output);
         Assert.Equal(2, Bus.Instances(manager, "Kept").Count);
         // Groups in Auto and Immediate mode are not launched at startup, even with
         // DefaultInstanceCount 1.
         Assert.Empty(Bus.Instances(manager, "Auto"));
         Assert.Empty(Bus.Instances(manager, "Immediate"));
         Assert.Empty(Bus.Instances(manager, "Unmet"));
         // Kept's version is outside Unmet's range ^2.0.0, so Unmet stays as one Stopped instance.
         Assert.Single(Bus.Instances(manager, "Unmet", "Stopped"));
      }

      [Fact]
      public void StartTypesRunTheLauncherFileWithItsArgumentsAndTheGroupsEnvironment()
      {
         var output = Path.Combine(Path.GetTempPath(), "launch-" + System.Guid.NewGuid().ToString("N"));
         // Builds one kept group that runs /bin/sh with the given arguments and sets GREETING to
         // hello; the doubled braces yield literal JSON braces.
         string Group(string arguments) => "[{\"StartMode\": \"Keep\", \"DefaultInstanceCount\": 1, \"EnvironmentVariables\": {\"GREETING\": \"hello\"}, " +
                                            $"\"Properties\": {{\"LauncherFileName\": \"/bin/sh\", \"LauncherArguments\": \"{arguments}\"}}}}]";
         // Each shell writes its line to its own file, then execs sleep so the process stays
         // running. Launched uses start type Launcher and writes "launcher"; Masqueraded writes
         // the guid it gets in SKYLINE_SERVICE_GUID. Other is written without the Descriptor
         // helper and must still run.
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Launched.json", ManagerProcess.Descriptor("Launched", Group($"-c \\\"echo $GREETING launcher > {output}.1; exec sleep 60\\\""), startType: "Launcher"))
            .Install("Masqueraded.json", ManagerProcess.Descriptor("Masqueraded", Group($"-c 'echo $GREETING $SKYLINE_SERVICE_GUID > {output}.2; exec sleep 60'")))
            .Install("Other.json", "{\"ServiceDescriptor\": {\"Name\": \"Other\", \"Version\": \"1.0.0\", \"ServiceGroups\": " + ManagerProcess.Keep(1) + "}}")
            .Start();

         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Launched").Count == 1 && Bus.Instances(manager, "Other").Count == 1), manager.Output);
         Assert.True(ManagerProcess.WaitUntil(() => File.Exists(output + ".1") && File.Exists(output + ".2")));
         Assert.Equal("hello launcher\n", File.ReadAllText(output + ".1"));
         var masqueraded = Bus.Snapshot(manager).Single(i => (string)i["Name"] == "Masqueraded");
         // The guid seen by the process equals the ServiceGuid the manager reports for that
         // instance.
         Assert.Equal($"hello {masqueraded["ServiceGuid"]}\n", File.ReadAllText(output + ".2"));
         Assert.Contains($"{manager.NodeName} - Masqueraded launched", manager.Output);
      }

      [Fact]
      public void KeptServiceEndedFromOutsideIsLaunchedAgainAndAMissingExecutableFailsToLaunch()
      {
         // The Missing group points LauncherFileName at a path that does not exist.
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Missing.json", ManagerProcess.Descriptor("Missing", "[{\"StartMode\": \"Keep\", \"DefaultInstanceCount\": 1, \"Properties\": {\"LauncherFileName\": \"/no/such/file\"}}]"))
            .Start();
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Configuration").Count == 1));
         var first = (int)Bus.Instances(manager, "Configuration").Single()["ProcessId"];

         // Process.Kill sends SIGKILL on Linux, which the manager logs as exit code 137 (128 + 9).
         Process.GetProcessById(first).Kill();

         Assert.True(manager.WaitFor($"Service {manager.NodeName} - Configuration stopped with Exit Code = '137'"));
         // A new Configuration instance with a different PID shows the kept service was launched
         // again.
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Instances(manager, "Configuration").Any(i => (int)i["ProcessId"] != first)), manager.Output);
         Assert.True(manager.WaitFor("Failed to start process: '/no/such/file'"));
         // A launch that cannot start the executable leaves the instance LAUNCH_FAILED in the
         // snapshot.
         Assert.Equal("LAUNCH_FAILED", (string)Bus.Snapshot(manager).Single(i => (string)i["Name"] == "Missing")["launchState"]);
      }
   }
}
