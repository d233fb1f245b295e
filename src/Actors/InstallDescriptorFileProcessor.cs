/*
 * Mirrors service descriptor files from the installation directory into the configuration
 * directory, and records what it has copied in a JSON cache file kept in the installation
 * directory. A ProcessInstallDescriptorFiles message makes the actor ask its child loader for a
 * listing of the installation directory. The reply drives three passes over the listing and the
 * in-memory cache: new files, changed files and deleted files. Each pass copies or deletes files
 * in the configuration directory and edits the cache. The cache file is rewritten only if a pass
 * changed it, and then the coordinator is told that processing finished.
 */
namespace NationalInstruments.Skyline.ServiceManager.Actors
{
    #region Using Directives

    using AkkaUtilities;
    using Akka.Actor;
    using System.IO;
    using System.Collections.Generic;
    using DataObjects;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Linq;
    using System.Collections.Immutable;
    using MessageBus;

    #endregion

    public class InstallDescriptorFileProcessor : SkylineReceiveActor
    {
        public static readonly string ModuleName = "InstallDescriptorFileProcessor";
        /// <summary>
        /// Loaded in PreStart and kept in step with the cache file, with one entry per FileName;
        /// the Single and SingleOrDefault lookups below throw if a name ever appears twice.
        /// </summary>
        private List<CacheEntry> _installCache; 
        private const string CacheFileName = "__CACHE__";
        private readonly IActorRef _descriptorFileCoordinator;
        /// <summary>
        /// Created in PreStart rather than in the constructor, so it exists only once the actor has
        /// started.
        /// </summary>
        private IActorRef _descriptorFileLoader;

        #region Constructors

        public InstallDescriptorFileProcessor(IActorRef descriptorFileCoordinator)
            : base(ModuleName)
        {
            _descriptorFileCoordinator = descriptorFileCoordinator;
            Receive<DescriptorFileCoordinator.ProcessInstallDescriptorFiles>(m => { ProcessInstallDescriptorFiles(); });
            Receive<DescriptorFileLoader.LoadDirectoryResponse>(m => Handle(m));
        }

        #endregion

        #region Overrides

        protected override void PreStart()
        {
            // The directory must exist before ReadCacheFile creates the cache file inside it.
            if (!Directory.Exists(SkylinePathConstants.ServiceDescriptorInstallationDirectory))
            {
                Directory.CreateDirectory(SkylinePathConstants.ServiceDescriptorInstallationDirectory);
            }

            _descriptorFileLoader = Context.ActorOf(Props.Create(() => new DescriptorFileLoader()),
                                                       DescriptorFileLoader.ModuleName);
            _installCache = ReadCacheFile();
            base.PreStart();
        }

        #endregion

        #region Implementation

        private void ProcessInstallDescriptorFiles()
        {
            TraceLogger.Log(TraceInfo, "Beginning installation folder processing");

            // The listing comes back asynchronously as a LoadDirectoryResponse, handled below.
            _descriptorFileLoader.Tell(new DescriptorFileLoader.LoadDirectoryRequest(SkylinePathConstants.ServiceDescriptorInstallationDirectory));
        }

        private void Handle(DescriptorFileLoader.LoadDirectoryResponse message)
        {
            // On a loader error nothing is copied, the cache is left alone and the coordinator
            // receives no InstallFilesProcessed.
            if (message.Error) return;

            ProcessInstallDirectoryFiles(message.Files);
            _descriptorFileCoordinator.Tell(new DescriptorFileCoordinator.InstallFilesProcessed());
        }

        private void ProcessInstallDirectoryFiles(ImmutableList<ServiceDescriptorFile> files)
        {
            // The non-short-circuiting | runs all three passes even when an earlier one returns
            // true; with || a new file would skip change and deletion detection. The order matters
            // too: the new pass stores the current hash, so the changed pass does not treat the
            // same file as changed.
            if (ProcessNewInstallFiles(files) |
                ProcessChangedInstallFiles(files) |
                ProcessDeletedInstallFiles(files))
            {
                WriteCacheFile(_installCache);
            }
        }

        private bool ProcessNewInstallFiles(ImmutableList<ServiceDescriptorFile> justReadInstallFiles)
        {
            var changedCache = false;

            justReadInstallFiles
                .Where(
                    file => _installCache.SingleOrDefault(known => known.FileName == file.FileName) == null)
                .ToList()
                .ForEach(newFile =>
                {
                    TraceLogger.Info($"Detected new install file {newFile.FileName}");
                    WriteFileToConfigDirectory(newFile);
                    // The stored hash is what the changed pass compares against on later runs.
                    _installCache.Add(new CacheEntry {FileName = newFile.FileName, Hash = newFile.Hash});
                    changedCache = true;
                });
            return changedCache;
        }

        private bool ProcessChangedInstallFiles(ImmutableList<ServiceDescriptorFile> justReadInstallFiles)
        {
            var changedCache = false;
            justReadInstallFiles
                .Where(
                    file =>
                    _installCache.SingleOrDefault(known => known.FileName == file.FileName && known.Hash != file.Hash) != null)
                .ToList()
                .ForEach(changedFile =>
                {
                    TraceLogger.Info($"Detected changed install file {changedFile.FileName}");
                    WriteFileToConfigDirectory(changedFile);

                    // The entry is removed and then added again, so it moves to the end of the
                    // list.
                    _installCache.Remove(_installCache.Single(file => file.FileName == changedFile.FileName));
                    _installCache.Add(new CacheEntry() {FileName = changedFile.FileName, Hash = changedFile.Hash});
                    changedCache = true;
                });
            return changedCache;
        }

        private bool ProcessDeletedInstallFiles(ImmutableList<ServiceDescriptorFile> files)
        {
            var changedCache = false;

            // Finds cache entries with no listed file of the same name; ToList takes a snapshot,
            // because the loop removes items from the list being filtered.
            _installCache
                .Where(cacheEntry => files.SingleOrDefault(
                    file => file.FileName == cacheEntry.FileName) == null)
                .ToList()
                .ForEach(deletedFile =>
                {
                    TraceLogger.Info($"Detected deleted install file {deletedFile.FileName}");

                    // FileName may include a subdirectory of the install folder, but copies are
                    // flat, so only the leaf name is used: sub/a.json maps to a.json in the config
                    // directory.
                    var targetFileName = Path.GetFileName(deletedFile.FileName);

                    // The return leaves only this entry's lambda, so its cache entry is kept.
                    if (targetFileName == null) return;

                    var targetFullName = Path.Combine(SkylinePathConstants.ServiceDescriptorsConfigurationDirectory, targetFileName);

                    if (File.Exists(targetFullName))
                    {
                        File.Delete(targetFullName);
                    }

                    // Delete the group files and information as well (MNG-11343)
                    foreach (var groupFile in Directory.GetFiles(Path.GetDirectoryName(targetFullName), Path.GetFileNameWithoutExtension(targetFullName) + "_group_*.json"))
                    {
                        // Matches group files named after the descriptor, so a.json removes
                        // a_group_*.json from the config directory.
                        File.Delete(groupFile);
                    }

                    // Single throws if no entry or several entries have this name.
                    _installCache.Remove(
                        _installCache.Single(
                            file => file.FileName == deletedFile.FileName));
                    changedCache = true;
                });

            // Look to see if there are old group files which need to be cleaned out of the config folder.
            // This certainly shouldn't happen, but clean it up just in case. (MNG-13965)
            foreach (var groupFile in Directory.GetFiles(SkylinePathConstants.ServiceDescriptorsConfigurationDirectory,"*_group_*.json"))
            {
                // Group files are copied flat from the install folder and its subdirectories, so the
                // file name is looked up in all of them.
                var possibleInstallFile = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, Path.GetFileName(groupFile));
                // This sweep runs on every pass and does not set changedCache, because group files
                // have no cache entries; possibleInstallFile is used only in the log message.
                if (!Directory.EnumerateFiles(SkylinePathConstants.ServiceDescriptorInstallationDirectory, Path.GetFileName(groupFile), SearchOption.AllDirectories).Any())
                {
                    TraceLogger.Info($"Detected deleted install file {possibleInstallFile}");
                    File.Delete(groupFile);
                }
            }

            return changedCache;
        }


        /// <summary>
        /// If the cache file is missing, an empty one is written first. An empty CacheFile
        /// serializes CacheEntries as null, which the ?? below turns into an empty list.
        /// </summary>
        private static List<CacheEntry> ReadCacheFile()
        {
            var fullCacheFilePath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, CacheFileName);
            if (!File.Exists(fullCacheFilePath))
            {
                var emptyCacheFile = JsonConvert.SerializeObject(new CacheFile(), Formatting.Indented, new StringEnumConverter());
                File.WriteAllText(fullCacheFilePath, emptyCacheFile);
            }

            using (var streamReader = File.OpenText(fullCacheFilePath))
            {
                var cacheFile = (CacheFile) new JsonSerializer().Deserialize(streamReader, typeof (CacheFile));

                return cacheFile.CacheEntries ?? new List<CacheEntry>();
            }
        }

        private static void WriteCacheFile(List<CacheEntry> cacheEntries)
        {
            var fullCacheFilePath = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, CacheFileName);
            // The whole list overwrites the file each time. It is written without the indentation
            // and enum converter of the initial empty file, and both forms read back the same way.
            var cacheFileText = JsonConvert.SerializeObject(new CacheFile {CacheEntries = cacheEntries});
            File.WriteAllText(fullCacheFilePath, cacheFileText);
        }

        /// <summary>
        /// Copy the specified file to the service descriptors configuration directory
        /// </summary>
        /// <param name="fullName">Full name of the file to copy</param>
        private static void CopyToConfigDirectory(string fullName)
        {
            // Copy the descriptor
            // Get bytes from install folder
            var installFileName = Path.Combine(SkylinePathConstants.ServiceDescriptorInstallationDirectory, fullName);
            var justFileName = Path.GetFileName(fullName); // Resolves the subdirectory installation option (MNG-13360)
            var configFileName = Path.Combine(SkylinePathConstants.ServiceDescriptorsConfigurationDirectory, justFileName);
            // The whole file is read into memory, and any config file with the same leaf name is
            // overwritten, so install files that share a leaf name end up at one config path.
            var bytes = File.ReadAllBytes(installFileName);
            // Write bytes to config folder.
            File.WriteAllBytes(configFileName, bytes);
        }

        /// <summary>
        /// Copy a file and its group files (from the install folder) to the config folder (MNG-11343)
        /// </summary>
        /// <param name="file">The descriptor file to copy</param>
        private static void WriteFileToConfigDirectory(ServiceDescriptorFile file)
        {
            // The descriptor is copied before its group files; each path is resolved against the
            // installation directory in the same way.
            CopyToConfigDirectory(file.FileName);

            // Write the group info
            if (file.GroupFiles != null)
            {
                foreach (var fullName in file.GroupFiles.Select(g => g.FileName))
                {
                    CopyToConfigDirectory(fullName);
                }
            }
        }


        #region CacheObjects

        /// <summary>
        /// The hash is the one the loader reports and is only compared for inequality.
        /// </summary>
        private class CacheEntry
        {
            public string FileName { get; set; }
            public string Hash { get; set; }
        }

        /// <summary>
        /// Root object of the cache file's JSON.
        /// </summary>
        private class CacheFile
        {
            public List<CacheEntry> CacheEntries { get; set; }
        }

        #endregion

        #endregion
    }
}
