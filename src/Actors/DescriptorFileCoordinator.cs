/*
 * Drives descriptor-file processing as a repeating two-stage pipeline run by two child actors. On
 * start it creates an install-stage and a runtime-stage processor and schedules
 * ProcessDescriptorFiles to itself. Each tick tells the install processor to begin. When
 * InstallFilesProcessed arrives, the runtime processor is told to begin, and RuntimeFilesProcessed
 * only logs that the cycle is complete. The repeating timer is cancelled when the actor stops.
 */
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
  /// <summary>
  /// Actor the controls the multi-stage processing for descriptor files.
  /// </summary>
  public class DescriptorFileCoordinator : SkylineReceiveActor
  {
    public static readonly string ModuleName = "DescriptorFileCoordinator";

    /// <summary>
    /// Private, so only this coordinator can construct the tick message that starts a cycle.
    /// </summary>
    private class ProcessDescriptorFiles
    {
    }

    public class ProcessInstallDescriptorFiles
    {
    }

    public class ProcessRuntimeDescriptorFiles
    {
    }

    public class InstallFilesProcessed
    {
    }

    public class RuntimeFilesProcessed
    {
      public ImmutableList<ServiceDescriptorFile> ConfigFiles { get; private set; }

      public RuntimeFilesProcessed(List<ServiceDescriptorFile> files)
      {
        ConfigFiles = files.ToImmutableList();
      }
    }

    private readonly IActorRef _serviceManager;

    IActorRef _installDescriptorProcessor;

    IActorRef _runtimeDescriptorProcessor;

    private ICancelable _directoryCheckTimer;

    public DescriptorFileCoordinator(IActorRef serviceManager)
      : base (ModuleName)
    {
      _serviceManager = serviceManager;

      Receive<ProcessDescriptorFiles>(m => Handle(m));

      Receive<InstallFilesProcessed>(m => Handle(m));

      Receive<RuntimeFilesProcessed>(m => Handle(m));
    }

    protected override void PreStart()
    {
      // Both children get Self so they can send their stage-complete messages back here; the
      // runtime processor also gets the service manager reference passed to this actor.
      _installDescriptorProcessor = Context.ActorOf(
                                    Props.Create(() => new InstallDescriptorFileProcessor(Self)),
                                    InstallDescriptorFileProcessor.ModuleName);

      _runtimeDescriptorProcessor = Context.ActorOf(
                                    Props.Create(() => new RuntimeDescriptorFileProcessor(Self, _serviceManager)),
                                    RuntimeDescriptorFileProcessor.ModuleName);

      // An initial delay of 0 and an interval of 60000 ms mean the first cycle starts as soon as
      // the actor starts, then one starts every minute.
      _directoryCheckTimer = Context.System.Scheduler
                                    .ScheduleTellRepeatedlyCancelable(0, 60000, Self, new ProcessDescriptorFiles(), Self);

      base.PreStart();
    }

    protected override void PostStop()
    {
      // Without this, the scheduler keeps sending ProcessDescriptorFiles after the actor has
      // stopped.
      _directoryCheckTimer.Cancel();
    }

    private void Handle(ProcessDescriptorFiles msg)
    {
      TraceLogger.Log(TraceInfo, "Stage 1 descriptor file processing");

      _installDescriptorProcessor.Tell(new ProcessInstallDescriptorFiles());
    }

    private void Handle(InstallFilesProcessed msg)
    {
      TraceLogger.Log(TraceInfo, "Stage 2 descriptor file processing");

      // Stage 2 starts only after stage 1 reports back, so runtime processing always follows
      // install processing within a cycle.
      _runtimeDescriptorProcessor.Tell(new ProcessRuntimeDescriptorFiles());
    }

    private void Handle(RuntimeFilesProcessed msg)
    {
      TraceLogger.Log(TraceInfo, "Descriptor file processing complete");
    }
  }
}
