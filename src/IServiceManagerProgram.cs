namespace NationalInstruments.Skyline.ServiceManager
{
   /// <summary>
   /// Entry points the service host calls for run, start, stop and power-suspend transitions.
   /// </summary>
   internal interface IServiceManagerProgram
   {
      /// <summary>Runs the service.</summary>
      /// <param name="impersonate">Run impersonate service.</param>
      /// <returns>Returns the exit code for the service.</returns>
      ServiceManagerProgramExitCode Run(bool impersonate);

      /// <summary>Starts the Service Manager.</summary>
      /// <param name="args">Command line parameters.</param>
      void Start(string[] args);

      /// <summary>Stops the Service Manager.</summary>
      void Stop();

      /// <summary>Suspends the Service Manager.</summary>
      void Suspend();

      /// <summary>Resumes the Service Manager from a suspended state.</summary> 
      void ResumeSuspend();
   }

   /// <summary>Program exit code.</summary>
   [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
   enum ServiceManagerProgramExitCode
   {
      /// <summary>
      /// The numeric values become the process exit code, so they must stay 0 for success and 1 for
      /// error.
      /// </summary>
      Success = 0,
      Error = 1
   }
}
