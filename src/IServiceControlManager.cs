using System;

namespace NationalInstruments.Skyline.ServiceManager
{
   /// <summary>
   /// Disposable host that runs a program and reports its exit code.
   /// </summary>
   internal interface IServiceControlManager : IDisposable
   {
      /// <summary>Runs the service.</summary>
      /// <param name="program">The program to run.</param>
      /// <returns>Returns the exit code for the program.</returns>
      ServiceManagerProgramExitCode Run(IServiceManagerProgram program);
   }
}
