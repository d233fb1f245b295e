/*
 * Starts the manager dll under the dotnet host as a child process, with its own node name and data
 * folder passed in environment variables, and collects its standard output and error lines into
 * one locked list. Tests write descriptor files into the install folder, call Start, then poll the
 * output or other conditions and stop the manager with SIGINT. Start blocks until the manager
 * answers a snapshot request, so a test can query it right away. Dispose stops a manager that is
 * still running and then deletes the data folder. The assembly attribute turns off parallel runs,
 * so managers from different tests never overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   /// <summary>
   /// The service manager started as a user starts it, with a node name and a data folder of its
   /// own, its console lines collected.
   /// </summary>
   internal sealed class ManagerProcess : IDisposable
   {
      /// <summary>
      /// Process events add lines on thread-pool threads while tests read them, so every access
      /// locks on this list.
      /// </summary>
      private readonly List<string> _output = new List<string>();
      /// <summary>
      /// Stays null until Start, which Stop and WaitForExit need to have run.
      /// </summary>
      private Process _process;

      public ManagerProcess(string nodeName = null, string dataDirectory = null)
      {
         // With no name given, a random one is built from "test-" and the first eight hex digits
         // of a new GUID, so each run gets its own node.
         NodeName = nodeName ?? "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
         // The default data folder is named after the node under the temp folder.
         DataDirectory = dataDirectory ?? Path.Combine(Path.GetTempPath(), NodeName);
         // Creating the nested install folder also creates the data folder and its "Install"
         // folder.
         Directory.CreateDirectory(InstallDirectory);
      }

      public string NodeName { get; }
      public string DataDirectory { get; }
      public string InstallDirectory => Path.Combine(DataDirectory, "Install", "ServiceDescriptors");
      public string ConfigDirectory => Path.Combine(DataDirectory, "Config", "ServiceDescriptors");
      public string PubFile => Path.Combine(DataDirectory, "Keys", "ServiceManager.pub");

      /// <summary>
      /// Lines are joined with "\n" under the lock, so the text never holds a half-added list.
      /// </summary>
      public string Output
      {
         get
         {
            lock (_output)
            {
               return string.Join("\n", _output);
            }
         }
      }

      /// <summary>A descriptor file's text; groups and dependencies are given as JSON.</summary>
      public static string Descriptor(string name, string groups, string dependsOn = "[]", string version = "1.0.0", string startType = "Exe")
      {
         // Doubled braces are literal braces here; groups and dependsOn go in without quotes, so
         // they must already be JSON. For example, Descriptor("A", Keep(1)) yields a
         // ServiceDescriptor with Name "A", Version "1.0.0", StartType "Exe", DependsOn [] and one
         // group.
         return $"{{\"ServiceDescriptor\": {{\"Name\": \"{name}\", \"Version\": \"{version}\", \"StartType\": \"{startType}\", \"DependsOn\": {dependsOn}, \"ServiceGroups\": {groups}}}}}";
      }

      public ManagerProcess Install(string fileName, string text)
      {
         // The file name may hold a subfolder, so that folder is created first.
         Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(InstallDirectory, fileName)));
         File.WriteAllText(Path.Combine(InstallDirectory, fileName), text);
         return this;
      }

      /// <summary>The two services that every other one depends on, kept running.</summary>
      public ManagerProcess InstallBuiltIns()
      {
         // Keep(1) gives each service one unnamed group that holds one instance.
         return Install("TraceLogger.json", Descriptor("TraceLogger", Keep(1)))
            .Install("Configuration.json", Descriptor("Configuration", Keep(1)));
      }

      public static string Keep(int count, string name = null)
      {
         // A null name is written as JSON null rather than the string "null", so the group stays
         // unnamed.
         return $"[{{\"Name\": {(name == null ? "null" : $"\"{name}\"")}, \"StartMode\": \"Keep\", \"DefaultInstanceCount\": {count}}}]";
      }

      public ManagerProcess Start(params (string Name, string Value)[] environment)
      {
         // Both streams are redirected, which needs UseShellExecute off, so they can be read
         // through events.
         var startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NationalInstruments.Skyline.ServiceManager.dll"))
         {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
         };
         startInfo.Environment["SKYLINE_DATA_DIR"] = DataDirectory;
         startInfo.Environment["SKYLINE_NODE_NAME"] = NodeName;
         // Extra pairs are applied after the two defaults, so a test can override either of them.
         foreach (var (name, value) in environment)
         {
            startInfo.Environment[name] = value;
         }
         _process = new Process { StartInfo = startInfo };
         // Handlers are attached before Start, and reading begins only after it.
         _process.OutputDataReceived += (sender, e) => AddLine(e.Data);
         _process.ErrorDataReceived += (sender, e) => AddLine(e.Data);
         _process.Start();
         _process.BeginOutputReadLine();
         _process.BeginErrorReadLine();
         // Sends a one-second request on each pass for up to 30 seconds, and any reply counts as
         // ready; on failure the whole process tree is killed and the test fails with the output
         // so far.
         if (!WaitUntil(() => Bus.Send("SvcMgrGetServiceInfoSnapshotRequest", new { }, NodeName, seconds: 1).Count > 0, 30))
         {
            _process.Kill(true);
            Xunit.Assert.Fail("The manager does not answer:\n" + Output);
         }
         return this;
      }

      public bool WaitFor(string text, int seconds = 20)
      {
         return WaitUntil(() => Output.Contains(text), seconds);
      }

      public int Count(string text)
      {
         lock (_output)
         {
            // Counts matching lines rather than occurrences, so a text that appears twice on one
            // line counts once.
            return _output.Count(line => line.Contains(text));
         }
      }

      /// <summary>
      /// The condition is checked first, so one that is already true returns at once even with 0
      /// seconds; otherwise it is polled every 100 ms until the deadline passes.
      /// </summary>
      public static bool WaitUntil(Func<bool> condition, int seconds = 20)
      {
         var deadline = DateTime.UtcNow.AddSeconds(seconds);
         while (!condition())
         {
            if (DateTime.UtcNow > deadline)
            {
               return false;
            }
            Thread.Sleep(100);
         }
         return true;
      }

      /// <summary>Ctrl+C, as a user stops it; returns the exit code.</summary>
      public int Stop()
      {
         // Signal 2 is SIGINT, the signal Ctrl+C sends in a terminal; up to 45 seconds are allowed
         // for shutdown.
         kill(_process.Id, 2);
         return WaitForExit(45000);
      }

      /// <summary>The exit code of a manager that ends by itself; one that does not is killed.</summary>
      public int WaitForExit(int milliseconds = 30000)
      {
         // When the timed wait runs out, the process tree is killed and the exit code read below
         // is that of the killed process.
         if (!_process.WaitForExit(milliseconds))
         {
            _process.Kill(true);
         }
         // The timed wait returns before the last console lines are read; this one waits for them.
         Task.Run(() => _process.WaitForExit()).Wait(5000);
         return _process.ExitCode;
      }

      public void Dispose()
      {
         // A manager that was never started, or has already exited, only has its folder removed.
         if (_process != null && !_process.HasExited)
         {
            Stop();
         }
         try
         {
            // The delete is recursive; an IOException, such as one from a file still held open, is
            // ignored so cleanup does not fail a test.
            Directory.Delete(DataDirectory, true);
         }
         catch (IOException)
         {
         }
      }

      private void AddLine(string line)
      {
         // A null line arrives when a stream closes and is dropped.
         if (line != null)
         {
            lock (_output)
            {
               _output.Add(line);
            }
         }
      }

      /// <summary>
      /// The C library kill sends a signal to a process id and returns 0 on success.
      /// </summary>
      [DllImport("libc")]
      private static extern int kill(int pid, int sig);
   }
}
