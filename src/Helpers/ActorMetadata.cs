using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.ServiceManager.Helpers
{
   public class ActorMetadata
   {
      public ActorMetadata(string name) : this(name, null) { }

      [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
      public ActorMetadata(string name, ActorMetadata parent)
      {
         Name = name;
         Parent = parent;
         // Top-level actors live under the "/user" guardian, so a parentless name "X" gives
         // "/user/X" and a child "Y" gives "/user/X/Y".
         string parentPath = parent != null ? parent.Path : "/user";
         Path = string.Format("{0}/{1}", parentPath, Name);
      }

      public string Name { get; private set; }
      /// <summary>
      /// Path is computed once in the constructor, so changing Parent later does not update Path.
      /// </summary>
      public ActorMetadata Parent { get; set; }
      public string Path { get; private set; }

      /// <summary>
      /// Combines any number of path fragments in a standard way that follows the Create Child Actor pattern of using a prefix delimiter.
      /// Unlike ActorPath.Combine, you do not need to specify a delimiter when calling this method.
      /// </summary>
      public static string Combine(params string[] paths)
      {
         return Akka.Actor.ActorPath.FormatPathElements(paths);
      }
   }
}
