/*
 * Checks how descriptor files become loaded services. Install writes to InstallDirectory. On start
 * the manager copies new and changed files from there, subfolders included, into ConfigDirectory,
 * removes those deleted from the install folder, and lists the copied files in __CACHE__ in the
 * install folder. A service's groups come from its descriptor plus its Name_group_N.json files.
 * Files placed straight in ConfigDirectory are read as they are; an invalid one is reported on the
 * console and not loaded.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class DescriptorFileTests
   {
      [Fact]
      public void InstallFolderCopiesNewAndChangedFilesAndRemovesDeletedOnes()
      {
         // Baz lies in a subfolder of the install folder, yet its group file lands directly in
         // ConfigDirectory.
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Foo.json", ManagerProcess.Descriptor("Foo", "[]"))
            .Install("Foo_group_1.json", "[{\"Name\": \"Extra\"}]")
            .Install("Bar.json", ManagerProcess.Descriptor("Bar", "[{}]"))
            .Install("Bar_group_1.json", "[{\"Name\": \"Other\"}]")
            .Install(Path.Combine("sub", "Baz.json"), ManagerProcess.Descriptor("Baz", "[{}]"))
            .Install(Path.Combine("sub", "Baz_group_1.json"), "[{\"Name\": \"Other\"}]");
         // The path is taken before the first start and checked again after the restart.
         var configFoo = Path.Combine(manager.ConfigDirectory, "Foo.json");
         manager.Start();
         Assert.True(ManagerProcess.WaitUntil(() => File.Exists(Path.Combine(manager.ConfigDirectory, "Bar_group_1.json"))));
         Assert.True(ManagerProcess.WaitUntil(() => File.ReadAllText(Path.Combine(manager.InstallDirectory, "__CACHE__")).Contains("Baz.json")));
         Assert.True(File.Exists(Path.Combine(manager.ConfigDirectory, "Baz_group_1.json")));
         Assert.True(File.Exists(configFoo));
         Assert.True(File.Exists(Path.Combine(manager.InstallDirectory, "__CACHE__")));
         // The first run must shut down with exit code 0 before the install folder is changed.
         Assert.Equal(0, manager.Stop());

         // Foo changes version, and Bar and its group file leave the install folder. On the next
         // start, Foo's new text must reach ConfigDirectory, Bar must disappear from it and from
         // __CACHE__, and Foo must stay listed.
         manager.Install("Foo.json", ManagerProcess.Descriptor("Foo", "[]", version: "2.0.0"));
         File.Delete(Path.Combine(manager.InstallDirectory, "Bar.json"));
         File.Delete(Path.Combine(manager.InstallDirectory, "Bar_group_1.json"));
         manager.Start();

         Assert.True(ManagerProcess.WaitUntil(() => File.ReadAllText(configFoo).Contains("2.0.0")));
         Assert.True(ManagerProcess.WaitUntil(() => !File.Exists(Path.Combine(manager.ConfigDirectory, "Bar.json"))));
         Assert.False(File.Exists(Path.Combine(manager.ConfigDirectory, "Bar_group_1.json")));
         Assert.Contains("Foo.json", File.ReadAllText(Path.Combine(manager.InstallDirectory, "__CACHE__")));
         Assert.DoesNotContain("Bar.json", File.ReadAllText(Path.Combine(manager.InstallDirectory, "__CACHE__")));
      }

      [Fact]
      public void ConfigurationFolderIsLoadedWithImplicitDependenciesAndACoordinatorPerGroup()
      {
         // Foo gets its unnamed group, named Default, plus Extra, while a group file holding null
         // adds nothing. Bare's descriptor has null groups, so its only group, Only, comes from
         // its group file.
         using var manager = new ManagerProcess().InstallBuiltIns()
            .Install("Foo.json", ManagerProcess.Descriptor("Foo", "[{\"StartMode\": \"Auto\"}]"))
            .Install("Foo_group_1.json", "[{\"Name\": \"Extra\", \"StartMode\": \"Auto\"}]")
            .Install("Foo_group_2.json", "null")
            .Install("Bare.json", ManagerProcess.Descriptor("Bare", "null"))
            .Install("Bare_group_1.json", "[{\"Name\": \"Only\", \"StartMode\": \"Auto\"}]")
            .Start();

         // Snapshot holds one entry per group, here two for Foo, which is the coordinator per
         // group that the test name refers to.
         Assert.True(ManagerProcess.WaitUntil(() => Bus.Snapshot(manager).Count(i => (string)i["Name"] == "Foo") == 2));
         Assert.Equal("Only", (string)Bus.Snapshot(manager).Single(i => (string)i["Name"] == "Bare")["ServiceGroupName"]);
         var foo = Bus.Snapshot(manager).Where(i => (string)i["Name"] == "Foo").ToList();
         Assert.Equal(new[] { "Default", "Extra" }, foo.Select(i => (string)i["ServiceGroupName"]).OrderBy(n => n));
         // Foo declares no dependencies itself, yet its descriptor lists TraceLogger and then
         // Configuration, added by the manager.
         Assert.Equal(new[] { "TraceLogger", "Configuration" }, foo[0]["ServiceDescriptor"]["DependsOn"].Select(d => (string)d["Name"]));
      }

      [Fact]
      public void InvalidDescriptorsAreReportedOnTheConsoleAndNotLoaded()
      {
         // Files are written into ConfigDirectory before the first start, so they are read without
         // any copy from the install folder.
         using var manager = new ManagerProcess().InstallBuiltIns();
         Directory.CreateDirectory(manager.ConfigDirectory);
         // Two unnamed groups and an empty Version give two separate reasons for the same file.
         File.WriteAllText(Path.Combine(manager.ConfigDirectory, "NoVersion.json"), ManagerProcess.Descriptor("NoVersion", "[{}, {}]", version: ""));
         File.WriteAllText(Path.Combine(manager.ConfigDirectory, "Empty.json"), "");
         File.WriteAllText(Path.Combine(manager.ConfigDirectory, "Unknown.json"), "{\"ServiceDescriptor\": {\"Name\": \"Unknown\", \"Colour\": 1}}");
         // A singleton with two default instances and a Path to a missing file breaks two rules at
         // once; both messages are checked below.
         File.WriteAllText(Path.Combine(manager.ConfigDirectory, "Singleton.json"),
            ManagerProcess.Descriptor("Singleton", "[{\"Singleton\": true, \"DefaultInstanceCount\": 2, \"Properties\": {\"Path\": \"missing.exe\"}}]"));
         manager.Start();

         Assert.True(manager.WaitFor("Failed to read valid descriptor from: " + Path.Combine(manager.ConfigDirectory, "Singleton.json")));
         Assert.True(manager.WaitFor("Failed to read valid descriptor from: " + Path.Combine(manager.ConfigDirectory, "Empty.json")));
         Assert.True(manager.WaitFor("Failed to read valid descriptor from: " + Path.Combine(manager.ConfigDirectory, "Unknown.json")));
         Assert.True(manager.WaitFor("Failed to read valid descriptor from: " + Path.Combine(manager.ConfigDirectory, "NoVersion.json")));
         var output = manager.Output;
         Assert.Contains("Property \"Version\" must be set", output);
         Assert.Contains("Only one unnamed service group allowed", output);
         Assert.Contains("Could not find member 'Colour'", output);
         Assert.Contains("Singletons can't have a DefaultInstanceCount greater than 1", output);
         Assert.Contains("missing.exe\" does not exist.", output);
         // Empty.json has no name to show up here; the three named ones must not be loaded.
         Assert.DoesNotContain(Bus.Snapshot(manager), i => new[] { "NoVersion", "Unknown", "Singleton" }.Contains((string)i["Name"]));
      }
   }
}
