// Stand-in for the maker's utilities library (not served by any registry): the node name, the
// environment variables that pass a service its identity, and the folders the service manager uses.
using System;
using System.IO;

namespace NationalInstruments.Skyline.SkylineUtilities
{
   public static class SkylineEnvironmentConstants
   {
      public const string DefaultServiceGroupName = "Default";
      public const string NodeName = "SKYLINE_NODE_NAME";
      public const string ServiceGuid = "SKYLINE_SERVICE_GUID";
      public const string ServiceGroupName = "SKYLINE_SERVICE_GROUP_NAME";
      public const string LauncherFileName = "SKYLINE_LAUNCHER_FILE_NAME";
      public const string LauncherArguments = "SKYLINE_LAUNCHER_ARGUMENTS";
   }

   public static class ManagedServiceBase
   {
      /// <summary>The node name the service manager passes its services, else the machine name.</summary>
      public static string NodeName => Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.NodeName) ?? Environment.MachineName;
   }
}

namespace NationalInstruments.Skyline.MessageBus
{
   public static class SkylinePathConstants
   {
      public static string ApplicationDirectory => AppContext.BaseDirectory;

      /// <summary>The data folder: SKYLINE_DATA_DIR, else "Skyline" in the user's local application data.</summary>
      public static string DataDirectory => Environment.GetEnvironmentVariable("SKYLINE_DATA_DIR") ??
                                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skyline");

      public static string ServiceDescriptorInstallationDirectory => Path.Combine(DataDirectory, "Install", "ServiceDescriptors");

      public static string ServiceDescriptorsConfigurationDirectory => Path.Combine(DataDirectory, "Config", "ServiceDescriptors");

      public static string KeysDirectory => Path.Combine(DataDirectory, "Keys");
   }
}
