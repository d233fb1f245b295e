// Stand-in for the maker's utilities library (not served by any registry): the service manager's
// RSA key, kept in a file named after its container in the keys folder, the path of its PUB file,
// and the decryption of passwords encrypted with that key (PKCS#1 v1.5, base64).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineUtilities
{
   public static class CryptoUtilities
   {
      public static RSACryptoServiceProvider CreateOrGetKeyFromContainer(string containerName)
      {
         var keyFile = Path.Combine(SkylinePathConstants.KeysDirectory, containerName + ".key");
         var rsa = new RSACryptoServiceProvider(2048);
         if (File.Exists(keyFile))
         {
            rsa.ImportCspBlob(File.ReadAllBytes(keyFile));
         }
         else
         {
            Directory.CreateDirectory(SkylinePathConstants.KeysDirectory);
            File.WriteAllBytes(keyFile, rsa.ExportCspBlob(true));
         }
         return rsa;
      }

      public static string GetPubFilePath(string name)
      {
         return Path.Combine(SkylinePathConstants.KeysDirectory, name + ".pub");
      }

      public static string DecryptString(string encryptedText, RSACryptoServiceProvider rsa)
      {
         return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(encryptedText), false));
      }
   }
}
