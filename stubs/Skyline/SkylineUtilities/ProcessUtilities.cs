// Stand-in for the maker's utilities library (not served by any registry): starting a service
// process suspended, under the manager's account or another one, resuming it, and asking it to
// end, done with Linux signals. The process stops itself (SIGSTOP) before it runs the program,
// so nothing of the program runs until it is resumed (SIGCONT).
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
      private const int SigStop = 19;
      private const int SigCont = 18;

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
         // Wait until the process has stopped itself, so that a resume cannot come first.
         var deadline = DateTime.UtcNow.AddSeconds(10);
         while (!process.HasExited && !IsStopped(process.Id) && DateTime.UtcNow < deadline)
         {
            Thread.Sleep(1);
         }
         return process;
      }

      private static bool IsStopped(int processId)
      {
         try
         {
            var stat = File.ReadAllText($"/proc/{processId}/stat");
            return stat.Substring(stat.LastIndexOf(')') + 2, 1) == "T";
         }
         catch (IOException)
         {
            return false;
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
   /// Stand-in: the real monitor puts the service processes in a job object so that they end with
   /// the manager. Linux has no job objects; the manager stops its services when it shuts down.
   /// </summary>
   public sealed class ProcessMonitor
   {
      public static ProcessMonitor Instance { get; } = new ProcessMonitor();

      public void AddProcess(IntPtr processHandle)
      {
      }
   }

   internal static class NativeMethods
   {
      [DllImport("libc", SetLastError = true)]
      internal static extern int kill(int pid, int sig);
   }
}
