/*
 * Runs the node's service manager actor. In PreStart it creates its child actors, makes sure the
 * RSA key exists, and rewrites the public key PEM file when it differs from the key. It then
 * schedules the creation of a descriptor file coordinator. Descriptor files that arrive are kept
 * in a list and passed to Services, and the same list answers message bus requests to read or
 * update a service's groups. Shutdown starts when the watched shell child terminates: the actor
 * waits up to the timeout for ServiceStateTracker, stops itself, and PostStop signals the caller's
 * stop event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using Akka.Actor;
using Akka.Util.Internal;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.ServiceManager.Helpers;
using NationalInstruments.Skyline.ServiceManagerShell;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities.IO.Pem;
using ManagedServiceBase = NationalInstruments.Skyline.SkylineUtilities.ManagedServiceBase;
using PemWriter = Org.BouncyCastle.OpenSsl.PemWriter;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
    /// <summary>
    /// Keeps the descriptor files, the service group types and the child actor references as
    /// per-instance state, and publishes the key and shutdown flag as statics.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces")]
    public class ServiceManager: SkylineReceiveActor
    {
        /// <summary>
        /// Used as the actor's module name and to build the path of the public key file.
        /// </summary>
        public static readonly string ModuleName = "ServiceManager";
        public static readonly string KeyContainerName = "SystemLinkServiceManager";

        /// <summary>
        /// Static, so it is shared by every instance; it stays null until PreStart has run.
        /// </summary>
        public static RSACryptoServiceProvider Rsa { get; private set; }

        /// <summary>
        /// Selection by the shell's actor path; messages sent here show on the shell's console
        /// output.
        /// </summary>
        public static ActorSelection NetConsoleDisplay { get; private set; }

        /// <summary>
        /// Only ever set to true, by the Terminated handler when the shell child stops.
        /// </summary>
        public static bool ShuttingDown { get; private set; }

        /// <summary>
        /// Owned by the creator of this actor and set only in PostStop, after the actor has
        /// stopped.
        /// </summary>
        private readonly ManualResetEvent _stopEvent;
        private IActorRef _serviceManagerShell;
        private IActorRef _serviceStateTracker;
        private IActorRef _services;

        /// <summary>
        /// Keyed by group type name; Dictionary.Add throws if the same name is registered twice.
        /// </summary>
        private readonly Dictionary<string, IActorRef> _serviceGroupTypes; 

        /// <summary>
        /// Kept in arrival order with no duplicate check, so a lookup by service name returns the
        /// earliest matching file.
        /// </summary>
        private readonly List<ServiceDescriptorFile> _serviceDescriptorFiles;

        public class AddConfigurationFileRequest
        {
            public ServiceDescriptorFile ConfigFile { get; private set; }

            public AddConfigurationFileRequest(ServiceDescriptorFile configFile)
            {
                ConfigFile = configFile;
            }
        }

        public class AddServiceGroupType
        {
            public string Name { get; private set; }

            public IActorRef ActorRef { get; private set; }

            public AddServiceGroupType(string name, IActorRef actorRef)
            {
                Name = name;
                ActorRef = actorRef;
            }
        }

        /// <summary>
        /// Empty marker that the scheduler sends to Self once, 750 ms after PreStart.
        /// </summary>
        private class CreateConfigFileCoordinator
        {

        }

        private const int ServiceShutdownTimeoutInMilliseconds = 30000;

        /// <summary>
        /// Only registers handlers; child actors and the key are set up later in PreStart.
        /// </summary>
        public ServiceManager(ManualResetEvent stopEvent): base(ModuleName)
        {
            TraceLogger.Info(string.Format(CultureInfo.InvariantCulture, "Service Manager starting on node {0}", ManagedServiceBase.NodeName));
            _stopEvent = stopEvent;

            _serviceGroupTypes = new Dictionary<string, IActorRef>();
            _serviceDescriptorFiles = new List<ServiceDescriptorFile>();

            Receive<RuntimeDescriptorFileProcessor.DescriptorFileChange>(m => Handle(m));
            Receive<AddConfigurationFileRequest>(m => Handle(m));

            Receive<CreateConfigFileCoordinator>(m => HandleCreateConfigFileCoordinator());

            Receive<Terminated>(m => Handle(m));
            Receive<AddServiceGroupType>(m => Handle(m));

            // The three bus requests are converted to their local types before handling, and each
            // handler answers with PublishResponse.
            ReceiveSkylineWorkMessage<SvcMgrGetActorTreeRequest>("SvcMgrGetActorTreeRequest", m => Handle(m.ToSvcMgrGetActorTreeRequest()));
            ReceiveSkylineInstanceMessage<SvcMgrGetServiceGroupsRequest>("SvcMgrGetServiceGroupsRequest", m => Handle(m.ToSvcMgrGetServiceGroupsRequest()));
            ReceiveSkylineInstanceMessage<SvcMgrUpdateServiceGroupRequest>("SvcMgrUpdateServiceGroupRequest", m => Handle(m.ToSvcMgrUpdateServiceGroupRequest()));
        }

        /// <summary>
        /// Extracts only the public part of the key through BouncyCastle and writes it as PEM text;
        /// the writer is flushed so the StringWriter holds the whole block before it is read.
        /// </summary>
        private static string ConvertToPubString(RSACryptoServiceProvider rsa)
        {
            RsaKeyParameters publicKey = (RsaKeyParameters)DotNetUtilities.GetRsaPublicKey(rsa);
            using (TextWriter publicPemWriter = new StringWriter())
            {
                PemWriter pemWriter = new PemWriter(publicPemWriter);
                pemWriter.WriteObject(publicKey);
                pemWriter.Writer.Flush();
                return publicPemWriter.ToString();
            }
        }

        /// <summary>
        /// The state tracker is created before ServiceManagersTracker and Services because both
        /// capture its reference in their constructors. The shell is watched so that its Terminated
        /// message starts the shutdown.
        /// </summary>
        protected override void PreStart()
        {
            var terminationString = string.Format(CultureInfo.InvariantCulture, "Service Manager on node '{0}' is shutting down",
                ManagedServiceBase.NodeName);
            _serviceManagerShell = Context.ActorOf(Props.Create(() => new Shell(SkylineGateway.Instance, null, terminationString, null, false)), Shell.ModuleName);
            Context.Watch(_serviceManagerShell);

            NetConsoleDisplay = Context.ActorSelection(ActorPaths.ServiceManagerShell.Path);
            NetConsoleDisplay.Tell(string.Format(CultureInfo.InvariantCulture, "ServiceManager on node '{0}' starting up", ManagedServiceBase.NodeName));

            _serviceStateTracker = Context.ActorOf(Props.Create<ServiceStateTracker>(), ServiceStateTracker.ModuleName);

            Context.ActorOf(Props.Create<ServiceManagersTracker>(() => new ServiceManagersTracker(_serviceStateTracker)), ServiceManagersTracker.ModuleName);

            // Creates the key in the named container on first run and reuses it after that, so the
            // public file normally only changes when the container changes.
            Rsa = CryptoUtilities.CreateOrGetKeyFromContainer(KeyContainerName);

            var pubFilePath = CryptoUtilities.GetPubFilePath(ModuleName);
            var pubString = ConvertToPubString(Rsa);
            string pubFileContents = null;
            // A read failure is only logged and leaves pubFileContents null, which makes the
            // comparison below rewrite the file.
            if (File.Exists(pubFilePath))
            {
                try
                {
                    pubFileContents = File.ReadAllText(pubFilePath);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SecurityException)
                {
                    TraceLogger.Error("PUB file load failed. Message: {0}", e.Message);
                }
            }
            else
            {
                // If they key file doesn't exist, assume that the directory doesn't either, and create it.
                var pubDirectory = Path.GetDirectoryName(pubFilePath);
                // A failure here is only logged; the write below is still attempted and logs its
                // own error.
                try
                {
                    Directory.CreateDirectory(pubDirectory);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    TraceLogger.Error("Unable to create directory \"{0}\" for PUB file. Message: {1}", pubDirectory, e.Message);
                }
            }

            // Rewrites when there is no readable content or the stored text differs from the key's
            // PEM text, comparing ordinally. Identical content skips the write.
            if ((pubFileContents == null) || !pubString.Equals(pubFileContents, StringComparison.Ordinal))
            {
                try
                {
                    File.WriteAllText(pubFilePath, pubString);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SecurityException)
                {
                    TraceLogger.Error("PUB file write failed. Message: {0}", e.Message);
                }
            }

            Context.ActorOf(Props.Create<ServiceLauncher>(), ServiceLauncher.ModuleName);

            _services = Context.ActorOf(Props.Create(() => new Services(_serviceStateTracker)), Services.ModuleName);

            // Broadcasts a status request so that running services report their state to the new
            // manager.
            PublishBroadcast(new SvcMgrSendServiceStatusRequestBroadcast());
            
            // Delays the coordinator by 750 ms, so it is created in a later message turn after all
            // children started here.
            Context.System.Scheduler.ScheduleTellOnce(750, Self, new CreateConfigFileCoordinator(), Self);
        }

        /// <summary>
        /// A duplicate name throws out of this handler before the tracker is asked to send updates.
        /// </summary>
        private void Handle(AddServiceGroupType message)
        {

            TraceLogger.Log(TraceInfo, "AddNamedService: {0}", message.Name);
            _serviceGroupTypes.Add(message.Name, message.ActorRef);
            _serviceStateTracker.Tell(new ServiceStateTracker.SendUpdates());
        }

        private void HandleCreateConfigFileCoordinator()
        {
            TraceLogger.Log(TraceInfo, "CreateConfigFileCoordinator");
            // The coordinator receives Self so it can send messages back to this actor. A fixed
            // child name means a second creation would be rejected by Akka, so it is scheduled
            // once only.
            Context.ActorOf(Props.Create(() => new DescriptorFileCoordinator(Self)), DescriptorFileCoordinator.ModuleName);
        }

        private void Handle(Terminated message)
        {
            // Only the shell is watched in this code; any other Terminated message is ignored.
            if (!message.ActorRef.Equals(_serviceManagerShell))
            {
                return;
            }
            ShuttingDown = true;
            TraceLogger.Info("Service Manager stopping on node " + ManagedServiceBase.NodeName);

            // Give service controllers a chance to shut down their services gracefully. Services that don't exit cleanly will be terminated. In either case, a
            // message per service will be sent to ServiceStateTracker.OnServiceTerminated. Once all services have shut down, the Shutdown message reply is sent.
            _serviceStateTracker.Ask<bool>(new ServiceStateTracker.Shutdown()).Wait(ServiceShutdownTimeoutInMilliseconds);

            // Stopping Self also stops every child actor before PostStop runs.
            Context.Stop(Self);
        }
        protected override void PostStop()
        {
            base.PostStop();
            // Set after base.PostStop so the waiter is released only once stop handling is done.
            _stopEvent.Set();
        }

        private void Handle(AddConfigurationFileRequest request)
        {
            var file = request.ConfigFile;
            // Logs the service's name and version before recording the file.
            TraceLogger.Log(TraceInfo, "AddConfigurationFileRequest: {0} ({1})", file.ServiceDescriptor.Name, file.ServiceDescriptor.Version);
            _serviceDescriptorFiles.Add(request.ConfigFile);
            
            // Services builds the named service from the descriptor; the file itself stays here
            // for later group queries and updates.
            _services.Tell(new Services.CreateNamedService { Descriptor = request.ConfigFile.ServiceDescriptor});
        }

        private void Handle(RuntimeDescriptorFileProcessor.DescriptorFileChange request)
        {
            TraceLogger.Log(TraceInfo, "ConfigFileChange: Type={0}, {1}", request.Type, request.DescriptorFile.FileName);

            // Every change type is logged, but only deletions are reported on the shell console.
            if (request.Type == RuntimeDescriptorFileProcessor.DescriptorFileChange.ChangeType.DeletedFile)
            {
                NetConsoleDisplay.Tell("Detected file deletion in install directory");
            }
        }

        private void Handle(SvcMgrGetActorTreeRequest request)
        {
            // Starts with this actor's own path, then adds each child's subtree.
            var actorPathList = new List<string>() { Self.Path.ToString() };
            foreach (var child in Context.GetChildren())
            {
                // Blocks on each child's reply in turn, with no timeout, so every child has to
                // answer WalkActorTreeRequest.
                var childList = child.Ask<WalkActorTreeResponse>(new WalkActorTreeRequest()).Result;
                actorPathList.AddRange(childList.Tree);
            }
            actorPathList.Sort();
            PublishResponse(new SvcMgrGetActorTreeResponse(request, ManagedServiceBase.NodeName, actorPathList));
        }
        
        private void Handle(SvcMgrGetServiceGroupsRequest request)
        {
            // Matches the service name exactly against the first recorded file that has it.
            var file = _serviceDescriptorFiles.Find(f => f.ServiceDescriptor.Name == request.ServiceName);
            PublishResponse(file == null
                ? new SvcMgrGetServiceGroupsResponse(request, new Error(ErrorCode.Unknown, new[] {"No such service: " + request.ServiceName}))
                : new SvcMgrGetServiceGroupsResponse(request, file.ServiceDescriptor.ServiceGroups));
        }

        /// <summary>
        /// Sends an error for an unknown service or for failed validation, with the messages joined
        /// by newlines. Otherwise it writes the file first and then replaces the group in memory.
        /// ArgumentException, IOException and JsonException become error responses; other
        /// exceptions propagate.
        /// </summary>
        private void Handle(SvcMgrUpdateServiceGroupRequest request)
        {
            var file = _serviceDescriptorFiles.Find(f => f.ServiceDescriptor.Name == request.ServiceName);
            if (file == null)
            {
                PublishResponse(new SvcMgrUpdateServiceGroupResponse(request, new Error(ErrorCode.Unknown, new[] { "No such service: " + request.ServiceName })));
                return;
            }
            var validationResults = DescriptorFileLoader.Validate(request.Group);
            if (validationResults.Any())
            {
                PublishResponse(new SvcMgrUpdateServiceGroupResponse(request, new Error(ErrorCode.Unknown,
                    new[] { "Invalid service group: " + validationResults.Join(Environment.NewLine) })));
                return;
            }

            try
            {
                WriteUpdatedGroup(file, request.Group);
                RestartServiceGroup(file.ServiceDescriptor, request.Group);
                PublishResponse(new SvcMgrUpdateServiceGroupResponse(request));
            }
            catch (ArgumentException e)
            {
                PublishResponse(new SvcMgrUpdateServiceGroupResponse(request, new Error(ErrorCode.Unknown, new[] { e.Message })));
            }
            catch (IOException e)
            {
                PublishResponse(new SvcMgrUpdateServiceGroupResponse(request, new Error(ErrorCode.Unknown, new[] { e.Message })));
            }
            catch (JsonException e)
            {
                PublishResponse(new SvcMgrUpdateServiceGroupResponse(request, new Error(ErrorCode.Unknown, new[] { e.Message })));
            }
        }

        // Find the given service group in the list. An attempt to update the default group, or a group without a name, will find the first group in
        // the list that has the same name or no name, and takes over that group's name.
        private static int FindServiceGroupIndex(List<ServiceGroup> groups, ServiceGroup group)
        {
            // Mutates the caller's group. Example: the stored names are [null, "B"] and the
            // request names the default group; index 0 matches, group.Name becomes null, and the
            // final lookup returns 0.
            if (group.Name == null || group.Name == SkylineEnvironmentConstants.DefaultServiceGroupName)
            {
                // When group.Name is null the predicate reduces to g.Name == null, so a null
                // request matches only a nameless entry.
                var index = groups.FindIndex(g => g.Name == group.Name || g.Name == null);
                if (index != -1)
                {
                    group.Name = groups[index].Name;
                }
            }
            // Exact name match; returns -1 when no group has the name, which the callers turn into
            // an ArgumentException.
            return groups.FindIndex(g => g.Name == group.Name);
        }

        /// <summary>
        /// Rereads the JSON from disk instead of using the in-memory descriptor, replaces one entry
        /// and rewrites the whole file, indented and with enums as strings.
        /// </summary>
        private static void WriteUpdatedGroup(ServiceDescriptorFile file, ServiceGroup group)
        {
            var jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                DefaultValueHandling = DefaultValueHandling.Include,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Converters = new[] {new StringEnumConverter()}
            };

            // The first listed group file naming the group owns it. The name used here is the one
            // before FindServiceGroupIndex may change it.
            var groupFile = file.GroupFiles?.Find(g => g.GroupNames.Contains(group.Name));
            if (groupFile == null)
            {
                // With no owning group file, the group sits inside the descriptor file itself.
                var f = JsonConvert.DeserializeObject<ServiceDescriptorFile>(File.ReadAllText(file.FileName), jsonSettings);
                var index = FindServiceGroupIndex(f.ServiceDescriptor.ServiceGroups, group);
                if (index == -1)
                {
                    throw new ArgumentException("Invalid service group: " + group.Name);
                }
                f.ServiceDescriptor.ServiceGroups[index] = group;
                File.WriteAllText(file.FileName, JsonConvert.SerializeObject(f, jsonSettings));
            }
            else
            {
                // A group file holds a bare JSON array of groups.
                var allGroups = JsonConvert.DeserializeObject<List<ServiceGroup>>(File.ReadAllText(groupFile.FileName), jsonSettings);
                var index = FindServiceGroupIndex(allGroups, group);
                if (index == -1)
                {
                    throw new ArgumentException("Invalid service group: " + group.Name);
                }
                allGroups[index] = group;
                File.WriteAllText(groupFile.FileName, JsonConvert.SerializeObject(allGroups, jsonSettings));
            }
        }

        /// <summary>
        /// Only replaces the matching entry in the in-memory descriptor. If no entry matches, the
        /// indexer throws ArgumentOutOfRangeException, an ArgumentException, after the file has
        /// already been written.
        /// </summary>
        private void RestartServiceGroup(ServiceDescriptor descriptor, ServiceGroup group)
        {
            if (group.Name == null)
            {
                // A name cleared to null by FindServiceGroupIndex is looked up here as the default
                // group name.
                group.Name = SkylineEnvironmentConstants.DefaultServiceGroupName;
            }
            var index = descriptor.ServiceGroups.FindIndex(g => g.Name == group.Name);
            descriptor.ServiceGroups[index] = group;
        }
    }
}
