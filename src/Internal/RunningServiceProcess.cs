/*
 * Wraps a System.Diagnostics.Process for a service, either started fresh or found by id, and turns
 * its exit into this object's Exited event. Launch creates the process suspended, optionally under
 * the configured user account, wires exit notification, registers it with ProcessMonitor and then
 * resumes it. Stop either kills outright or, during Service Manager shutdown, sends Ctrl+C and
 * waits before killing. A failure to start or attach surfaces as a ServiceLaunchException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManager.Internal
{
    internal class RunningServiceProcess : IManagedProcess
    {
        private Process _process;

        private bool _disposed = false;

        /// <summary>
        /// Set once the process exists, and stays null if Launch or Attach fails before that point.
        /// </summary>
        public int? Id { get; private set; }

        /// <summary>
        /// Null until the process exits, and filled just before Exited is raised.
        /// </summary>
        public int? ExitCode { get; private set; }

        public event EventHandler Exited;

        public void Launch(ProcessLaunchInfo launchInfo)
        {
            try
            {
                // Impersonation needs both an account name and the Impersonate flag; otherwise the
                // process runs under the current account.
                if (string.IsNullOrEmpty(launchInfo.UserAccountName) || launchInfo.Impersonate == false)
                {
                    // Both creation calls receive a new Dictionary copied from the launch info's
                    // environment.
                    _process = ProcessUtilities.CreateSuspendedProcess(launchInfo.Path, launchInfo.Arguments, new Dictionary<string, string>(launchInfo.EnvironmentVariables));
                }
                else
                {
                    _process = ProcessUtilities.CreateSuspendedImpersonatedProcess(launchInfo.Path, launchInfo.Arguments, new Dictionary<string, string>(launchInfo.EnvironmentVariables), launchInfo.UserAccountName, launchInfo.UserAccountPassword);
                }

                // EnableRaisingEvents is required for Process.Exited to fire. Because the process
                // was created suspended, event wiring, monitor registration and Id capture all
                // happen before it executes, and resuming is the last step.
                _process.EnableRaisingEvents = true;
                _process.Exited += (object o, EventArgs e) => { HandleProcessExited(o, e); };
                ProcessMonitor.Instance.AddProcess(_process.Handle);
                Id = _process.Id;
                ProcessUtilities.ResumeProcess(_process);
            }
            catch (Exception e)
            {
                // Any exception, including one from resuming, is wrapped with path and arguments
                // so Pod needs to catch only one exception type.
                throw new ServiceLaunchException(
                    $"Failed to start process: '{launchInfo.Path}' args: '{launchInfo.Arguments}'. Exception Text: '{e.Message}'", e);
            }
        }

        public void Attach(int processId)
        {
            try
            {
                // GetProcessById throws ArgumentException for an unknown id, which is wrapped
                // below. An adopted process is neither registered with ProcessMonitor nor resumed.
                _process = Process.GetProcessById(processId);
                _process.EnableRaisingEvents = true;
                _process.Exited += (object o, EventArgs e) => { HandleProcessExited(o, e); };
                Id = _process.Id;
            }
            catch (Exception e)
            {
                throw new ServiceLaunchException(
                    string.Format("Failed to attach to existing process: '{0}'. Exception Text: '{1}'", processId, e.Message), e);
            }
        }

        public void Stop(ServiceLauncher.StopServiceRequest stopRequest)
        {
            if (_process == null)
            {
                return;
            }

            if (stopRequest.Kill)
            {
                try
                {
                    // Every exception from the kill is swallowed.
                    _process.Kill();
                }
                catch
                {
                    // Ignore the exception thrown in case the process has already exited
                }
            }
            else
            {
                if (ServiceManager.ShuttingDown)
                {
                    // Ctrl+C is sent only during Service Manager shutdown.
                    SystemControl.FreeConsoleAndSendCtrlC(_process.Id);
                }
                // Outside shutdown the condition short-circuits and the process is killed at once,
                // even for a non-kill request. During shutdown it is killed only if still running
                // after 10 * 1000 ms, which is 10 seconds.
                try
                {
                    // If in the middle of shutting down, kill the process if it doesn't exit in 10 seconds
                    if (!ServiceManager.ShuttingDown || !_process.WaitForExit(10*1000))
                    {
                        _process.Kill();
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Ignore this exception because it means that the application exited, either gracefully or through a 
                    // previously issued kill request
                }
                catch (InvalidOperationException)
                {
                    // Ignore this exception because it means that the application exited, either gracefully or through a 
                    // previously issued kill request
                }
            }
        }

        private void HandleProcessExited(object sender, EventArgs eventArgs)
        {
            // The exit code is copied before Exited is raised, so subscribers such as Pod can read
            // ExitCode inside their handler.
            ExitCode = _process.ExitCode;
            Exited(sender, eventArgs);
        }

        /// <summary>
        /// Releases the underlying Process, and repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!_disposed)
            {
                if(disposing)
                {
                    _process?.Dispose();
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
