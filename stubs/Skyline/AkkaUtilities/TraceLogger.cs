// Stand-in for the maker's trace logger (not served by any registry): writes trace lines with the
// module name to System.Diagnostics.Trace, and errors to standard error as well.
using System;
using System.Diagnostics;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.AkkaUtilities
{
   public class TracePoint
   {
      public TracePoint(string name)
      {
         Name = name;
      }

      public string Name { get; }
   }

   public class TraceLogger
   {
      private readonly string _moduleName;

      public TraceLogger(string moduleName)
      {
         _moduleName = moduleName;
      }

      public void Log(TracePoint tracePoint, string format, params object[] args)
      {
         Trace.WriteLine($"{_moduleName} {tracePoint.Name}: {Format(format, args)}");
      }

      public void Info(string text)
      {
         Trace.WriteLine($"{_moduleName} Info: {text}");
      }

      public void Error(string format, params object[] args)
      {
         var line = $"{_moduleName} Error: {Format(format, args)}";
         Trace.WriteLine(line);
         Console.Error.WriteLine(line);
      }

      public void Error(Error error)
      {
         Error(error.ToString());
      }

      private static string Format(string format, object[] args)
      {
         return args.Length == 0 ? format : string.Format(format, args);
      }
   }
}
