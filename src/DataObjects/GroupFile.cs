/*
 * Records a file name and the names of the service groups read from it, keeping only the names and
 * not the group objects.
 */
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.ServiceManager.DataObjects
{
   public class GroupFile
   {
      public string FileName { get; private set; }
      public List<string> GroupNames { get; private set; }

      public GroupFile(string fileName, List<ServiceGroup> groups)
      {
         FileName = fileName;
         GroupNames = groups.Select(g => g.Name).ToList();
      }
   }
}
