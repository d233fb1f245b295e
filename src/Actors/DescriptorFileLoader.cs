/*
 * Loads service descriptor JSON files from a directory tree on request and replies with the
 * parsed, hashed and validated descriptors. Handle creates the directory if it is missing, then
 * WalkDescriptorDirectory visits it depth-first. Each non-group .json file goes to
 * ReadServiceDescriptorFile, which parses it, stamps node name, path and SHA-1 hash, merges
 * matching group files through AddServiceGroups and runs Validate. A descriptor that fails parsing
 * or validation is reported and skipped. Access and not-found errors abort the walk, and the reply
 * is then an error response with no files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.ServiceManager.Actors
{
  /// <summary>
  /// Actor that loads descriptors in two stages.
  /// </summary>
  public class DescriptorFileLoader : SkylineReceiveActor
  {
    public static readonly string ModuleName = "DescriptorFileLoader";

    public class LoadDirectoryRequest
    {
      public string Path { get; private set; }

      public LoadDirectoryRequest(string path)
      {
        Path = path;
      }
    }

    public class LoadDirectoryResponse
    {
      public bool Error { get; private set; }

      public string Path { get; private set; }

      /// <summary>
      /// Null when Error is true; otherwise holds the descriptors that loaded, possibly none.
      /// </summary>
      public ImmutableList<ServiceDescriptorFile> Files { get; private set; }

      public LoadDirectoryResponse(bool error, string path, List<ServiceDescriptorFile> files)
      {
        Error = error;
        Path = path;
        // A null list stays null rather than becoming an empty immutable list, which is how the
        // error reply carries no data.
        Files = files?.ToImmutableList();
      }
    }

    private readonly JsonSerializerSettings _serializerSettings;

    public DescriptorFileLoader()
      : base (ModuleName)
    {
      // MissingMemberHandling.Error makes any JSON property without a matching member throw a
      // JsonException subtype, so a descriptor or group file with an unknown key is rejected.
      // StringEnumConverter lets enums such as StartMode be written as names.
      _serializerSettings = new JsonSerializerSettings
                          {
                            MissingMemberHandling = MissingMemberHandling.Error,
                            Converters = new JsonConverter[] {new StringEnumConverter()}

                          };

      Receive<LoadDirectoryRequest>(m => Handle(m));
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private void Handle(LoadDirectoryRequest message)
    {
      var localDescriptorFiles = new List<ServiceDescriptorFile>();

      // A missing directory is created, so the walk then finds nothing and the reply is a
      // successful empty list rather than an error.
      if (!Directory.Exists(message.Path))
      {
        Directory.CreateDirectory(message.Path);
      }

      try
      {
        WalkDescriptorDirectory(localDescriptorFiles, message.Path);

        TraceLogger.Log(TraceInfo, "Loaded {0} descriptor files from {1}", localDescriptorFiles.Count,
          message.Path);

        Sender.Tell(new LoadDirectoryResponse(false, message.Path, localDescriptorFiles));
      }
      catch (Exception ex)
      {
        // Reached by the rethrown access and not-found errors from the walk and by any other
        // exception, such as an IO error while reading a file. The partial list is dropped and the
        // reply carries Error true and null Files.
        TraceLogger.Error("Descriptor file load failed. Message: {0}", ex.Message);
        Sender.Tell(new LoadDirectoryResponse(true, message.Path, null));
      }
    }

    private void WalkDescriptorDirectory(List<ServiceDescriptorFile> localDescriptorFiles, string directory)
    {
      // An explicit stack gives a depth-first walk without recursion. Subdirectories are pushed
      // before the current directory's files are read, so the root's files are loaded first and
      // the last subdirectory listed is visited next.
      var pendingDirectories = new Stack<string>();

      pendingDirectories.Push(directory);

      while (pendingDirectories.Count > 0)
      {
        var currentDirectory = pendingDirectories.Pop();
        string[] files;

        try
        {
          foreach (var subDirectory in Directory.GetDirectories(currentDirectory))
          {
            pendingDirectories.Push(subDirectory);
          }
        }

        catch (UnauthorizedAccessException ex)
        {
          ServiceManager.NetConsoleDisplay.Tell(ex.Message);
          throw;
        }
        catch (DirectoryNotFoundException e)
        {
          ServiceManager.NetConsoleDisplay.Tell(e.Message);
          throw;
        }

        try
        {
          files = Directory.GetFiles(currentDirectory, "*.json");
        }
        catch (UnauthorizedAccessException e)
        {
          ServiceManager.NetConsoleDisplay.Tell(e.Message);
          throw;
        }
        catch (DirectoryNotFoundException e)
        {
          ServiceManager.NetConsoleDisplay.Tell(e.Message);
          throw;
        }

        // filter out files with _group_ in the name
        foreach (var filename in files.Where(s => !s.ToLower().Contains("_group_")))
        {
          try
          {
            // The _group_ filter is case-insensitive and tests the whole path. A file like
            // Web_GROUP_1.json is read only as a group file of its base descriptor, and every file
            // inside a directory whose name contains _group_ is skipped as well.
            var fileInfo = new FileInfo(filename);
            var serviceDescriptorFile = ReadServiceDescriptorFile(fileInfo);
            // Null means the file was read but rejected by parsing or validation; it is skipped
            // and the walk continues.
            if (serviceDescriptorFile != null)
            {
              localDescriptorFiles.Add(serviceDescriptorFile);
            }
            else
            {
              ServiceManager.NetConsoleDisplay.Tell($"!!! Failed to read valid descriptor from: {filename}");
            }
          }
          catch (FileNotFoundException e)
          {
            // Unlike a bad descriptor, a file vanishing between listing and reading aborts the
            // whole load.
            ServiceManager.NetConsoleDisplay.Tell(e.Message);
            throw;
          }
        }
      }
    }

    private void AddServiceGroups(string filename, ServiceDescriptorFile serviceDescription)
    {
      // The group files of a.json are the files a_group_*.json in the same directory, taken in
      // case-insensitive ordinal order. So a_group_1 comes before a_group_2, and the appended
      // groups and hash parts follow that order.
      var serviceGroupFiles = Directory.GetFiles(Path.GetDirectoryName(filename),
        $"{Path.GetFileNameWithoutExtension(filename)}_group_*.json").OrderBy(s => s, StringComparer.OrdinalIgnoreCase);

      foreach (var groupFile in serviceGroupFiles)
      {
        var currGroupFileContents = File.ReadAllText(groupFile);
        // Each group file appends its own 28-character base64 SHA-1 to the descriptor hash, so a
        // descriptor with two group files ends with an 84-character Hash, and editing any group
        // file changes it.
        string groupHash = Sha1Hash(Encoding.UTF8.GetBytes(currGroupFileContents));
        // A group file holding JSON null adds no groups, and a descriptor without ServiceGroups
        // takes its groups from its group files.
        var serviceGroups = JsonConvert.DeserializeObject<List<ServiceGroup>>(currGroupFileContents, _serializerSettings) ?? new List<ServiceGroup>();

        serviceDescription.ServiceDescriptor.ServiceGroups = serviceDescription.ServiceDescriptor.ServiceGroups ?? new List<ServiceGroup>();
        serviceDescription.ServiceDescriptor.ServiceGroups.AddRange(serviceGroups);
        serviceDescription.Hash += groupHash;

        serviceDescription.GroupFiles = serviceDescription.GroupFiles ?? new List<GroupFile>();
        // Records each group file path together with the groups it contributed.
        serviceDescription.GroupFiles.Add(new GroupFile(groupFile, serviceGroups));
      }
    }

    private ServiceDescriptorFile ReadServiceDescriptorFile(FileInfo fileInfo)
    {
      // Read outside the try, so an IO failure here is not turned into a null result; it
      // propagates out of the walk and fails the whole load.
      string contents = File.ReadAllText(fileInfo.FullName);

      // The hash covers the UTF-8 re-encoding of the decoded text, not the raw file bytes.
      string hash = Sha1Hash(Encoding.UTF8.GetBytes(contents));

      try
      {
        var serviceDescriptionFile = JsonConvert.DeserializeObject<ServiceDescriptorFile>(contents, _serializerSettings);
        // An empty file, JSON null or {} holds no descriptor and is reported like malformed JSON.
        if (serviceDescriptionFile?.ServiceDescriptor == null)
        {
          throw new JsonException("Property \"ServiceDescriptor\" must be set");
        }
        serviceDescriptionFile.NodeName = ManagedServiceBase.NodeName;
        serviceDescriptionFile.FileName = fileInfo.FullName;
        serviceDescriptionFile.Hash = hash;

        // Groups are merged before Validate, so group-file entries count toward the non-empty,
        // duplicate-name and unnamed-group rules. A malformed group file throws JsonException here
        // and rejects the whole descriptor.
        AddServiceGroups(fileInfo.FullName, serviceDescriptionFile);

        Validate(serviceDescriptionFile.ServiceDescriptor);

        return serviceDescriptionFile;
      }
      catch (JsonException e)
      {
        // Covers JSON syntax errors, unknown members, the missing-descriptor check and Validate's
        // combined messages; each is shown and logged, then the file is skipped.
        var message = $"Invalid description: {e.Message}";
        ServiceManager.NetConsoleDisplay.Tell(message);
        TraceLogger.Error(message);
        return null;
      }
    }

    private static void Validate(ServiceDescriptor descriptor)
    {
      // Collects every problem before throwing one JsonException with the messages joined by
      // newlines. It also fixes up the descriptor in place: a null DependsOn becomes an empty
      // list, a single unnamed group takes the default group name, and each group is passed
      // through Validate(ServiceGroup).
      var validationMessages = new List<string>();

      if (string.IsNullOrEmpty(descriptor.Name))
      {
        validationMessages.Add("Property \"Name\" must be set");
      }

      if (string.IsNullOrEmpty(descriptor.Version))
      {
        validationMessages.Add("Property \"Version\" must be set");
      }

      if (descriptor.DependsOn == null)
      {
        descriptor.DependsOn = new List<DependencyBase>();
      }
      else
      {
        foreach (var dependency in descriptor.DependsOn)
        {
          if (string.IsNullOrEmpty(dependency.Name))
          {
            validationMessages.Add("Property \"Name\" must be set for dependency");
          }

          if (string.IsNullOrEmpty(dependency.Version))
          {
            validationMessages.Add("Property \"Version\" must be set for dependency");
          }
        }
      }

      if (descriptor.ServiceGroups == null)
      {
        validationMessages.Add("Property \"ServiceGroups\" must be set");
      }
      else
      {
        if (!descriptor.ServiceGroups.Any())
        {
          validationMessages.Add("Property \"ServiceGroups\" must contain at least one entry");
        }

        var groupNames = new HashSet<string>();
        var unnamedGroupCount = 0;

        foreach (var group in descriptor.ServiceGroups)
        {
          // A null or empty name counts as unnamed. Named groups go through the set, so each
          // repeat of a name such as "A" adds one duplicate message.
          if (string.IsNullOrEmpty(group.Name))
          {
              unnamedGroupCount++;
          }
          else if (!groupNames.Add(group.Name))
          {
            validationMessages.Add(string.Format("Duplicate group name not allowed: \"{0}\"", group.Name));
          }

          validationMessages.AddRange(Validate(group));
        }

        // Example: groups named null and "X" give one unnamed group, which is renamed to the
        // default name unless another group already uses that name. Two unnamed groups are an
        // error.
        if (unnamedGroupCount == 1)
        {
            var defaultInstanceName = SkylineEnvironmentConstants.DefaultServiceGroupName;

            if (groupNames.Contains(defaultInstanceName))
            {
                validationMessages.Add(string.Format(
                    "Unnamed service group conflicts with \"{0}\"", defaultInstanceName));
            }
            else
            {
                descriptor.ServiceGroups.First(g => string.IsNullOrEmpty(g.Name)).Name = defaultInstanceName;
            }
        }
        else if (unnamedGroupCount > 1)
        {
            validationMessages.Add("Only one unnamed service group allowed");
        }
      }

      // If there were any problems, throw a JsonException so that the user will be notified that the JSON was invalid
      if (validationMessages.Any())
      {
        throw new JsonException(string.Join(Environment.NewLine, validationMessages));
      }
    }

    internal static List<string> Validate(ServiceGroup group)
    {
      // Returns messages instead of throwing so the descriptor-level Validate can merge them. It
      // also rewrites the group: an Unknown StartMode becomes Auto, and a relative executable path
      // that exists is replaced by its absolute form.
      var validationMessages = new List<string>();

      // Example: a Singleton with DefaultInstanceCount 2 fails, while 0 or 1 passes; a negative
      // count fails the next check whether or not the group is a singleton.
      if (group.Singleton && group.DefaultInstanceCount > 1)
      {
        validationMessages.Add("Singletons can't have a DefaultInstanceCount greater than 1");
      }

      if (group.DefaultInstanceCount < 0)
      {
        validationMessages.Add("DefaultInstanceCount must be non-negative");
      }

      if (group.StartMode == ServiceStartMode.Unknown)
      {
        group.StartMode = ServiceStartMode.Auto;
      }

      if (group.Properties != null)
      {
        var skylineExePropertiesKey = SkylineExeProperties.Path.ToString();
        string path;
        if (group.Properties.TryGetValue(skylineExePropertiesKey, out path))
        {
          bool pathWasRelative = false;
          // A relative path such as bin\svc.exe is resolved against the application directory
          // before the existence check; a rooted path is checked as given and left unchanged.
          if (!Path.IsPathRooted(path))
          {
            path = Path.Combine(SkylinePathConstants.ApplicationDirectory, path);
            pathWasRelative = true;
          }

          // A missing file yields two messages and leaves the stored property as written.
          if (!File.Exists(path))
          {
            validationMessages.Add("Property \"" + skylineExePropertiesKey + "\" must be set to valid executable:");
            validationMessages.Add("\"" + path + "\" does not exist.");
          }
          else if (pathWasRelative)
          {
            group.Properties[skylineExePropertiesKey] = path;
          }
        }
      }
      return validationMessages;
    }

    // https://msdn.microsoft.com/en-us/library/system.security.cryptography.sha1.aspx
    [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
    private static string Sha1Hash(byte[] jsonFileBytes)
    {
      // Reading the CryptoStream to its end feeds every byte to SHA-1 and finalizes it, which
      // makes sha1.Hash available; the 20-byte digest comes back as 28 base64 characters.
      using (MemoryStream inputStream = new MemoryStream(jsonFileBytes))
      using (SHA1 sha1 = new SHA1Managed())
      using (CryptoStream stream = new CryptoStream(inputStream, sha1, CryptoStreamMode.Read))
      {
        // The bytes read are discarded; only the hashing done while reading matters.
        while (stream.ReadByte() != -1)
          ;
        return Convert.ToBase64String(sha1.Hash);
      }
    }
  }
}
