namespace NationalInstruments.Skyline.ServiceManager.Internal
{
   /// <summary>
   /// Interface for a process factory that returns different types of managed processes
   /// </summary>
   public interface IProcessFactory
   {
      /// <summary>
      /// Create a process that can launch a managed service.
      /// </summary>
      /// <returns>An <see cref="IManagedProcess"/> that can be used to launch a managed service.</returns>
      IManagedProcess CreateServiceProcess();
   }
}
