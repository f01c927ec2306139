/*
 * Exercises whole generation jobs on the shared input and checks the text they produce: ERRORS,
 * QUICKFIX and combined modes, the language chosen by name or by extension, the stub that reads
 * item dictionaries and derives mode, namespace and macro, and the failures that must end a run.
 * Most checks look for fragments of the output and then parse it, so they catch both wrong content
 * and broken syntax.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using JetBrains.MelbeTra.Build.Tools;
using Xunit;
using static ErrorsGen.Tests.Generation;

namespace ErrorsGen.Tests
{
  /// <summary>
  /// The jobs as a build starts them: the ErrorsGen task and the bridge's ErrorsGenTaskStub.
  /// </summary>
  public class JobTests
  {
    [Fact]
    public void ErrorsModeWritesHighlightingsAndRegistrarsInCSharp()
    {
      var result = Run(Input);

      Assert.True(result.Succeeded);
      Assert.Empty(result.Errors);
      var output = result.Output;
      // The Usings element is split at commas and each trimmed name becomes one using line, which
      // comes first because no macro or nullable switch is set.
      Assert.StartsWith("using System;\nusing System.Collections.Generic;\n", output);
      // The static group's assembly attribute sits directly above the namespace line, with id and
      // title quoted as given.
      Assert.Contains("[assembly: RegisterStaticHighlightingsGroupAttribute(\"TestErrors\", \"Test Errors\", true)]\nnamespace Test.Ns\n{", output);
      Assert.Contains("[ConfigurableSeverityHighlighting(HIGHLIGHTING_ID, \"CSHARP\"", output);
      Assert.Contains("public sealed partial class UnusedVariableWarning : IHighlighting", output);
      Assert.Contains("var variablePointer = Variable?.CreateElementPointer();", output);
      Assert.Contains("Expression<Func<TestSettings, bool>> ShowForLocalsAccessor", output);
      // CannotResolve is an Error with a static group, so it gets Severity.ERROR, the ERROR
      // overlap kind that ErrorClass falls back to, and its ID as the compiler id.
      Assert.Contains("[StaticSeverityHighlighting(Severity.ERROR, typeof(TestErrors), Languages = \"CSHARP\", OverlapResolve = OverlapResolveKind.ERROR, ToolTipFormatString = MESSAGE, CompilerId = \"TS0246\")]", output);
      Assert.Contains("public sealed partial class CannotResolveError : IHighlighting", output);
      Assert.Contains("OverlapResolve = OverlapResolveKind.NONE", output);
      Assert.Contains("public sealed partial class NoteInfo : IHighlighting", output);
      // The LocalAndGlobal element yields an abstract base plus Local and Global subclasses, and
      // the Global one carries the severity id with .Global appended.
      Assert.Contains("public abstract partial class UnusedMemberWarningBase : IHighlighting", output);
      Assert.Contains("public sealed partial class UnusedMemberLocalWarning : UnusedMemberWarningBase", output);
      Assert.Contains("public const string HIGHLIGHTING_ID = \"UnusedMember.Global\";", output);
      // The severity names no resources, so those arguments come out null, and without
      // defaultSeverity it falls back to WARNING.
      Assert.Contains("[RegisterConfigurableSeverity(\"UnusedVariable\", null, null, null, HighlightingGroupIds.CodeRedundancy, \"Unused variable\", null, null, \"Variable is never used\", null, null, Severity.WARNING)]", output);
      Assert.Contains("  public class RegisterSeverityComponent", output);
      Assert.EndsWith("}\n", output);
      Assert.DoesNotContain("QuickFixRegistration", output);
      AssertParsesAsCSharp(output);
    }

    [Fact]
    public void TargetLanguageOrExtensionChoosesVisualBasicOrFSharp()
    {
      // An explicit target language wins over the .cs extension of the default output name.
      var vb = Run(Input, targetLanguage: "VB");
      Assert.True(vb.Succeeded);
      Assert.StartsWith("Imports System\nImports System.Collections.Generic\n", vb.Output);
      Assert.Contains("<Assembly: RegisterStaticHighlightingsGroupAttribute(\"TestErrors\", \"Test Errors\", True)>\nNamespace Test.Ns\n", vb.Output);
      Assert.Contains("Public NotInheritable Partial Class UnusedVariableWarning", vb.Output);
      Assert.Contains("Public MustInherit Partial Class UnusedMemberWarningBase", vb.Output);
      Assert.Contains("<RegisterConfigurableSeverity (\"UnusedVariable\"", vb.Output);
      Assert.EndsWith("End Namespace\n", vb.Output);
      AssertParsesAsVisualBasic(vb.Output);

      // Here the .fs extension alone picks F#, and the namespace becomes a module line written
      // before the open lines.
      var fs = Run(Input, outputName: "Out.fs");
      Assert.True(fs.Succeeded);
      Assert.StartsWith("module Test.Ns\nopen System\nopen System.Collections.Generic\n", fs.Output);
      Assert.DoesNotContain("assembly", fs.Output);
      Assert.Contains("type UnusedVariableWarning(variable: IMyElement) =", fs.Output);
      Assert.Contains("[<StaticSeverityHighlighting(Severity.ERROR, typeof<TestErrors>", fs.Output);
      // The only parameter of NoteInfo is a string, which has no validity of its own.
      Assert.Contains("type NoteInfo(text: string) =", fs.Output);
      Assert.Contains("        member x.IsValid() =\n            true\n", fs.Output);
      Assert.Contains("[<RegisterConfigurableSeverity(\"UnusedVariable\"", fs.Output);
    }

    [Fact]
    public void QuickFixModeWritesOnlyTheRegistrationsAndBothModesWriteBoth()
    {
      // The registration class names come from the input file name: Errors.xml gives
      // ErrorsQuickFixRegistration and ErrorsCodeCleanupRegistration.
      var quickFixes = Run(Input, "QUICKFIX");

      Assert.True(quickFixes.Succeeded);
      var output = quickFixes.Output;
      Assert.Contains("public class ErrorsQuickFixRegistration : JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesProvider", output);
      // The root's quickFixesRegisterBefore value turns into a typeof entry for OtherRegistration.
      Assert.Contains("typeof(OtherRegistration),", output);
      Assert.Contains("table.RegisterQuickFix<UnusedVariableWarning>(Lifetime.Eternal, h => new SafeRemoveFix(h), typeof(SafeRemoveFix));", output);
      Assert.Contains("table.RegisterQuickFix<CannotResolveError>(Lifetime.Eternal, h => new ImportTypeFix(h), typeof(ImportTypeFix));", output);
      Assert.Contains("public class ErrorsCodeCleanupRegistration : JetBrains.MelbeTra.Feature.Services.QuickFixes.IQuickFixesCodeCleanupProvider", output);
      // SafeRemoveFix carries cleanupTasks and enforceCleanup, and nothing sets cleanupPreprocess,
      // so the third argument comes out false.
      Assert.Contains("table.RegisterCodeCleanup<UnusedVariableWarning, SafeRemoveFix>(\"RemoveUnused\", true, false);", output);
      // ImportTypeFix has no cleanupTasks, so CannotResolve gets a quick fix but no cleanup
      // registration.
      Assert.DoesNotContain("RegisterCodeCleanup<CannotResolveError", output);
      // Regions and assembly attributes belong to the highlightings, which QUICKFIX mode leaves
      // out.
      Assert.DoesNotContain("#region", output);
      Assert.DoesNotContain("assembly:", output);
      AssertParsesAsCSharp(output);

      // The mode string may name several modes separated by a comma; here both outputs land in one
      // file.
      var both = Run(Input, "ERRORS, QUICKFIX").Output;
      Assert.Contains("#region UnusedVariableWarning", both);
      Assert.Contains("public class ErrorsQuickFixRegistration", both);
      Assert.Contains("public class ErrorsCodeCleanupRegistration", both);
      AssertParsesAsCSharp(both);

      // An F# list literal separates its items with semicolons; a comma would make one tuple.
      var fs = Run(Input.Replace("'OtherRegistration'", "'OtherRegistration,LastRegistration'"), "QUICKFIX", outputName: "Out.fs");
      Assert.Contains("member this.Dependencies = [typeof<OtherRegistration>; typeof<LastRegistration>]\n", fs.Output);
    }

    [Fact]
    public void TaskStubGeneratesEveryInputWithItsModeNamespaceAndMacro()
    {
      var folder = NewFolder();
      var input = Path.Combine(folder, "Errors.xml");
      File.WriteAllText(input, Input);
      string Output(string name) => Path.Combine(folder, name);
      var errors = new ConcurrentQueue<string>();
      var messages = new ConcurrentQueue<string>();

      // The JetGenerator item names the generator and RootNamespace the root; each Inputs item is
      // one job, the first giving its own mode, namespace and macro, the other two only a Link
      // from which the namespace is derived.
      new ErrorsGenTaskStub(
        new[]
        {
          new Dictionary<string, string> { ["ParameterName"] = "JetGenerator", ["Identity"] = "ErrorDescriptions" },
          new Dictionary<string, string> { ["ParameterName"] = "RootNamespace", ["Identity"] = "Root" },
          new Dictionary<string, string>
          {
            ["ParameterName"] = "Inputs", ["Identity"] = "Errors.xml", ["FullPath"] = input, ["OutputFile"] = Output("a/Fixes.cs"),
            ["Mode"] = "QUICKFIX", ["Namespace"] = "Given.Ns", ["LangMacro"] = "WITH_FIXES"
          },
          new Dictionary<string, string>
          {
            ["ParameterName"] = "Inputs", ["Identity"] = "Errors.xml", ["FullPath"] = input, ["OutputFile"] = Output("b/Errors.cs"),
            ["Link"] = "Src/My-Lib/2D/X.xml"
          },
          new Dictionary<string, string>
          {
            ["ParameterName"] = "Inputs", ["Identity"] = "Errors.xml", ["FullPath"] = input, ["OutputFile"] = Output("c/Errors.vb"),
            ["Link"] = "Src/My-Lib/2D/X.xml"
          }
        },
        new List<Dictionary<string, string>>(),
        new Dictionary<string, Action<string>> { ["E"] = errors.Enqueue, [""] = messages.Enqueue });

      Assert.Empty(errors);
      // Each generated file reports one message, so three jobs give three.
      Assert.Equal(3, messages.Count);
      var fixes = File.ReadAllText(Output("a/Fixes.cs"));
      // LangMacro wraps the whole file in #if and #endif.
      Assert.StartsWith("#if WITH_FIXES\n", fixes);
      Assert.Contains("namespace Given.Ns\n", fixes);
      Assert.Contains("ErrorsQuickFixRegistration", fixes);
      Assert.DoesNotContain("#region", fixes);
      Assert.EndsWith("}\n#endif\n", fixes);
      var errorsCs = File.ReadAllText(Output("b/Errors.cs"));
      // Link Src/My-Lib/2D/X.xml becomes Root.My_Lib._2D: the first folder is dropped, the hyphen
      // becomes an underscore and the segment starting with a digit gains a leading underscore.
      Assert.Contains("namespace Root.My_Lib._2D\n", errorsCs);
      Assert.Contains("#region UnusedVariableWarning", errorsCs);
      Assert.DoesNotContain("QuickFixRegistration", errorsCs);
      var errorsVb = File.ReadAllText(Output("c/Errors.vb"));
      // The VB job, with the same Link, gets the derived namespace without the Root prefix.
      Assert.Contains("Namespace My_Lib._2D\n", errorsVb);
      Assert.Contains("Public NotInheritable Partial Class UnusedVariableWarning", errorsVb);
    }

    [Fact]
    public void MistakesInTheCallOrTheInputFailTheRun()
    {
      // An unknown mode name is reported as a logged error that quotes it, not thrown.
      var badMode = Run(Input, "WARNINGS");
      Assert.False(badMode.Succeeded);
      Assert.Contains(badMode.Errors, e => e.Contains("WARNINGS"));

      // The path is only passed to the task while the XML was written elsewhere, so the file is
      // missing and the run fails with the quoted path.
      var missingInput = Run(Input, inputPath: "/no/such/Errors.xml");
      Assert.False(missingInput.Succeeded);
      Assert.Contains(missingInput.Errors, e => e.Contains("The input file “/no/such/Errors.xml” could not be found."));

      var noMessage = Run("<Errors><Warning name='Silent' configurableSeverity='S' /></Errors>");
      Assert.False(noMessage.Succeeded);
      // The line number comes from the line info kept when the XML is loaded.
      Assert.Contains(noMessage.Errors, e => e.Contains("<Message> or <RichMessage> is not specified, line 1"));

      var noTitle = Run(Input.Replace("<Title resourceName='ShowTitle' />", ""));
      Assert.False(noTitle.Succeeded);
      // Removing the Title yields exactly one error, so the setting is skipped without further
      // complaints.
      Assert.Equal(new[] { "'Title' element is required for setting ShowForLocals of 'UnusedVariable'" }, noTitle.Errors);

      var folder = NewFolder();
      var input = Path.Combine(folder, "Errors.xml");
      File.WriteAllText(input, Input);
      // With neither a JetGenerator item nor a Mode the stub throws, and the ArgumentException
      // arrives wrapped in an AggregateException.
      var noMode = Assert.Throws<AggregateException>(() => new ErrorsGenTaskStub(
        new[] { new Dictionary<string, string> { ["ParameterName"] = "Inputs", ["FullPath"] = input, ["OutputFile"] = input + ".cs" } },
        new List<Dictionary<string, string>>(),
        new Dictionary<string, Action<string>> { ["E"] = _ => { }, [""] = _ => { } }));
      Assert.StartsWith("Cannot determine the operation mode", Assert.IsType<ArgumentException>(noMode.InnerException).Message);
    }
  }
}
