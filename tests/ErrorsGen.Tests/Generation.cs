/*
 * Runs the generator the way a build does and hands the results back to the test classes. Run
 * writes the given XML into a new temporary folder, builds the task with a recording build engine,
 * executes it and returns its success flag, the output text if a file appeared, and the logged
 * errors. Highlightings wraps Run for inputs that must pass. The two parse checks look only for
 * syntax errors, so generated code that names undefined types such as IMyElement still passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JetBrains.MelbeTra.Build.Tools;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;
using Xunit;

namespace ErrorsGen.Tests
{
  /// <summary>
  /// Runs the ErrorsGen task as MSBuild does, on an input written to a fresh folder, and checks
  /// generated C# and VB by parsing them.
  /// </summary>
  internal static class Generation
  {
    /// <summary>
    /// JobTests asserts exact output derived from this input, such as class names, the static group
    /// attribute and the quick-fix dependency, so a change here must be matched there.
    /// </summary>
    public const string Input = @"
<Errors defaultConfigurableSeverityImplLanguage='CSHARP' defaultResourceType='Strings' quickFixesRegisterBefore='OtherRegistration'>
  <Usings>System, System.Collections.Generic</Usings>
  <Pointers><DeclaredElements>IMyElement</DeclaredElements></Pointers>
  <StaticGroup id='TestErrors' title='Test Errors' />
  <Severity id='UnusedVariable' groupName='HighlightingGroupIds.CodeRedundancy' title='Unused variable'
            description='Variable is never used' highlightingPrefix='Test'>
    <Settings>
      <Setting name='ShowForLocals' type='Bool' defaultValue='true'>
        <Title resourceName='ShowTitle' /><Description resourceName='ShowDescription' />
      </Setting>
    </Settings>
  </Severity>
  <Severity id='UnusedMember' groupName='HighlightingGroupIds.CodeRedundancy' title='Unused member' />
  <Warning name='UnusedVariable' configurableSeverity='UnusedVariable' supportsPointer='true'>
    <Parameter type='IMyElement' name='variable' />
    <Message value=""Variable '{0}' is never used""><Argument>Variable.ShortName</Argument></Message>
    <Range>Variable.GetDocumentRange()</Range>
    <QuickFix cleanupTasks='RemoveUnused' enforceCleanup='true'>SafeRemoveFix</QuickFix>
  </Warning>
  <Error name='CannotResolve' staticGroup='TestErrors' ID='TS0246'>
    <Parameter type='IReference' name='reference' />
    <Message value='Cannot resolve symbol' />
    <Range>Reference.GetDocumentRange()</Range>
    <QuickFix>ImportTypeFix</QuickFix>
  </Error>
  <Info name='Note' staticGroup='TestErrors'>
    <Parameter type='string' name='text' />
    <Message value='Note' />
  </Info>
  <LocalAndGlobal name='UnusedMember' configurableSeverity='UnusedMember'>
    <Parameter type='ITreeNode' name='node' />
    <Message value='Member is never used' />
    <Range>Node.GetDocumentRange()</Range>
  </LocalAndGlobal>
</Errors>";

    /// <summary>
    /// Output stays null when no output file was written; Errors holds the message of every logged
    /// error.
    /// </summary>
    public sealed class Result
    {
      public bool Succeeded;
      public string Output;
      public List<string> Errors;
    }

    public static Result Run(string input, string mode = "ERRORS", string outputName = "Out.cs",
      string targetLanguage = null, string inputPath = null)
    {
      var folder = NewFolder();
      // A given inputPath only changes what the task is told to read; the XML is still written to
      // Errors.xml in the folder, which lets a missing path be tested.
      inputPath ??= Path.Combine(folder, "Errors.xml");
      File.WriteAllText(Path.Combine(folder, "Errors.xml"), input);
      // The out subfolder does not exist yet, so every run also covers the generator creating the
      // output directory.
      var outputPath = Path.Combine(folder, "out", outputName);
      var engine = new BuildEngine();
      var task = new JetBrains.MelbeTra.Build.Tools.ErrorsGen
        {
          BuildEngine = engine,
          InputFile = new TaskItem(inputPath),
          Mode = mode,
          Namespace = "Test.Ns",
          OutputFile = new TaskItem(outputPath),
          TargetLanguage = targetLanguage
        };
      var succeeded = task.Execute();
      return new Result
        {
          Succeeded = succeeded,
          Output = File.Exists(outputPath) ? File.ReadAllText(outputPath) : null,
          Errors = engine.Errors
        };
    }

    /// <summary>
    /// Runs the ERRORS mode on an input of the given highlightings, with the file-wide attributes
    /// given, and returns the output, which must come without errors.
    /// </summary>
    public static string Highlightings(string highlightings, string rootAttributes = "", string targetLanguage = null)
    {
      // rootAttributes lands inside the root tag next to the fixed default language, so callers
      // can add file-wide switches such as forkTranslationInFile.
      var result = Run($"<Errors defaultConfigurableSeverityImplLanguage='CSHARP' {rootAttributes}>{highlightings}</Errors>",
        targetLanguage: targetLanguage);
      // Errors are checked before success so that a failing run shows its messages in the
      // assertion.
      Assert.Empty(result.Errors);
      Assert.True(result.Succeeded);
      return result.Output;
    }

    /// <summary>
    /// Each call gets its own folder, so runs never read one another's files.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("errorsgen-").FullName;

    public static void AssertParsesAsCSharp(string code)
      => Assert.DoesNotContain(CSharpSyntaxTree.ParseText(code).GetDiagnostics(), d => d.Severity == DiagnosticSeverity.Error);

    public static void AssertParsesAsVisualBasic(string code)
      => Assert.DoesNotContain(VisualBasicSyntaxTree.ParseText(code).GetDiagnostics(), d => d.Severity == DiagnosticSeverity.Error);

    /// <summary>
    /// Only error messages are kept; warnings and other messages are dropped, and a request to
    /// build another project throws.
    /// </summary>
    private sealed class BuildEngine : IBuildEngine
    {
      public readonly List<string> Errors = new List<string>();

      public void LogErrorEvent(BuildErrorEventArgs e) => Errors.Add(e.Message);
      public void LogWarningEvent(BuildWarningEventArgs e) { }
      public void LogMessageEvent(BuildMessageEventArgs e) { }
      public void LogCustomEvent(CustomBuildEventArgs e) { }

      public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties,
        IDictionary targetOutputs) => throw new NotSupportedException();

      public bool ContinueOnError => false;
      public int LineNumberOfTaskNode => 0;
      public int ColumnNumberOfTaskNode => 0;
      public string ProjectFileOfTaskNode => "";
    }
  }
}
