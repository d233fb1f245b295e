/*
 * Builds the executable path, command-line arguments, environment variables and credentials needed
 * to start one service from its launchable and service-group settings. The constructor reads the
 * group's properties and picks the path and arguments according to the descriptor's start type. It
 * then assembles the environment through GetBaseEnvironmentVariables and decrypts any stored
 * account password. All values are fixed at construction and exposed through read-only properties
 * for Pod and RunningServiceProcess.
 */
using System;
using System.IO;
using NationalInstruments.Skyline.MessageBus;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
    public class ProcessLaunchInfo
    {
        public const string DefaultLauncherExecutableName = "NationalInstruments.SkylineService.exe";

        public ProcessLaunchInfo(ServiceLaunchable launchable, bool impersonate)
        {
            // Assumes exactly one group with this name; Pod's constructor checks that before any
            // launch builds this object.
            var serviceGroup = launchable.ServiceDescriptor.ServiceGroups.SingleOrDefault(iterator => iterator.Name == launchable.ServiceGroupName);
            var serviceName = launchable.Name;
            var startType = launchable.ServiceDescriptor.StartType;

            // Default path: the launcher executable in the application directory. It is kept
            // unless an Executable start type names its own program.
            Path = System.IO.Path.Combine(SkylinePathConstants.ApplicationDirectory, DefaultLauncherExecutableName);
            string executable = null;
            string userAccountName = null;
            string encryptedUserAccountPassword = null;
            string decryptedPassword = null;
            string arguments = String.Empty;

            if (serviceGroup.Properties != null)
            {
                // Keys are the SkylineExeProperties member names, and a missing key leaves the out
                // value null.
                serviceGroup.Properties.TryGetValue(SkylineExeProperties.Executable.ToString(), out executable);

                // A missing Arguments key gives an empty string rather than null.
                if (!serviceGroup.Properties.TryGetValue(SkylineExeProperties.Arguments.ToString(), out arguments))
                {
                    arguments = String.Empty;
                }

                serviceGroup.Properties.TryGetValue(SkylineExeProperties.UserAccountName.ToString(), out userAccountName);

                serviceGroup.Properties.TryGetValue(SkylineExeProperties.UserAccountPassword.ToString(), out encryptedUserAccountPassword);
            }

            if (startType == ServiceStartType.Executable)
            {
                // For the Executable start type, a configured executable runs with the configured
                // arguments. Without one, the default launcher runs with just the service name as
                // its argument.
                if (!String.IsNullOrEmpty(executable))
                {
                    Path = executable;
                    Arguments = arguments;
                }
                else
                {
                    Arguments = serviceName;
                }
            }
            else
            {
                // Every other start type runs the default launcher; for service "Foo" the
                // arguments are "ExecutableLauncher Foo".
                Arguments = string.Join(" ", "ExecutableLauncher", serviceName);
            }

            // Receives the raw executable and arguments properties, which only the
            // ExecutableCommandLine start type passes on as environment variables.
            EnvironmentVariables = GetBaseEnvironmentVariables(serviceGroup, executable, arguments, startType);
            // Without an encrypted password, UserAccountPassword stays null.
            if (!string.IsNullOrEmpty(encryptedUserAccountPassword))
            {
                try
                {
                    decryptedPassword = CryptoUtilities.DecryptString(encryptedUserAccountPassword, ServiceManager.Rsa);
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    // A decryption failure becomes a ServiceLaunchException quoting the path and
                    // arguments, which Pod's Launch reports as a failed launch.
                    throw new ServiceLaunchException($"Failed to start process: '{Path}' args: '{Arguments}'. " +
                        $"Unable to decrypt password: {e.Message}", e);
                }
            }
            UserAccountName = userAccountName;
            UserAccountPassword = decryptedPassword;
            Impersonate = impersonate;
        }

        public string Path { get; }

        public string Arguments { get; }

        public IDictionary<string, string> EnvironmentVariables { get; }

        public string UserAccountName { get; }

        public string UserAccountPassword { get; }

        public bool Impersonate { get; }

        /// <summary>
        /// Adds the node name first, then the group name for a named non-default group, then the
        /// launcher file and arguments for ExecutableCommandLine. The group's own variables come
        /// last via the indexer, so a group variable with an existing key replaces the earlier
        /// value.
        /// </summary>
        private Dictionary<string, string> GetBaseEnvironmentVariables(ServiceGroup group, string path, string arguments, ServiceStartType startType)
        {
            var initialEnvironmentVariables = new Dictionary<string, string>
            {
                [SkylineEnvironmentConstants.NodeName] = ManagedServiceBase.NodeName
            };

            if (!string.IsNullOrEmpty(group.Name) && group.Name != SkylineEnvironmentConstants.DefaultServiceGroupName)
            {
                initialEnvironmentVariables[SkylineEnvironmentConstants.ServiceGroupName] = group.Name;
            }

            if (startType == ServiceStartType.ExecutableCommandLine)
            {
                initialEnvironmentVariables[SkylineEnvironmentConstants.LauncherFileName] = path;
                initialEnvironmentVariables[SkylineEnvironmentConstants.LauncherArguments] = arguments;
            }

            if (group.EnvironmentVariables != null)
            {
                foreach (var envVar in group.EnvironmentVariables)
                {
                    initialEnvironmentVariables[envVar.Key] = envVar.Value;
                }
            }

            return initialEnvironmentVariables;
        }
    }
}
