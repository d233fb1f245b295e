// Stand-in for the maker's message library (not served by any registry): the enumerations that
// the service manager's messages and descriptor files use.
namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
   /// <summary>
   /// The state of a service instance. The tracker and the service processes name the same states
   /// in two vocabularies; each name of the second stands for the state of the first that it
   /// equals, so a state set under one name is read under the other.
   /// </summary>
   public enum ServiceState
   {
      NotRegistered,
      Initializing,
      Running,
      Stopping,
      Stopped,
      AppFailed,
      AppCrashed,
      RemoteNodeHeartbeatLost,

      DEAD = NotRegistered,
      WAITING_FOR_LAUNCH = Initializing,
      IDLE = Running,
      LAUNCH_FAILED = AppFailed,
      DEPENDENCIES_SATISFIED = Stopped,
      WAITING_FOR_DEPENDENCIES = Stopped,
      RESTART_REQUIRED = Stopped
   }

   public enum LaunchState
   {
      OPTIONS,
      RESTART,
      LAUNCHED,
      LAUNCH_FAILED,
      AlREADY_RUNNING,
      RUNNING
   }

   public enum ServiceStartMode
   {
      Unknown,
      Auto,
      Keep,
      Immediate
   }

   public enum ServiceStartType
   {
      Unknown,
      Exe,
      Launcher
   }

   /// <summary>Keys of a service group's Properties.</summary>
   public enum SkylineExeProperties
   {
      Path,
      LauncherFileName,
      LauncherArguments,
      LauncherDomain,
      LauncherPassword
   }
}
