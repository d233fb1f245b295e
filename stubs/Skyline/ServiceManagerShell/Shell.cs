// Stand-in for the maker's console shell (not served by any registry): an actor that writes each
// string it is told on the console, and its termination text when it stops. The gateway, prompt,
// help text and interactive flag of the real shell are accepted and not used.
using System;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.ServiceManagerShell
{
   public class Shell : SkylineReceiveActor
   {
      public static readonly string ModuleName = "ServiceManagerShell";

      private readonly string _terminationText;

      public Shell(SkylineGateway gateway, string prompt, string terminationText, string helpText, bool interactive) : base(ModuleName)
      {
         _terminationText = terminationText;
         Receive<string>(text => Console.WriteLine(text));
      }

      protected override void PostStop()
      {
         Console.WriteLine(_terminationText);
         base.PostStop();
      }
   }
}
