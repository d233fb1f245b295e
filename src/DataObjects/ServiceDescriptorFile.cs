/*
 * Pairs a service descriptor with its source node, file, group files and hash, and only the
 * descriptor is written to JSON.
 */
using Newtonsoft.Json;
using NationalInstruments.Skyline.ServiceManager.Helpers;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.ServiceManager.DataObjects {
   public class ServiceDescriptorFile
   {
      [JsonIgnore]
      public string NodeName { get; set; }
      [JsonIgnore]
      public string FileName { get; set; }
      [JsonIgnore]
      public List<GroupFile> GroupFiles { get; set; }
      [JsonIgnore]
      public string Hash { get; set; }
      public ServiceDescriptor ServiceDescriptor { get; set; }
   }
}
