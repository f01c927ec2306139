/*
 * Gathers one entry per Register call, each pairing a highlighting type with a quick-fix type and
 * an argument text built on the spot, and later turns the whole list into a provider class whose
 * Register method makes one RegisterCodeCleanup call per entry. The class name is fixed from the
 * input file's name in the constructor. Emit reads the list as it stands, so every Register call
 * must come before Emit. A language value other than the three handled cases writes nothing.
 */
using System.Collections.Generic;
using System.IO;

#nullable enable

namespace JetBrains.MelbeTra.Build.Tools
{
  /// <summary>
  /// This class collects the code-cleanup registrations of quick fixes for one input file and writes
  /// them out as a single shell component implementing IQuickFixesCodeCleanupProvider, in C#, VB or
  /// F#.
  /// </summary>
  internal class CodeCleanupRegistrarComponent
  {
    private readonly string myRegistrationName;
    /// <summary>
    /// Entries are emitted in the order they were added; the same pair registered twice gives two
    /// identical calls.
    /// </summary>
    private readonly List<Registration> myRegistrations = new List<Registration>();

    public CodeCleanupRegistrarComponent(string inputFile)
    {
      // Named like the quick-fix registration, e.g. "Foo.Bar.xml" gives
      // "Foo_BarCodeCleanupRegistration".
      myRegistrationName = Path.GetFileNameWithoutExtension(inputFile).Replace('.', '_') + "CodeCleanupRegistration";
    }

    /// <summary>
    /// The cleanup tasks become a string literal; enforceCleanup is pasted in as written, and a
    /// missing one means false.
    /// </summary>
    public void Register(string highlightingClassName, string quickFixTypeName, string cleanupTasks,
      string? enforceCleanup, bool cleanupPreprocess)
    {
      // For cleanupTasks RemoveUnused, enforceCleanup "true" and cleanupPreprocess false,
      // Arguments becomes "RemoveUnused", true, false, which Emit pastes unchanged between the
      // call's parentheses.
      myRegistrations.Add(
        new Registration
          {
            HighlightingClass = highlightingClassName,
            QuickFixClass = quickFixTypeName,
            Arguments = "\"" + cleanupTasks + "\", " + (enforceCleanup ?? "false") + ", " + (cleanupPreprocess ? "true" : "false")
          });
    }

    public void Emit(TextWriter writer, LanguageType language)
    {
      // With no entries no class is written at all, so an input whose quick fixes carry no cleanup
      // tasks yields no cleanup provider.
      if (myRegistrations.Count == 0)
        return;

      switch (language)
      {
        case LanguageType.CSHARP:
          writer.WriteLine("  [JetBrains.Application.ShellComponent(Instantiation.DemandAnyThreadSafe)]");
          writer.WriteLine("  public class " + myRegistrationName + " : JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesCodeCleanupProvider");
          writer.WriteLine("  {");
          writer.WriteLine(
            "    public void Register(JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesCodeCleanupRegistrar table)");
          writer.WriteLine("    {");
          foreach (Registration reg in myRegistrations)
            writer.WriteLine("      table.RegisterCodeCleanup<{0}, {1}>({2});", reg.HighlightingClass, reg.QuickFixClass, reg.Arguments);
          writer.WriteLine("    }");
          writer.WriteLine("  }");
          break;

        case LanguageType.VB:
          // The trailing underscore continues the VB line, so the attribute applies to the class
          // declared on the next line.
          writer.WriteLine("  <JetBrains.Application.ShellComponent(Instantiation.DemandAnyThreadSafe)> _");
          writer.WriteLine("  Public Class " + myRegistrationName + " : Implements JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesCodeCleanupProvider");
          writer.WriteLine(
            "    Public Sub Register(table As JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesCodeCleanupRegistrar) Implements JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesCodeCleanupProvider.Register");
          foreach (Registration reg in myRegistrations)
            writer.WriteLine("      table.RegisterCodeCleanup(Of {0}, {1})({2})", reg.HighlightingClass, reg.QuickFixClass, reg.Arguments);
          writer.WriteLine("    End Sub");
          writer.WriteLine("  End Class");
          break;

        // As for the quick fixes, the F# type body ends with indentation alone.
        case LanguageType.FSHARP:
          // The F# text starts at column zero because the generator opens no namespace block for
          // F#, only a module line.
          writer.WriteLine("[<JetBrains.Application.ShellComponent(Instantiation.DemandAnyThreadSafe)>]");
          writer.WriteLine("type " + myRegistrationName + "() =");
          writer.WriteLine(
            "    interface JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesCodeCleanupProvider with");
          writer.WriteLine(
            "        member this.Register(table: JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesCodeCleanupRegistrar) =");
          foreach (Registration reg in myRegistrations)
            writer.WriteLine("            table.RegisterCodeCleanup<{0}, {1}>({2})", reg.HighlightingClass, reg.QuickFixClass, reg.Arguments);
          break;
      }
    }

    private struct Registration
    {
      public string HighlightingClass;
      public string QuickFixClass;
      public string Arguments;
    }
  }
}
