/*
 * Manages the process lifetime of one service instance for the service launcher. Launch starts a
 * new process and Attach adopts a running one, and either way the result goes to IServiceLauncher
 * through NotifyLaunchResult. Both paths subscribe to the process's Exited event. That leads to
 * HandleProcessExited, which reports the stop and asks the launcher to remove the entry for this
 * service GUID. StopService either publishes a shutdown message to the service's reply queue or
 * stops the process directly, and records the request so the exit report can say whether the
 * service was killed or stopped. Launch, Attach, StopService and the exit handler all take one
 * lock that guards the shared process, launch type and stop request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.ServiceManager.Actors;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using ServiceGroup = NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages.ServiceGroup;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
    /// <summary>
    /// Holds the managed process and the messaging actor it was given, and disposing releases both.
    /// </summary>
    public sealed class Pod : IDisposable
    {
        /// <summary>
        /// Module name given to every actor that BuildActor creates.
        /// </summary>
        private static readonly string ModuleName = "SkylineLauncher";

        private readonly IServiceLauncher _serviceLauncher;
        private readonly ServiceLaunchable _launchable;
        private readonly IMessagingActor _messageManager;
        private readonly IProcessFactory _processFactory;
        private readonly ServiceGroup _serviceGroup;
        private IManagedProcess _executingProcess;
        /// <summary>
        /// Records whether the last start was a Launch or an Attach, and is echoed in launch
        /// results and stop notifications.
        /// </summary>
        private ServiceLauncher.LaunchType _launchType;
        /// <summary>
        /// Stays null until StopService reaches a running process. HandleProcessExited uses null to
        /// tell an unrequested exit, whose message includes the exit code, from a requested one.
        /// </summary>
        private ServiceLauncher.StopServiceRequest _stopRequest;
        private readonly string _serviceName;
        private readonly string _serviceGuid;
        /// <summary>
        /// Set by HandleServiceUnavailable; when true, the exit handler prints a "not found"
        /// message and skips NotifyServiceStopped.
        /// </summary>
        private bool _serviceUnavailable = false;
        private readonly bool _impersonate;
        private readonly object _lock;
        private bool _disposed = false;

        public Pod(IServiceLauncher serviceLauncher, ServiceLaunchable launchable, IMessagingActor messageManager, IProcessFactory processFactory, bool impersonate)
        {
            _serviceLauncher = serviceLauncher;
            _launchable = launchable;
            _messageManager = messageManager;
            _processFactory = processFactory;
            // Exactly one group must match. With none, the ArgumentException below is thrown; with
            // more than one, SingleOrDefault throws InvalidOperationException. This check lets
            // ProcessLaunchInfo and the exit handler use the group without null tests.
            _serviceGroup = launchable.ServiceDescriptor.ServiceGroups.SingleOrDefault(it => it.Name == launchable.ServiceGroupName);
            if (_serviceGroup == null)
            {
                throw new ArgumentException("Cannot find service group name " + launchable.ServiceGroupName
                                            + " in service descriptor for " + launchable.Name);
            }
            _serviceName = launchable.Name;
            _serviceGuid = launchable.ServiceGuid;
            _impersonate = impersonate;
            _lock = new Object();
        }

        /// <summary>
        /// Static, so callers can build the actor Pod needs before constructing it.
        /// </summary>
        public static IMessagingActor BuildActor()
        {
            return new MessagingActor(ModuleName);
        }

        public void Launch()
        {
            lock (_lock)
            {
                // Set before the try so that a failure result also reports a Launch.
                _launchType = ServiceLauncher.LaunchType.Launch;

                try
                {
                    // Throws ServiceLaunchException if the stored password cannot be decrypted;
                    // the catch below then reports a failed launch.
                    var launchInfo = new ProcessLaunchInfo(_launchable, _impersonate);
                    // The service receives its own GUID through the environment, alongside the
                    // variables ProcessLaunchInfo built.
                    launchInfo.EnvironmentVariables.Add(SkylineEnvironmentConstants.ServiceGuid, _serviceGuid);

                    // The null-conditional makes a null initializer list behave like an empty one,
                    // and in both cases no variable is added.
                    if (_serviceGroup.Initializers?.Any() == true)
                    {
                        launchInfo.EnvironmentVariables.Add(SkylineEnvironmentConstants.LauncherInitializerProcesses,
                            BuildInitProcessJson(_serviceGroup.Initializers));
                    }

                    _executingProcess = _processFactory.CreateServiceProcess();
                    _executingProcess.Launch(launchInfo);
                    // Routes the process's exit into HandleProcessExited, which reports the stop
                    // and removes this service's entry from the launcher.
                    _executingProcess.Exited += (o, e) => { HandleProcessExited(); };
                    // The reported process id falls back to -1 when the process object has no Id.
                    _serviceLauncher.NotifyLaunchResult(
                        new ServiceLauncher.LaunchResult(true,
                            _launchType,
                            _serviceName,
                            _serviceGroup.Name,
                            _serviceGuid,
                            _executingProcess.Id ?? -1,
                            string.Empty));
                }
                catch (ServiceLaunchException e)
                {
                    // A failed launch reports id 0 because no process id is known. Any process
                    // object is disposed and the launcher drops the entry for this GUID.
                    _serviceLauncher.NotifyLaunchResult(new ServiceLauncher.LaunchResult(false, _launchType, _serviceName, _serviceGroup.Name, _serviceGuid, 0, e.Message));
                    _executingProcess?.Dispose();
                    _executingProcess = null;
                    _serviceLauncher.RemoveProcess(_serviceGuid);
                }
            }
        }

        public void Attach(int processId)
        {
            lock (_lock)
            {
                _launchType = ServiceLauncher.LaunchType.Attach;
                try
                {
                    _executingProcess = _processFactory.CreateServiceProcess();
                    _executingProcess.Attach(processId);
                    _executingProcess.Exited += (o, e) => { HandleProcessExited(); };
                    _serviceLauncher.NotifyLaunchResult(
                        new ServiceLauncher.LaunchResult(true,
                            _launchType,
                            _serviceName,
                            _serviceGroup.Name,
                            _serviceGuid,
                            _executingProcess.Id ?? -1,
                            string.Empty));
                }
                catch (ServiceLaunchException e)
                {
                    // Unlike Launch, the failure report carries the requested processId.
                    _serviceLauncher.NotifyLaunchResult(new ServiceLauncher.LaunchResult(false, _launchType, _serviceName, _serviceGroup.Name, _serviceGuid, processId, e.Message));
                    _executingProcess?.Dispose();
                    _executingProcess = null;
                    _serviceLauncher.RemoveProcess(_serviceGuid);
                }
            }
        }

        public void StopService(ServiceLauncher.StopServiceRequest request)
        {
            lock (_lock)
            {
                // Nothing to stop when no process was launched or attached, or when a failed start
                // cleared it; the request is not recorded in that case.
                if (_executingProcess == null)
                {
                    return;
                }

                // Recorded before either stop path so the exit handler reports the exit as
                // requested.
                _stopRequest = request;
                // For a graceful stop with a known reply queue, only a shutdown message is
                // published and the process is left running; its later exit reaches
                // HandleProcessExited through Exited. Kill requests, and requests without a queue,
                // go straight to the process's Stop.
                if (!request.Kill && !string.IsNullOrEmpty(request.Instance.ReplyToQueue))
                {
                    try
                    {
                        _messageManager.PublishRoutedMessage(new ServiceShutdownRoutedMessage(request.Instance.ReplyToQueue));
                    }
                    catch (SkylineException)
                    {
                        // Publish can throw SkylineException if the queue is not bound to but this is okay, if the Service Manager  
                        // is shutting down
                        if (!ServiceManager.ShuttingDown)
                        {
                            // Outside Service Manager shutdown, the publish failure propagates to
                            // the caller.
                            throw;
                        }
                    }
                    return;
                }

                // With RunningServiceProcess this kills at once, unless the Service Manager is
                // shutting down, in which case Ctrl+C and a wait of up to 10 seconds come first.
                _executingProcess.Stop(request);
            }
        }

        public void HandleServiceUnavailable()
        {
            // Only sets the flag, which takes effect when the process next exits.
            _serviceUnavailable = true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas",
            Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private string BuildInitProcessJson(IEnumerable<ServiceInitializer> initProcesses)
        {
            // Null entries are dropped. Each initializer becomes an InitializerProcessStartInfo
            // with name, path, arguments and environment variables, and the list is serialized as
            // a JSON array into an environment variable for the launched process.
            var serviceStartInfos = initProcesses
                .Where(item => item != null)
                .Select(p => new InitializerProcessStartInfo(p.Name, p.Path, p.Arguments, p.EnvironmentVariables))
                .ToList();

            return JsonConvert.SerializeObject(serviceStartInfos);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Globalization",
            "CA1305:" + "Specify IFormatProvider",
            Justification = "TODO - see work item 1287878")]
        private void HandleProcessExited()
        {
            lock (_lock)
            {
                var serviceDisplayName = _serviceName;
                // The group is appended unless it is unnamed or the default group: service "Foo"
                // in group "Bar" shows as "Foo.Bar", and in the default group as just "Foo".
                if (!string.IsNullOrEmpty(_serviceGroup.Name) && _serviceGroup.Name != SkylineEnvironmentConstants.DefaultServiceGroupName)
                {
                    serviceDisplayName += '.' + _serviceGroup.Name;
                }

                string exitMessage;

                if (_serviceUnavailable)
                {
                    exitMessage = $"Service {ManagedServiceBase.NodeName} - {serviceDisplayName} not found";
                }
                else
                {
                    // True once StopService has recorded a request, whichever way it then stopped
                    // the process.
                    var stopRequested = _stopRequest != null;

                    // Without a request the message shows the exit code, which
                    // RunningServiceProcess captures before raising Exited.
                    exitMessage = stopRequested
                        ? $"Service {ManagedServiceBase.NodeName} - {serviceDisplayName} {(_stopRequest.Kill ? "killed" : "stopped")}"
                        : $"Service {ManagedServiceBase.NodeName} - {serviceDisplayName} stopped with Exit Code = '{_executingProcess.ExitCode}'";

                    _serviceLauncher.NotifyServiceStopped(new ServiceLauncher.ServiceHasStoppedNotification(_serviceName,
                        _serviceGroup.Name,
                        _serviceGuid,
                        _launchType,
                        stopRequested));
                }

                // The exit message is printed in every case, including when the service was
                // unavailable.
                MessageRouter.NetConsoleDisplay.Tell(exitMessage, null);

                // Removal comes last, after the console message and any stop notification.
                _serviceLauncher.RemoveProcess(_serviceGuid);
            }
        }

        /// <summary>
        /// No finalizer calls this, so disposing is always true here, and the flag makes repeated
        /// Dispose calls do nothing.
        /// </summary>
        private void Dispose (bool disposing)
        {
            if(!_disposed)
            {
                if(disposing)
                {
                    _executingProcess?.Dispose();
                    _messageManager.Dispose();
                }
                _disposed = true;
            }
        }

        public void Dispose ()
        {
            Dispose(true);
        }
    }
}
