/*
 * Collects quick-fix registrations and writes them out as source for one provider class in C#,
 * Visual Basic or F#. The constructor derives the class name from the input file's name and reads
 * the dependency list from the errors element. RegisterQuickFix then queues one entry per error
 * and quick-fix pair, and Emit is called afterwards to write the class. Every type name and
 * creator expression passed in is pasted into the output verbatim, so each must already be valid
 * source text in the target language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JetBrains.Annotations;

#nullable enable

namespace JetBrains.MelbeTra.Build.Tools
{
  internal class QuickFixRegistrarComponent
  {
    private readonly string myRegistrationName;
    private readonly List<string> myDependencies = new List<string>();
    private readonly List<Registration> myRegistrations = new List<Registration>();

    public QuickFixRegistrarComponent(string inputFile, XElement errorsNode)
    {
      // For an input file Foo.Bar.xml the extension is dropped and dots become underscores, giving
      // Foo_BarQuickFixRegistration, since a dot cannot appear inside a type name.
      myRegistrationName = Path.GetFileNameWithoutExtension(inputFile).Replace('.', '_') + "QuickFixRegistration";
      // Entries are split on commas with empty ones dropped but not trimmed, so "A,,B" gives two
      // dependencies and spaces around a name are kept.
      var registerBefore = errorsNode.Attribute("quickFixesRegisterBefore");
      if (registerBefore != null)
        myDependencies.AddRange(registerBefore.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
    }

    public void Emit(TextWriter writer, LanguageType language)
    {
      // With nothing registered, no class is written at all, not even an empty provider.
      if (myRegistrations.Count == 0)
        return;

      switch (language)
      {
        case LanguageType.CSHARP:
          writer.WriteLine("  [JetBrains.Application.ShellComponent(Instantiation.DemandAnyThreadSafe)]");
          writer.WriteLine("  public class " + myRegistrationName + " : JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesProvider");
          writer.WriteLine("  {");

          writer.Write("   public IEnumerable<Type> Dependencies => ");
          if (myDependencies.Count == 0)
            writer.WriteLine("Array.Empty<Type>();");
          else
          {
            // Each dependency line ends in a comma, including the last one, which a C# array
            // initializer accepts.
            writer.WriteLine("new[] {");
            foreach (string dependency in myDependencies)
              writer.WriteLine("      typeof({0}),", dependency);
            writer.WriteLine("   };");
          }

          writer.WriteLine(
            "    public void Register(JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesRegistrar table)");
          writer.WriteLine("    {");

          // Registrations are written in the order they were added, and a repeated pair produces a
          // repeated call.
          foreach (Registration reg in myRegistrations)
          {
            writer.WriteLine(
              "      table.RegisterQuickFix<{0}>(Lifetime.Eternal, {1}, typeof({2}));", 
              reg.ErrorClass, 
              reg.Creator, 
              reg.QuickFixClass);
          }

          writer.WriteLine("    }");
          writer.WriteLine("  }");
          break;

        case LanguageType.VB:
          writer.WriteLine("  <JetBrains.Application.ShellComponent(Instantiation.DemandAnyThreadSafe)> _");
          writer.WriteLine("  Public Class " + myRegistrationName + " : Implements JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesProvider");
          writer.WriteLine(
            "    Public ReadOnly Property Dependencies As IEnumerable(Of Type) Implements JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesProvider.Dependencies");
          writer.WriteLine("      Get");

          if (myDependencies.Count == 0)
            writer.WriteLine("      Return Array.Empty(Of Type)");
          else
          {
            // Here the types are joined with separators instead, so no trailing comma is produced.
            writer.Write("      Return New Type() {");
            writer.Write(string.Join(", ", myDependencies.Select(dependency => "GetType(" + dependency + ")")));
            writer.WriteLine("}");
          }

          writer.WriteLine("      End Get");
          writer.WriteLine("    End Property");
          writer.WriteLine(
            "    Public Sub Register(table As JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesRegistrar) Implements JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesProvider.Register");

          foreach (Registration reg in myRegistrations)
          {
            writer.WriteLine(
              "      table.RegisterQuickFix(Of {0})(Lifetime.Eternal, {1}, GetType({2}))", 
              reg.ErrorClass, 
              reg.Creator, 
              reg.QuickFixClass);
          }

          writer.WriteLine("    End Sub");
          writer.WriteLine("  End Class");
          break;

        // F# needs no closing lines, because the type and its interface implementation end with
        // the indentation.
        case LanguageType.FSHARP:
          writer.WriteLine("[<JetBrains.Application.ShellComponent(Instantiation.DemandAnyThreadSafe)>]");
          writer.WriteLine("type " + myRegistrationName + "() =");
          writer.WriteLine(
            "    interface JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesProvider with");
          writer.Write("        member this.Dependencies = ");
          // The empty array is upcast to the type the interface member expects, while the
          // non-empty case becomes a semicolon-separated list such as [typeof<A>; typeof<B>].
          if (myDependencies.Count == 0) 
            writer.WriteLine("Array.empty :> _");
          else 
            writer.WriteLine("[{0}]", string.Join("; ", myDependencies.Select(d => "typeof<" + d + ">")));
          writer.WriteLine(
            "        member this.Register(table: JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesRegistrar) =");

          foreach (Registration reg in myRegistrations)
          {
            // The creator is wrapped in parentheses so that its whole expression is taken as a
            // single argument of the call.
            writer.WriteLine(
              "            table.RegisterQuickFix<{0}>(Lifetime.Eternal, ({1}), typeof<{2}>)",
              reg.ErrorClass,
              reg.Creator,
              reg.QuickFixClass);
          }
          break;
      }
    }

    /// <summary>
    /// Each of the three strings must be non-null, and no check is made for a repeated pair.
    /// </summary>
    public void RegisterQuickFix(string errorClass, string creator, string quickFixClass)
    {
      if (errorClass == null)
        throw new ArgumentNullException(nameof(errorClass));
      if (creator == null)
        throw new ArgumentNullException(nameof(creator));
      if (quickFixClass == null)
        throw new ArgumentNullException(nameof(quickFixClass));
      myRegistrations.Add(
        new Registration
          {
            ErrorClass = errorClass,
            Creator = creator,
            QuickFixClass = quickFixClass
          });
    }

    
    /// <summary>
    /// Plain value holder for one registration, whose three fields are filled in by
    /// RegisterQuickFix.
    /// </summary>
    private struct Registration
    {
      public string Creator;
      public string ErrorClass;
      public string QuickFixClass;

      /// <summary>
      /// Builds an identifier from the ToString text, so "Register ErrorClass Foo QFixClass Bar
      /// Creator Baz" becomes RegisterErrorClassFooQFixClassBarCreatorBaz.
      /// </summary>
      public string MakeUniqueIdentifier()
      {
        return MakeUpperCamelCaseName(ToString());
      }

      private static string MakeUpperCamelCaseName([NotNull] string name)
      {
        if (name == null)
          throw new ArgumentNullException(nameof(name));

        var sb = new StringBuilder();

        // convert all names of the form XXXX... -> Xxxx...
        name = Regex.Replace(
          name, @"\p{Lu}{4,}\p{Ll}",
          match =>
          {
            // The builder is shared by both regex passes and the final filter, so it is cleared
            // before each use.
            sb.Length = 0;
            string value = match.Value;

            sb.Append(value[0]);
            // For the match ABCDEf (length 6) the loop lowers indexes 1 to 3, and the last capital
            // and its lowercase follower are kept, giving AbcdEf, so the kept capital still starts
            // the next word.
            for (int i = 1; i < value.Length - 2; i++)
              sb.Append(char.ToLowerInvariant(value[i]));

            sb.Append(value[value.Length - 2]);
            sb.Append(value[value.Length - 1]);
            return sb.ToString();
          });

        // convert all names of the form XXX... -> Xxx...
        name = Regex.Replace(
          name, @"\p{Lu}{3,}(?!\p{Ll})",
          match =>
          {
            sb.Length = 0;
            string value = match.Value;

            sb.Append(value[0]);
            // Because of the lookahead, a run followed by a lowercase letter is left alone, while
            // a run such as XML before a space or the end becomes Xml.
            for (int i = 1; i < value.Length; i++)
              sb.Append(char.ToLowerInvariant(value[i]));

            return sb.ToString();
          });


        // convert all names that don't start from upper-case letter, by replacing first letter with upper-case variant
        name = Regex.Replace(
          name, @"(?<![\p{Lu}\p{Ll}\p{Lt}\p{Lm}\p{Lo}\p{Nd}])\p{Ll}",
          match => char.ToUpperInvariant(match.Value[0]).ToString());


        // filtering out all non-letters
        sb.Length = 0;
        // Spaces and punctuation, for example from a creator expression, are dropped so that only
        // letters and digits remain.
        foreach (char c in name)
          if (char.IsLetterOrDigit(c))
            sb.Append(c);

        // The original string is returned when nothing was filtered out.
        if (sb.Length != name.Length)
          name = sb.ToString();

        return name;
      }


      [NotNull]
      public override string ToString()
      {
        return "Register ErrorClass " + ErrorClass + " QFixClass " + QuickFixClass + " Creator " + Creator;
      }
    }
  }
}
