using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.ServiceManager.DataObjects
{
   /// <summary>
   /// Specifies Service Manager-specific error codes.
   /// </summary>
   public static class ErrorCodes
   {
      /// <summary>
      /// The error code for when there are duplicate process IDs on different nodes.
      /// </summary>
      public static readonly ErrorCode ServiceManagerDuplicateProcessIdsOnNodes = ErrorCode.Register("ServiceManager", "DuplicateProcessIdsOnNodes");
      /// <summary>
      /// The error code for when there are duplicate service process registrations.
      /// </summary>
      public static readonly ErrorCode ServiceManagerDuplicateRegistration = ErrorCode.Register("ServiceManager", "DuplicateRegistration");
      /// <summary>
      /// The error code for when killing a spawned process fails.
      /// </summary>
      public static readonly ErrorCode ServiceManagerKillProcessFailed = ErrorCode.Register("ServiceManager", "KillProcessFailed");
   }
}
