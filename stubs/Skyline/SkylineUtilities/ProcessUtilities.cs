// Stand-in for the maker's utilities library (not served by any registry): starting a service
// process suspended, under the manager's account or another one, resuming it, asking it to end,
// done with Linux signals, and ending the registered ones with the manager. The process stops
// itself (SIGSTOP) before it runs the program, so nothing of it runs until resumed (SIGCONT).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace NationalInstruments.Skyline.SkylineUtilities
{
   public static class ProcessUtilities
   {
      private const int SigCont = 18;
      private static readonly Dictionary<IntPtr, int> ProcessIds = new Dictionary<IntPtr, int>();

      /// <summary>The account that impersonated starts run under: SKYLINE_LAUNCHER_USER, else nobody.</summary>
      public static string ImpersonatedUserName => Environment.GetEnvironmentVariable("SKYLINE_LAUNCHER_USER") ?? "nobody";

      public static Process CreateSuspendedProcess(string applicationName, string commandLine, Dictionary<string, string> environmentVariables)
      {
         return Start(applicationName, commandLine, environmentVariables, string.Empty);
      }

      /// <summary>
      /// Runs the program as the impersonated user. The manager runs as root here, which needs no
      /// password to switch accounts, so the decrypted password is not checked again.
      /// </summary>
      public static Process CreateSuspendedImpersonatedProcess(string applicationName, string commandLine, Dictionary<string, string> environmentVariables, string domain, string password)
      {
         var user = ImpersonatedUserName.Replace("'", string.Empty);
         return Start(applicationName, commandLine, environmentVariables,
            $"setpriv --reuid=$(id -u '{user}') --regid=$(id -g '{user}') --init-groups ");
      }

      public static void ResumeProcess(Process process)
      {
         NativeMethods.kill(process.Id, SigCont);
      }

      private static Process Start(string applicationName, string commandLine, Dictionary<string, string> environmentVariables, string switchUser)
      {
         if (!File.Exists(applicationName))
         {
            throw new FileNotFoundException("The system cannot find the file specified", applicationName);
         }

         var startInfo = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
         startInfo.ArgumentList.Add("-c");
         // The command line is split into arguments by the shell's rules.
         startInfo.ArgumentList.Add($"kill -STOP $$; exec {switchUser}\"$0\" {commandLine}");
         startInfo.ArgumentList.Add(applicationName);
         foreach (var variable in environmentVariables)
         {
            if (variable.Value == null)
            {
               startInfo.Environment.Remove(variable.Key);
            }
            else
            {
               startInfo.Environment[variable.Key] = variable.Value;
            }
         }

         var process = Process.Start(startInfo);
         lock (ProcessIds)
         {
            ProcessIds[process.Handle] = process.Id;
         }
         // Wait until the process has stopped itself, so that a resume cannot come first.
         var deadline = DateTime.UtcNow.AddSeconds(10);
         while (!process.HasExited && !IsStopped(process.Id) && DateTime.UtcNow < deadline)
         {
            Thread.Sleep(1);
         }
         return process;
      }

      internal static int ProcessIdOf(IntPtr processHandle)
      {
         lock (ProcessIds)
         {
            return ProcessIds[processHandle];
         }
      }

      private static bool IsStopped(int processId)
      {
         return Stat(processId)?[0] == "T";
      }

      internal static int ParentOf(int processId)
      {
         var stat = Stat(processId);
         return stat == null ? 0 : int.Parse(stat[1]);
      }

      /// <summary>The fields of /proc/[pid]/stat after the command name, null once the process is gone.</summary>
      private static string[] Stat(int processId)
      {
         try
         {
            var stat = File.ReadAllText($"/proc/{processId}/stat");
            return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
         }
         catch (IOException)
         {
            return null;
         }
      }
   }

   public static class SystemControl
   {
      private const int SigInt = 2;

      /// <summary>Sends the process SIGINT, what Ctrl+C sends on a console.</summary>
      public static void FreeConsoleAndSendCtrlC(int processId)
      {
         NativeMethods.kill(processId, SigInt);
      }
   }

   /// <summary>
   /// Ends the registered service processes that are still running when the manager's process
   /// exits, as a job object does on Windows.
   /// </summary>
   public sealed class ProcessMonitor
   {
      private const int SigKill = 9;
      private readonly List<int> _processIds = new List<int>();

      private ProcessMonitor()
      {
         AppDomain.CurrentDomain.ProcessExit += (sender, e) => EndProcesses();
      }

      public static ProcessMonitor Instance { get; } = new ProcessMonitor();

      public void AddProcess(IntPtr processHandle)
      {
         lock (_processIds)
         {
            _processIds.Add(ProcessUtilities.ProcessIdOf(processHandle));
         }
      }

      private void EndProcesses()
      {
         lock (_processIds)
         {
            // Only processes that are still this process's children: an ended one's id may be reused.
            _processIds.FindAll(id => ProcessUtilities.ParentOf(id) == Environment.ProcessId)
               .ForEach(id => NativeMethods.kill(id, SigKill));
         }
      }
   }

   internal static class NativeMethods
   {
      [DllImport("libc", SetLastError = true)]
      internal static extern int kill(int pid, int sig);
   }
}
