using NationalInstruments.Skyline.ServiceManager.Actors;
using NationalInstruments.Skyline.ServiceManagerShell;

namespace NationalInstruments.Skyline.ServiceManager.Helpers
{
   /// <summary>
   /// Fixed metadata for the actors this service creates; the shell, the service launcher and the
   /// services are children of the root, so their paths nest under it.
   /// </summary>
   public static class ActorPaths
   {
      public static readonly ActorMetadata MessageRouter = new ActorMetadata(Actors.MessageRouter.ModuleName);
      public static readonly ActorMetadata ServiceManagerShell = new ActorMetadata(Shell.ModuleName, MessageRouter);
      public static readonly ActorMetadata ServiceLauncher = new ActorMetadata(Actors.ServiceLauncher.ModuleName, MessageRouter);
      public static readonly ActorMetadata Services = new ActorMetadata(Actors.Services.ModuleName, MessageRouter);
   }
}
