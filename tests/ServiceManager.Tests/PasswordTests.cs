/*
 * Checks that a group's launcher password, encrypted with the manager's public key, makes its
 * service run as another user, and that a password encrypted with another key fails to launch. The
 * manager runs twice on one data folder: the first run writes the key, and the second runs with
 * the two descriptors installed.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class PasswordTests
   {
      private static string Group(string password)
      {
         // The password is placed inside a JSON string; base64 text needs no escaping there.
         return $"[{{\"Name\": null, \"StartMode\": \"Keep\", \"DefaultInstanceCount\": 1, \"Properties\": {{\"LauncherDomain\": \"x\", \"LauncherPassword\": \"{password}\"}}}}]";
      }

      private static string Encrypt(RSA rsa)
      {
         // Uses PKCS#1 v1.5 padding and base64, since the descriptor holds text.
         return System.Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("secret"), RSAEncryptionPadding.Pkcs1));
      }

      [Fact]
      public void GroupWithPasswordForThePubKeyRunsUnderTheLauncherUserAndOtherPasswordsFailToLaunch()
      {
         // The PUB file exists only once the manager has started; its key is kept in the data folder.
         using var first = new ManagerProcess().InstallBuiltIns().Start();
         Assert.True(ManagerProcess.WaitUntil(() => File.Exists(first.PubFile) && File.ReadAllText(first.PubFile).Contains("END PUBLIC KEY")));
         using var pub = RSA.Create();
         pub.ImportFromPem(File.ReadAllText(first.PubFile));
         // A fresh key pair that the manager never had.
         using var other = RSA.Create(2048);
         Assert.Equal(0, first.Stop());

         // The same node and folder as the first run, so the manager keeps the key that the first
         // password was encrypted for; the built-ins are still in the install folder.
         using var manager = new ManagerProcess(first.NodeName, first.DataDirectory)
            .Install("AsUser.json", ManagerProcess.Descriptor("AsUser", Group(Encrypt(pub))))
            .Install("BadPassword.json", ManagerProcess.Descriptor("BadPassword", Group(Encrypt(other))))
            .Start();

         Assert.True(ManagerProcess.WaitUntil(() => Bus.States(manager, manager.NodeName, "AsUser").Contains("IDLE"), 30), manager.Output);
         var pid = (int)Bus.Snapshot(manager).Single(i => (string)i["Name"] == "AsUser")["ProcessId"];
         // The second tab-separated field of the Uid line is the process's real user id.
         var uid = File.ReadLines($"/proc/{pid}/status").Single(l => l.StartsWith("Uid:")).Split('\t')[1];
         // The third colon-separated field of the nobody entry is that user's id.
         Assert.Equal(File.ReadLines("/etc/passwd").Select(l => l.Split(':')).Single(f => f[0] == "nobody")[2], uid);

         Assert.True(manager.WaitFor("args: 'BadPassword'. Unable to decrypt password"), manager.Output);
         Assert.DoesNotContain("IDLE", Bus.States(manager, manager.NodeName, "BadPassword"));
      }
   }
}
