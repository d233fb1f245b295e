/*
 * Keeps an in-memory list of the service descriptor files in the runtime descriptor directory and
 * reports how it changes between loads. A ProcessRuntimeDescriptorFiles message sends a load
 * request to a child loader actor. Each successful LoadDirectoryResponse then runs four steps in
 * order: add implicit dependencies, handle new files, handle changed files, handle deleted files.
 * New files go to the service manager as AddConfigurationFileRequest, and updates and deletions go
 * as DescriptorFileChange. The coordinator is then sent the whole known list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Akka.Actor;
using Akka.Util.Internal;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
	public class RuntimeDescriptorFileProcessor : SkylineReceiveActor
	{
		public static readonly string ModuleName = "RuntimeDescriptorFileProcessor";

		private readonly IActorRef _descriptorFileCoordinator;

		private readonly IActorRef _serviceManager;

		/// <summary>
		/// Files kept from earlier successful loads, matched to freshly read files by FileName; a
		/// change is detected by comparing Hash.
		/// </summary>
		private readonly List<ServiceDescriptorFile> _descriptorFiles;

		private IActorRef _descriptorFileLoader;

		/// <summary>
		/// True until the first successful load, so the startup pass does not log every file as
		/// newly detected.
		/// </summary>
		private bool _justStartingUp;

		public class DescriptorFileChange
		{
			public enum ChangeType
			{
				NewFile,
				UpdatedFile,
				DeletedFile
			}

			/// <summary>
			/// Name and Version read through ServiceDescriptor. Deleted-file changes carry a null
			/// descriptor, so for those only NodeName and the file name are usable.
			/// </summary>
			public string Name => DescriptorFile.ServiceDescriptor.Name;

			public string Version => DescriptorFile.ServiceDescriptor.Version;

			public string NodeName => DescriptorFile.NodeName;

			[SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
			public ChangeType Type
			{
				get;
				private set;
			}

			public ServiceDescriptorFile DescriptorFile
			{
				get;
				private set;
			}

			public DescriptorFileChange(ChangeType type, ServiceDescriptorFile configFile)
			{
				Type = type;
				DescriptorFile = configFile;
			}
		}

		public RuntimeDescriptorFileProcessor(IActorRef configFileCoordinator, IActorRef serviceManager)
			: base(ModuleName)
		{
			_descriptorFileCoordinator = configFileCoordinator;
			_serviceManager = serviceManager;
			_descriptorFiles = new List<ServiceDescriptorFile>();
			_justStartingUp = true;
			Receive(delegate(DescriptorFileCoordinator.ProcessRuntimeDescriptorFiles m)
			{
				ProcessRuntimeDescriptorFiles();
			});
			Receive(delegate(DescriptorFileLoader.LoadDirectoryResponse m)
			{
				Handle(m);
			});
		}

		protected override void PreStart()
		{
			// The directory is created before the loader exists, so the first load request always
			// has a directory to read.
			if (!Directory.Exists(SkylinePathConstants.ServiceDescriptorsConfigurationDirectory))
			{
				Directory.CreateDirectory(SkylinePathConstants.ServiceDescriptorsConfigurationDirectory);
			}
			_descriptorFileLoader = Context.ActorOf(Props.Create<DescriptorFileLoader>(), DescriptorFileLoader.ModuleName);
			base.PreStart();
		}

		private void ProcessRuntimeDescriptorFiles()
		{
			TraceLogger.Log(TraceInfo, "Beginning runtime folder processing");
			_descriptorFileLoader.Tell(new DescriptorFileLoader.LoadDirectoryRequest(SkylinePathConstants.ServiceDescriptorsConfigurationDirectory));
		}

		private void Handle(DescriptorFileLoader.LoadDirectoryResponse msg)
		{
			TraceLogger.Log(TraceInfo, "Received {0} runtime descriptor files", msg.Files.Count);
			// On a loader error nothing is processed, the startup flag stays set and the
			// coordinator is not told.
			if (!msg.Error)
			{
				ProcessDescriptorDirectoryFiles(msg.Files);
				_justStartingUp = false;
				_descriptorFileCoordinator.Tell(new DescriptorFileCoordinator.RuntimeFilesProcessed(_descriptorFiles));
			}
		}

		private void ProcessDescriptorDirectoryFiles(ImmutableList<ServiceDescriptorFile> files)
		{
			// The order matters: new files are added to the known list before the changed check,
			// so they match their own name and hash and are not also reported as updated.
			// Deletions run last against the full fresh list, so just-added files are never
			// treated as deleted.
			AddImplicitDependencies(files);
			ProcessNewDescriptorFiles(files);
			ProcessChangedDescriptorFiles(files);
			ProcessDeletedDescriptorFiles(files);
		}

		/// <summary>
		/// Throws MissingFieldException if either the TraceLogger or the Configuration descriptor
		/// is absent. SingleOrDefault also throws if two files share one of those names.
		/// Configuration gains a TraceLogger dependency, every other service gains both, and
		/// TraceLogger gains none.
		/// </summary>
		private void AddImplicitDependencies(ImmutableList<ServiceDescriptorFile> files)
		{
			ServiceDescriptorFile traceLoggerFile = files.SingleOrDefault(f => f.ServiceDescriptor.Name == "TraceLogger");
			Dependency traceLoggerDependency;
			if (traceLoggerFile != null)
			{
				traceLoggerDependency = new Dependency
				{
					Name = "TraceLogger",
					Version = traceLoggerFile.ServiceDescriptor.Version
				};
			}
			else
			{
				throw new MissingFieldException("Configuration file not found for TraceLogger");
			}
			ServiceDescriptorFile configurationFile = files.SingleOrDefault(f => f.ServiceDescriptor.Name == "Configuration");
			Dependency configurationDependency;
			if (configurationFile != null)
			{
				configurationDependency = new Dependency
				{
					Name = "Configuration",
					Version = configurationFile.ServiceDescriptor.Version
				};
			}
			else
			{
				throw new MissingFieldException("Configuration file not found for Configuration");
			}
			configurationFile.ServiceDescriptor.DependsOn.Add(traceLoggerDependency);
			( from f in files
				where f.ServiceDescriptor.Name != "Configuration" && f.ServiceDescriptor.Name != "TraceLogger"
				select f).ForEach(delegate(ServiceDescriptorFile f)
			{
				f.ServiceDescriptor.DependsOn.Add(traceLoggerDependency);
				f.ServiceDescriptor.DependsOn.Add(configurationDependency);
			});
		}

		/// <summary>
		/// A file counts as new when no known file has its FileName. ToList takes a snapshot of the
		/// matches before the loop adds to the list the query reads.
		/// </summary>
		private void ProcessNewDescriptorFiles(ImmutableList<ServiceDescriptorFile> justReadConfigFiles)
		{
			( from file in justReadConfigFiles
				where _descriptorFiles.SingleOrDefault(known => known.FileName == file.FileName) == null
				select file).ToList().ForEach(delegate(ServiceDescriptorFile newFile)
			{
				// Startup suppresses only the log line; the add request is still sent for every
				// file.
				if (!_justStartingUp)
				{
					TraceLogger.Info($"Detected new config file {newFile.FileName}");
				}
				_descriptorFiles.Add(newFile);
				_serviceManager.Tell(new ServiceManager.AddConfigurationFileRequest(newFile));
			});
		}

		/// <summary>
		/// Matches files whose name is known but whose hash differs. For example, a.json with a
		/// known hash of X, re-read with hash Y, is swapped in and sent as UpdatedFile.
		/// </summary>
		private void ProcessChangedDescriptorFiles(ImmutableList<ServiceDescriptorFile> justReadConfigFiles)
		{
			( from file in justReadConfigFiles
				where _descriptorFiles.SingleOrDefault(known => known.FileName == file.FileName && known.Hash != file.Hash) != null
				select file).ToList().ForEach(delegate(ServiceDescriptorFile changedFile)
			{
				TraceLogger.Info($"Detected changed descriptor file {changedFile.FileName}");
				// Single throws if no known entry or more than one has this name, so the known
				// list must hold one entry per file name.
				_descriptorFiles.Remove(_descriptorFiles.Single(file => file.FileName == changedFile.FileName));
				_descriptorFiles.Add(changedFile);
				_serviceManager.Tell(new DescriptorFileChange(DescriptorFileChange.ChangeType.UpdatedFile, changedFile));
			});
		}

		/// <summary>
		/// Known files missing from the fresh read are deleted. ToList is needed because the loop
		/// removes from the same list being enumerated.
		/// </summary>
		private void ProcessDeletedDescriptorFiles(ImmutableList<ServiceDescriptorFile> files)
		{
			( from knownFile in _descriptorFiles
				where files.SingleOrDefault(file => file.FileName == knownFile.FileName) == null
				select knownFile).ToList().ForEach(delegate(ServiceDescriptorFile deletedFile)
			{
				TraceLogger.Info($"Detected deleted descriptor file {deletedFile.FileName}");
				_descriptorFiles.Remove(deletedFile);
				// The change holds only this node's name and the file name; the hash and the
				// descriptor are null.
				_serviceManager.Tell(new DescriptorFileChange(DescriptorFileChange.ChangeType.DeletedFile, new ServiceDescriptorFile
				{
					NodeName = ManagedServiceBase.NodeName,
					FileName = deletedFile.FileName,
					Hash = null,
					ServiceDescriptor = null
				}));
			});
		}
	}
}
