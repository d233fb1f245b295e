using System;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
   /// <summary>
   /// Defines the interface for a managed process
   /// </summary>
   public interface IManagedProcess : IDisposable
   {
      /// <summary>
      /// Gets the process Id of the process
      /// </summary>
      int? Id { get; }

      /// <summary>
      /// Gets the exit code of the process
      /// </summary>
      int? ExitCode { get; }

      /// <summary>
      /// Event raised when the process exits
      /// </summary>
      event EventHandler Exited;

      /// <summary>
      /// Launches a process.
      /// </summary>
      /// <param name="launchInfo">The launch information needed to launch the process.</param>
      void Launch(ProcessLaunchInfo launchInfo);

      /// <summary>
      /// Attaches to an already running process.
      /// </summary>
      /// <param name="processId">The process id of the process to attach to.</param>
      void Attach(int processId);

      /// <summary>
      /// Stops the process.
      /// </summary>
      /// <remarks>The stop request <see cref="ServiceLauncher.StopServiceRequest.TimeoutMs"/> is used unless
      /// the processId is 0.</remarks>
      /// <param name="stopRequest">Stop request</param>
      [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      void Stop(ServiceLauncher.StopServiceRequest stopRequest);
   }
}
