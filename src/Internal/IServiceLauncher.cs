namespace NationalInstruments.Skyline.ServiceManager.Internal
{
   /// <summary>
   /// Interface representing a service launcher.  Similar to the ServiceLauncher actor, but not
   /// an actor to make use in non-actor code easier and to aid in unit testing
   /// </summary>
   public interface IServiceLauncher
   {
      /// <summary>
      /// Notify the a launch result
      /// </summary>
      /// <param name="response">Launch response to notify</param>
      void NotifyLaunchResult(ServiceLauncher.LaunchResult response);

      /// <summary>
      /// Notify that a process has stopped.
      /// </summary>
      /// <param name="notification">The process exit notification.</param>
      void NotifyServiceStopped(ServiceLauncher.ServiceHasStoppedNotification notification);

      /// <summary>
      /// Removes a process from the list of processes.
      /// </summary>
      /// <remarks>The process wrapper is not disposed off, as this is called as part of processing an exit notification.  Trying to dispose off the process wrapper
      /// from its own Exit event may result in a deadlock</remarks>
      /// <param name="serviceGuid">The guid of the service of the process to remove.</param>
      void RemoveProcess(string serviceGuid);
   }
}
