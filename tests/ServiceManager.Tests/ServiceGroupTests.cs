/*
 * Checks the manager's service-group requests, the way updates are written to descriptor and group
 * files in the config folder, and the validation of one group without a manager. Start installs
 * descriptors and optional group files and waits until every service answers; the other helpers
 * build group JSON, send requests, turn replies into error text and read saved counts back from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.ServiceManager.Actors;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class ServiceGroupTests
   {
      private static string Group(string name, int count = 1)
      {
         // Builds one Auto group object, not an array; a null name becomes JSON null.
         return $"{{\"Name\": {(name == null ? "null" : $"\"{name}\"")}, \"StartMode\": \"Auto\", \"DefaultInstanceCount\": {count}}}";
      }

      /// <summary>A manager with the built-ins and the services given as (name, descriptor groups, group file groups or null).</summary>
      private static ManagerProcess Start(params (string Name, string Groups, string GroupFile)[] services)
      {
         // Each service gets a descriptor with its groups and, when given, a file
         // "<name>_group_1.json" holding an array of extra groups.
         var manager = new ManagerProcess().InstallBuiltIns();
         foreach (var (name, groups, groupFile) in services)
         {
            manager.Install(name + ".json", ManagerProcess.Descriptor(name, $"[{groups}]"));
            if (groupFile != null)
            {
               manager.Install(name + "_group_1.json", $"[{groupFile}]");
            }
         }
         manager.Start();
         // Returns only after each service's groups request answers without error, so tests can
         // query at once.
         Assert.True(ManagerProcess.WaitUntil(() => services.All(s => Error(Groups(manager, s.Name)) == null)), manager.Output);
         return manager;
      }

      private static JObject Groups(ManagerProcess manager, string service)
      {
         return Bus.Reply(manager, "SvcMgrGetServiceGroupsRequest", new { ServiceName = service });
      }

      private static int? Count(ManagerProcess manager, string service, string group)
      {
         // Null when no group has that name.
         return (int?)Groups(manager, service)["ServiceGroups"].SingleOrDefault(g => (string)g["Name"] == group)?["DefaultInstanceCount"];
      }

      private static JObject Update(ManagerProcess manager, string service, string group, int count)
      {
         // Single throws unless exactly one reply arrives.
         return Bus.Send("SvcMgrUpdateServiceGroupRequest", new { ServiceName = service, Group = JObject.Parse(Group(group, count)) }, manager.NodeName).Single();
      }

      /// <summary>The error text of a reply; null when there is a reply without error.</summary>
      private static string Error(JObject reply)
      {
         // An error counts only when Error is an object, and its Args are joined with newlines;
         // for example, Args ["a","b"] gives "a\nb". A missing reply gives "no reply".
         return reply == null ? "no reply" : reply["Error"]?.Type == JTokenType.Object ? string.Join("\n", reply["Error"]["Args"]) : null;
      }

      /// <summary>The instance counts of the groups in a file of the config folder, by group name.</summary>
      private static Dictionary<string, int> Saved(ManagerProcess manager, string fileName)
      {
         // Reads the config folder, where updates are written, not the install folder.
         var json = JToken.Parse(File.ReadAllText(Path.Combine(manager.ConfigDirectory, fileName)));
         // A group file is a bare array, while a descriptor file nests its groups.
         var groups = json is JArray ? json : json["ServiceDescriptor"]["ServiceGroups"];
         // The unnamed group is keyed "(unnamed)" because a dictionary key can't be null;
         // duplicate names would make ToDictionary throw.
         return groups.ToDictionary(g => (string)g["Name"] ?? "(unnamed)", g => (int)g["DefaultInstanceCount"]);
      }

      [Fact]
      public void GetServiceGroupsAnswersTheGroupsOfDescriptorAndGroupFileOrNamesAnUnknownService()
      {
         // The descriptor has an unnamed group, and the group file adds Extra with 2 instances.
         using var manager = Start(("Grouped", Group(null), Group("Extra", 2)));

         var groups = Groups(manager, "Grouped")["ServiceGroups"];
         // The unnamed group is reported as "Default", with descriptor groups listed before
         // group-file ones.
         Assert.Equal(new[] { "Default", "Extra" }, groups.Select(g => (string)g["Name"]));
         Assert.Equal(2, (int)groups[1]["DefaultInstanceCount"]);
         Assert.Equal("No such service: Missing", Error(Groups(manager, "Missing")));
      }

      [Fact]
      public void UpdateServiceGroupWritesTheGroupFileAndTheManagersCopyOrAnswersTheError()
      {
         using var manager = Start(("Grouped", Group(null), Group("Extra")));

         Assert.Null(Error(Update(manager, "Grouped", "Extra", 3)));
         Assert.Equal(3, Saved(manager, "Grouped_group_1.json")["Extra"]);
         Assert.Equal(3, Count(manager, "Grouped", "Extra"));

         // The two rejected updates must leave both the file and the manager's copy at 3, as
         // checked below.
         Assert.Contains("DefaultInstanceCount must be non-negative", Error(Update(manager, "Grouped", "Extra", -1)));
         Assert.Equal("Invalid service group: Missing", Error(Update(manager, "Grouped", "Missing", 1)));
         Assert.Equal(3, Saved(manager, "Grouped_group_1.json")["Extra"]);
         // Updating a group in the group file leaves the descriptor file's own group at 1.
         Assert.Equal(new Dictionary<string, int> { ["(unnamed)"] = 1 }, Saved(manager, "Grouped.json"));
         Assert.Equal(3, Count(manager, "Grouped", "Extra"));
      }

      /// <summary>
      /// An update of the default group finds the unnamed group of the descriptor file, which keeps
      /// no name on disk and is the "Default" group in the manager's copy.
      /// </summary>
      [Fact]
      public void UpdateOfTheDefaultGroupFindsTheUnnamedGroupOfTheFile()
      {
         using var manager = Start(("Unnamed", Group(null), null));

         Assert.Null(Error(Update(manager, "Unnamed", "Default", 4)));
         // The count is written back to the descriptor file, and the group still has no name.
         Assert.Equal(new Dictionary<string, int> { ["(unnamed)"] = 4 }, Saved(manager, "Unnamed.json"));
         Assert.Equal(4, Count(manager, "Unnamed", "Default"));
      }

      [Fact]
      public void GroupValidationReportsEveryProblemAndFillsInStartModeAndExecutablePath()
      {
         // Validate returns every message in order, not only the first, and sets a missing
         // StartMode to Auto.
         var missing = new ServiceGroup { Singleton = true, DefaultInstanceCount = 2, Properties = new Dictionary<string, string> { ["Path"] = "missing.exe" } };
         Assert.Equal(new[] { "Singletons can't have a DefaultInstanceCount greater than 1", "Property \"Path\" must be set to valid executable:",
            $"\"{Path.Combine(AppContext.BaseDirectory, "missing.exe")}\" does not exist." }, DescriptorFileLoader.Validate(missing));
         Assert.Equal(ServiceStartMode.Auto, missing.StartMode);

         var relative = new ServiceGroup { StartMode = ServiceStartMode.Keep, DefaultInstanceCount = -1, Properties = new Dictionary<string, string> { ["Path"] = "NationalInstruments.SkylineService.exe" } };
         Assert.Equal(new[] { "DefaultInstanceCount must be non-negative" }, DescriptorFileLoader.Validate(relative));
         // A relative path that exists is replaced in Properties by its full path.
         Assert.Equal(Path.Combine(AppContext.BaseDirectory, "NationalInstruments.SkylineService.exe"), relative.Properties["Path"]);
         Assert.Equal(ServiceStartMode.Keep, relative.StartMode);

         // A singleton with a count of 1 is valid, and the given Immediate mode is kept.
         Assert.Empty(DescriptorFileLoader.Validate(new ServiceGroup { Singleton = true, DefaultInstanceCount = 1, StartMode = ServiceStartMode.Immediate }));
      }
   }
}
