/*
 * Main builds this host and runs the service manager program on it. Run registers one handler for
 * both SIGINT and SIGTERM that asks the program to stop, then blocks in program.Run, whose result
 * becomes the process exit code. Disposing the host removes both registrations.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.Skyline.ServiceManager
{
   /// <summary>
   /// Runs the program on the console until Ctrl+C (SIGINT) or SIGTERM asks it to stop.
   /// </summary>
   internal sealed class ConsoleServiceControlManager : IServiceControlManager
   {
      private PosixSignalRegistration _sigInt;
      private PosixSignalRegistration _sigTerm;

      public static int Main(string[] args)
      {
         using (var host = new ConsoleServiceControlManager())
         {
            return (int)host.Run(new ServiceManagerProgram());
         }
      }

      public ServiceManagerProgramExitCode Run(IServiceManagerProgram program)
      {
         Action<PosixSignalContext> stop = context =>
         {
            // Cancelling the default signal action keeps the process alive, so it ends only when
            // program.Run returns.
            context.Cancel = true;
            program.Stop();
         };
         _sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
         _sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
         return program.Run(false);
      }

      public void Dispose()
      {
         _sigInt?.Dispose();
         _sigTerm?.Dispose();
      }
   }
}
