using NationalInstruments.Skyline.ServiceManager.Actors;
using NationalInstruments.Skyline.ServiceManagerShell;

namespace NationalInstruments.Skyline.ServiceManager.Helpers
{
   /// <summary>
   /// Fixed metadata for the actors this service creates; the shell is a child of the router, so
   /// its path nests under it.
   /// </summary>
   public static class ActorPaths
   {
      public static readonly ActorMetadata MessageRouter = new ActorMetadata(Actors.MessageRouter.ModuleName);
      public static readonly ActorMetadata ServiceManagerShell = new ActorMetadata(Shell.ModuleName, MessageRouter);
   }
}
