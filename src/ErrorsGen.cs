/*
 * Runs as an MSBuild task that checks the input and output item paths, parses Mode into WorkModes
 * and passes all settings to ErrorDescriptionGenerator, with its error and message callbacks going
 * to the build log. Any exception is logged and reported as failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace JetBrains.MelbeTra.Build.Tools
{
  public class ErrorsGen : Task
  {
    [Required]
    public ITaskItem InputFile { get; set; }
    [Required]
    public string Mode { get; set; }
    [Required]
    public string Namespace { get; set; }
    [Required]
    public ITaskItem OutputFile { get; set; }

    public string LangMacro { get; set; }
    public string TargetLanguage { get; set; }

    public override bool Execute()
    {
      try
      {
        // Enum.Parse without the ignoreCase flag is case-sensitive, and an unknown name throws and
        // ends in the catch below.
        var mode = (WorkModes) Enum.Parse(typeof(WorkModes), Mode);

        // FullPath is MSBuild well-known metadata, so a relative item spec comes back as an
        // absolute path.
        var inputFile = InputFile.GetMetadata("FullPath");
        if (string.IsNullOrEmpty(inputFile))
          throw new InvalidOperationException("The InputFile is required.");
        if (!File.Exists(inputFile))
          throw new InvalidOperationException(string.Format("The input file “{0}” could not be found.", inputFile));

        var outputFile = OutputFile.GetMetadata("FullPath");
        if (string.IsNullOrEmpty(outputFile))
          throw new InvalidOperationException("The OutputFile is required.");

        var errorDescriptionGenerator = new ErrorDescriptionGenerator();
        // The task succeeds or fails with whatever Generate returns.
        return errorDescriptionGenerator.Generate(mode, inputFile, outputFile, Namespace, TargetLanguage, LangMacro,
                                                  s => Log.LogError(s), s => Log.LogMessage(s));
      }
      catch (Exception e)
      {
        Log.LogError("Exception:" + e);
        Log.LogError(e.StackTrace);
        return false;
      }
    }
  }
}
