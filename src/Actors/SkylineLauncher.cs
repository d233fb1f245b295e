/*
 * Runs one service process for one service group as an Akka actor. The constructor either attaches
 * to an already running process by id or launches a new one, and reports the outcome to the
 * launcher actor as a LaunchResult. A launched process is created suspended with its environment
 * variables and optional impersonation, registered with the ProcessMonitor, and then resumed. The
 * process's Exited event is turned into a private message, and stop and unavailable requests
 * record state that the exit handler later reads. From that state the exit handler picks the
 * console message and, unless the service was marked unavailable, notifies the launcher before the
 * actor stops itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
    public sealed class SkylineLauncher : SkylineReceiveActor
    {
        private static readonly string ModuleName = "SkylineLauncher";

        private readonly IActorRef _serviceLauncher;
        private readonly ServiceGroup _serviceGroup;
        /// <summary>
        /// Null until an attach or launch succeeds, and reset to null when one fails; stop requests
        /// are ignored while it is null.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Set by a stop request before the process is ended. A non-null value at exit marks a
        /// requested stop, and its Kill flag selects "killed" over "stopped" in the exit message.
        /// </summary>
        private ServiceLauncher.StopServiceRequest _stopRequest;
        private readonly string _serviceName;
        private readonly string _serviceGuid;
        private readonly ServiceStartType _startType;
        /// <summary>
        /// Set by ServiceUnavailableRequest. At exit it makes the message say "not found" and
        /// suppresses the ServiceHasStoppedNotification to the launcher.
        /// </summary>
        private bool _serviceUnavailable;
        private bool _disposed;

        public SkylineLauncher(IActorRef serviceLauncher, ServiceLaunchable launchable, bool attachOnly) : base (ModuleName)
        {
            _serviceLauncher = serviceLauncher;
            // SingleOrDefault returns null when no group matches, which becomes the
            // ArgumentException below. It throws InvalidOperationException if several groups share
            // the name.
            _serviceGroup = launchable.ServiceDescriptor.ServiceGroups.SingleOrDefault(it => it.Name == launchable.ServiceGroupName);
            if (_serviceGroup == null)
            {
                throw new ArgumentException($"Cannot find service group name {launchable.ServiceGroupName} in service descriptor for {launchable.Name}");
            }
            _serviceName = launchable.Name;
            _serviceGuid = launchable.ServiceGuid;
            _startType = launchable.ServiceDescriptor.StartType;

            // The Exited event of the process is delivered to the actor as a ProcessExited
            // message, so exit handling runs in the actor's normal message processing.
            Receive<ProcessExited>(m => HandleProcessExited());
            Receive<ServiceLauncher.StopServiceRequest>(m => Handle(m));
            Receive<ServiceLauncher.ServiceUnavailableRequest>(m => Handle(m));

            if (attachOnly)
            {
                // Attaching uses the process id carried by the launchable; nothing is started.
                Attach(launchable.ProcessId);
            }
            else
            {
                Launch();
            }
        }

        /// <summary>
        /// A marker message with no data, posted from the process's Exited event handler.
        /// </summary>
        private class ProcessExited
        {
        }

        private void HandleProcessExited()
        {
            var name = _serviceName;
            // The group name is appended only for a non-default group. For example, service "Foo"
            // in group "Alt" yields "Foo.Alt", while the default or an empty group name leaves
            // "Foo".
            if (!string.IsNullOrEmpty(_serviceGroup.Name) && !string.Equals(_serviceGroup.Name, SkylineEnvironmentConstants.DefaultServiceGroupName, StringComparison.Ordinal))
            {
                name = $"{name}.{_serviceGroup.Name}";
            }

            string exitMessage;
            if (_serviceUnavailable)
            {
                exitMessage = $"Service {ManagedServiceBase.NodeName} - {name} not found";
            }
            else
            {
                // Report a clean, graceful stop
                var normalStop = (_stopRequest != null);
                // ExitCode is read only when no stop was requested, where it reports the process's
                // own exit code. A requested stop uses the recorded request's Kill flag instead.
                exitMessage = normalStop ? $"Service {ManagedServiceBase.NodeName} - {name} {(_stopRequest.Kill ? "killed" : "stopped")}" : $"Service {ManagedServiceBase.NodeName} - {name} stopped with Exit Code = '{_process.ExitCode}'";
                // normalStop tells the launcher whether the exit followed a StopServiceRequest or
                // was unexpected.
                _serviceLauncher.Tell(new ServiceLauncher.ServiceHasStoppedNotification(_serviceName, _serviceGroup.Name, _serviceGuid, normalStop));
            }

            ServiceManager.NetConsoleDisplay.Tell(exitMessage, null);
            Context.Stop(Self);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void Attach(int processId)
        {
            try
            {
                _process = Process.GetProcessById(processId);
                // Without EnableRaisingEvents the Exited event is not raised, and no ProcessExited
                // message would ever arrive.
                _process.EnableRaisingEvents = true;
                // Self is captured in a local because the event handler runs outside the actor's
                // message processing, where Self is not available.
                var myself = Self;
                _process.Exited += (o, e) => myself.Tell(new ProcessExited());
                _serviceLauncher.Tell(new ServiceLauncher.LaunchResult(true, ServiceLauncher.LaunchType.Attach, _serviceName, _serviceGroup.Name, _serviceGuid, _process.Id, string.Empty));
            }
            catch (Exception e)
            {
                // The failure report carries the requested processId, since no Process object was
                // obtained.
                _serviceLauncher.Tell(new ServiceLauncher.LaunchResult(false, ServiceLauncher.LaunchType.Attach, _serviceName, _serviceGroup.Name, _serviceGuid, processId, $"Failed to attach to existing process: '{processId}'. Exception Text: '{e.Message}'"));
                _process = null;
                Context.Stop(Self);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void Launch()
        {
            // This default executable is used unless an Exe start type supplies a LauncherFileName
            // property.
            var applicationName = Path.Combine(SkylinePathConstants.ApplicationDirectory, "NationalInstruments.SkylineService.exe");
            var environmentVariables = new Dictionary<string, string>();
            var arguments = string.Empty;

            // Get masquerading parameters
            string launcherFile = null;
            string launcherDomain = null;
            string launcherPassword = null;
            string decryptedPassword = null;
            // Properties are optional. TryGetValue leaves a missing key's value null, so arguments
            // is reset to empty when its key is absent.
            if (_serviceGroup.Properties != null)
            {
                _serviceGroup.Properties.TryGetValue(SkylineExeProperties.LauncherFileName.ToString(), out launcherFile);

                if (!_serviceGroup.Properties.TryGetValue(SkylineExeProperties.LauncherArguments.ToString(), out arguments))
                {
                    arguments = string.Empty;
                }

                _serviceGroup.Properties.TryGetValue(SkylineExeProperties.LauncherDomain.ToString(), out launcherDomain);
                _serviceGroup.Properties.TryGetValue(SkylineExeProperties.LauncherPassword.ToString(), out launcherPassword);
            }
 
// ReSharper disable once SwitchStatementMissingSomeCases
            string processCommandLine;
            // An Exe start with a launcher file runs that file with the configured arguments. An
            // Exe start without one runs the default executable with the service name as its
            // command line. Any other start type gets "ExecutableLauncher <name>", for example
            // "ExecutableLauncher Foo".
            switch (_startType)
            {
                case ServiceStartType.Exe:
                    if (!string.IsNullOrEmpty(launcherFile))
                    {
                        /*
                            * This is a masqueraded process
                            */
                        applicationName = launcherFile;
                        processCommandLine = arguments;
                    }
                    else
                    {
                        /*
                            * This is a launched process. Arguments are passed through SkylineEnvironmentConstants
                            */
                        processCommandLine = _serviceName;
                    }
                    break;
                default:
                    processCommandLine = string.Join(" ", "ExecutableLauncher", _serviceName);
                    break;
            }

            // The password is decrypted before any process is created. On failure the launcher
            // gets a failed result with process id 0, and the actor stops without starting
            // anything.
            if (!string.IsNullOrEmpty(launcherPassword))
            {
                try
                {
                    decryptedPassword = CryptoUtilities.DecryptString(launcherPassword, ServiceManager.Rsa);
                }
                catch (Exception e)
                {
                    var errorText = $"Failed to start process: '{applicationName}' args: '{processCommandLine}'. Unable to decrypt password: {e.Message}";
                    _serviceLauncher.Tell(new ServiceLauncher.LaunchResult(false, ServiceLauncher.LaunchType.Launch, _serviceName, _serviceGroup.Name, _serviceGuid, 0, errorText));
                    _process = null;
                    Context.Stop(Self);
                    return;
                }
            }

// ReSharper disable once SwitchStatementMissingSomeCases
            switch (_startType)
            {
                // For the Launcher start type, the launcher file and arguments go to the default
                // executable through environment variables rather than the command line. The
                // launcher file may be null here.
                case ServiceStartType.Launcher:
                    /*
                        * This is a launched process - we need to pass arguments through ENV vars
                        */
                    environmentVariables[SkylineEnvironmentConstants.LauncherFileName] = launcherFile;
                    environmentVariables[SkylineEnvironmentConstants.LauncherArguments] = arguments;
                    break;
            }

            // Node name and service GUID are always passed. The group name is passed only for a
            // non-default group, matching the naming rule used in the exit message.
            environmentVariables[SkylineEnvironmentConstants.NodeName] = ManagedServiceBase.NodeName;
            environmentVariables[SkylineEnvironmentConstants.ServiceGuid] = _serviceGuid;
            if (!string.IsNullOrEmpty(_serviceGroup.Name) && !string.Equals(_serviceGroup.Name, SkylineEnvironmentConstants.DefaultServiceGroupName, StringComparison.Ordinal))
            {
                environmentVariables[SkylineEnvironmentConstants.ServiceGroupName] = _serviceGroup.Name;
            }
            if (_serviceGroup.EnvironmentVariables != null)
            {
                // The group's own variables are applied last, so they override any entry set above
                // that has the same key.
                foreach (var v in _serviceGroup.EnvironmentVariables)
                {
                    environmentVariables[v.Key] = v.Value;
                }
            }
            try
            {
                // A configured domain selects impersonated creation with the decrypted password.
                // That password is still null when no password property was set.
                if (string.IsNullOrEmpty(launcherDomain))
                {
                    // The process stays suspended until ResumeProcess, so the Exited hookup and
                    // the ProcessMonitor registration are in place before it runs.
                    _process = ProcessUtilities.CreateSuspendedProcess(applicationName, processCommandLine, environmentVariables);
                }
                else
                {
                    _process = ProcessUtilities.CreateSuspendedImpersonatedProcess(applicationName, processCommandLine, environmentVariables, launcherDomain, decryptedPassword);
                }

                _process.EnableRaisingEvents = true;
                var myself = Self;
                _process.Exited += (o, e) => myself.Tell(new ProcessExited());

                // Register the process handle with the ProcessMonitor
                ProcessMonitor.Instance.AddProcess(_process.Handle);

                // Success is reported only after the resume, together with the real process id.
                ProcessUtilities.ResumeProcess(_process);
                _serviceLauncher.Tell(new ServiceLauncher.LaunchResult(true, ServiceLauncher.LaunchType.Launch, _serviceName, _serviceGroup.Name, _serviceGuid, _process.Id, string.Empty));
            }
            catch (Exception e)
            {
                // A launch failure is reported with process id 0.
                _serviceLauncher.Tell(new ServiceLauncher.LaunchResult(false, ServiceLauncher.LaunchType.Launch, _serviceName, _serviceGroup.Name, _serviceGuid, 0, $"Failed to start process: '{applicationName}' args: '{processCommandLine}'. Exception Text: '{e.Message}'"));
                // A process created before the failure is still suspended: end it and release it.
                _process?.Kill();
                _process?.Dispose();
                _process = null;
                Context.Stop(Self);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void Handle(ServiceLauncher.StopServiceRequest request)
        {
            // A request that arrives with no process is ignored, and _stopRequest stays null.
            if (_process == null)
            {
                return;
            }

            // Recorded first, so that the later ProcessExited is reported as a requested stop even
            // when ending the process happens elsewhere.
            _stopRequest = request;

            // A kill request ends the process at once with no grace period. Any exception is
            // swallowed, and the exit report still follows from the Exited event if the process
            // ends.
            if (request.Kill)
            {
                try
                {
                    _process.Kill();
                }
                catch
                {
                    // We most likely don't have permissions to terminate this process, or it has already stopped.
                    // There is no real recovery possible here.
                }

                return;
            }

            // A service with a reply-to queue is asked to shut itself down over the message bus
            // and is not forced here. Its exit arrives later through the Exited event.
            if (!string.IsNullOrEmpty(request.Instance.ReplyToQueue))
            {
                // If the target service has a reply to queue, then send a shutdown request and return.
                // Assume the service will do the right thing and expect us to respect that.
                PublishRoutedMessage(new ServiceShutdownRoutedMessage(request.Instance.ReplyToQueue));
                return;
            }

            // During an overall shutdown the process first gets a Ctrl+C so that it can exit
            // cleanly.
            if (ServiceManager.ShuttingDown)
            {
                SystemControl.FreeConsoleAndSendCtrlC(_process.Id);
            }

            // Outside an overall shutdown the process is killed immediately. During one, it gets
            // up to 10000 ms to exit and is killed only if it is still running after that.
            try
            {
                // Only give the process some time to clean up if this is part of an overall shutdown
                if (!ServiceManager.ShuttingDown || !_process.WaitForExit(10000))
                {
                    _process.Kill();
                }
            }
            catch (Win32Exception)
            {
                // We most likely don't have permissions to terminate this process, or it has already stopped.
                // There is no real recovery possible here.
            }
            catch (InvalidOperationException)
            {
                // We most likely don't have permissions to terminate this process, or it has already stopped.
                // There is no real recovery possible here.
            }
        }

        /// <summary>
        /// This only sets a flag that changes the exit message. The reply, Done, lets a waiting Ask
        /// complete; a null reply would be refused by an actor sender and restart this one.
        /// </summary>
        private void Handle(ServiceLauncher.ServiceUnavailableRequest request)
        {
            // The flag is read only when the process exits, where it changes the exit message and
            // suppresses the stop notification.
            _serviceUnavailable = true;
            Sender.Tell(Akka.Done.Instance, Self);
        }

        protected override void Dispose(bool disposing)
        {
            // _disposed keeps the process from being disposed twice; the base Dispose is called on
            // every path.
            if (disposing && !_disposed)
            {
                _disposed = true;
                if (_process != null)
                {
                    _process.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
