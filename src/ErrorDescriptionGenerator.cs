using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace JetBrains.MelbeTra.Build.Tools
{
  /// <summary>
  /// Reads one errors description file and writes what it describes into one output file: the
  /// highlighting classes with their severity and static group registrations, the quick-fix and
  /// code-cleanup registrations, or both. The properties hold the file-wide settings that the
  /// highlightings read.
  /// </summary>
  internal class ErrorDescriptionGenerator
  {
    public LanguageType LanguageType { get; private set; }
    public string BaseClass { get; private set; }
    public string BaseInterfaces { get; private set; }
    public string DefaultOverlapResolvePolicy { get; private set; }
    public string DefaultConfigurableSeverityImplLanguage { get; private set; }
    public string DefaultHighlightingLanguageTypeExpression { get; private set; }
    public string DefaultResourceType { get; private set; }
    public bool ForkTranslationInFile { get; private set; }
    public bool ForkTranslationOnlyIfHasQuickFixes { get; private set; }
    public bool NullableEnable { get; private set; }
    public PointersTable PointersTable { get; private set; }

    /// <summary>
    /// Returns false when any error was reported. Exceptions thrown while reading the file are left
    /// to the caller, which logs them.
    /// </summary>
    public bool Generate(WorkModes mode, string inputFile, string outputFile, string ns, string targetLanguage,
      string langMacro, Action<string> reportError, Action<string> reportMessage)
    {
      var hasErrors = false;
      Action<string> error = message =>
      {
        hasErrors = true;
        reportError(message);
      };

      // Without an explicit target language, the output file's extension tells it.
      LanguageType = string.IsNullOrEmpty(targetLanguage)
        ? Path.GetExtension(outputFile).ToLowerInvariant() switch
          {
            ".cs" => LanguageType.CSHARP,
            ".vb" => LanguageType.VB,
            ".fs" => LanguageType.FSHARP,
            _ => throw new ArgumentException("The target language of the output file “" + outputFile + "” is unknown.")
          }
        : (LanguageType) Enum.Parse(typeof(LanguageType), targetLanguage, true);

      // Line info is kept for the line numbers in the highlightings' messages.
      var root = XDocument.Load(inputFile, LoadOptions.SetLineInfo).Root;
      BaseClass = root.Attribute("baseClass")?.Value;
      BaseInterfaces = root.Attribute("baseInterfaces")?.Value;
      DefaultOverlapResolvePolicy = root.Attribute("defaultOverlapResolvePolicy")?.Value;
      DefaultConfigurableSeverityImplLanguage = root.Attribute("defaultConfigurableSeverityImplLanguage")?.Value;
      DefaultHighlightingLanguageTypeExpression = root.Attribute("defaultHighlightingLanguageTypeExpression")?.Value;
      DefaultResourceType = root.Attribute("defaultResourceType")?.Value;
      ForkTranslationInFile = ReadFlag(root, "forkTranslationInFile");
      ForkTranslationOnlyIfHasQuickFixes = ReadFlag(root, "forkTranslationOnlyIfHasQuickFixes");
      NullableEnable = ReadFlag(root, "nullableEnable");
      PointersTable = new PointersTable();
      var pointersElement = root.Element("Pointers");
      if (pointersElement != null)
        PointersTable.Initialize(pointersElement);

      var quickFixRegistrar = new QuickFixRegistrarComponent(inputFile, root);
      var severityRegistrar = new SeverityRegistrarComponent(LanguageType);
      var staticGroupRegistrar = new StaticGroupRegistrarComponent(LanguageType);
      var codeCleanupRegistrar = new CodeCleanupRegistrarComponent(inputFile);

      foreach (var staticGroup in root.Elements("StaticGroup"))
        staticGroupRegistrar.RegisterSeverity(staticGroup.Attribute("id")?.Value, staticGroup.Attribute("title")?.Value);

      // Every severity is registered before any highlighting is built, because a highlighting takes
      // its settings from the severity registrar in its constructor.
      foreach (var severity in root.Elements("Severity"))
      {
        string Read(string name) => severity.Attribute(name)?.Value;
        string ReadResourceType(string name) => Read(name) ?? DefaultResourceType;

        var id = Read("id");
        severityRegistrar.RegisterSeverity(id, Read("alternativeIds"), ReadFlag(severity, "external"),
          Read("defaultSeverity") ?? "WARNING", Read("compoundItemName"),
          ReadResourceType("compoundItemNameResourceType"), Read("compoundItemNameResourceName"),
          Read("groupName"), Read("title"), ReadResourceType("titleResourceType"), Read("titleResourceName"),
          Read("description"), ReadResourceType("descriptionResourceType"), Read("descriptionResourceName"),
          ReadFlag(severity, "isInternal"), ReadFlag(severity, "isGlobalWarning"),
          ReadFlag(severity, "usesSolutionAnalysisWhenAvailable"), Read("compilerIds"), Read("analyzerIds"),
          HighlightingSetting.ParseSettings(id, severity, error, DefaultResourceType));
      }

      // A run without ERRORS needs only the names and quick fixes of the highlightings.
      var isReference = !mode.HasFlag(WorkModes.ERRORS);
      var highlightings = new List<IGeneratable>();
      foreach (var element in root.Elements())
      {
        switch (element.Name.LocalName)
        {
          case "Error":
            highlightings.Add(new ErrorClass(element, isReference, quickFixRegistrar, severityRegistrar,
              codeCleanupRegistrar, this, error));
            break;
          case "Warning":
            highlightings.Add(new WarningClass(element, isReference, quickFixRegistrar, severityRegistrar,
              codeCleanupRegistrar, this, error));
            break;
          case "Info":
            highlightings.Add(new InfoClass(element, isReference, quickFixRegistrar, severityRegistrar, this, error));
            break;
          case "LocalAndGlobal":
            highlightings.Add(new LocalAndGlobalClass(element, isReference, quickFixRegistrar, severityRegistrar,
              codeCleanupRegistrar, this, error));
            break;
        }
      }

      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputFile)));
      using (var writer = new StreamWriter(outputFile))
      {
        if (!string.IsNullOrEmpty(langMacro))
          writer.WriteLine(LanguageType == LanguageType.VB ? "#If " + langMacro + " Then" : "#if " + langMacro);
        if (LanguageType == LanguageType.CSHARP && NullableEnable)
          writer.WriteLine("#nullable enable");

        // F# needs a module rather than a namespace for the top-level constants of the highlightings.
        var hasNamespace = !string.IsNullOrEmpty(ns);
        if (LanguageType == LanguageType.FSHARP && hasNamespace)
          writer.WriteLine("module " + ns);

        var usingsElement = root.Element("Usings");
        if (usingsElement != null)
        {
          foreach (var entry in usingsElement.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
          {
            var name = entry.Trim();
            writer.WriteLine(LanguageType switch
            {
              LanguageType.CSHARP => "using " + name + ";",
              LanguageType.VB => "Imports " + name,
              _ => "open " + name
            });
          }
        }
        writer.WriteLine();

        // Assembly attributes must precede the namespace.
        if (mode.HasFlag(WorkModes.ERRORS))
          staticGroupRegistrar.Save(writer);

        if (hasNamespace && LanguageType == LanguageType.CSHARP)
        {
          writer.WriteLine("namespace " + ns);
          writer.WriteLine("{");
        }
        else if (hasNamespace && LanguageType == LanguageType.VB)
          writer.WriteLine("Namespace " + ns);

        if (mode.HasFlag(WorkModes.ERRORS))
        {
          foreach (var highlighting in highlightings)
            highlighting.Generate(writer);
          severityRegistrar.Save(writer);
        }

        if (mode.HasFlag(WorkModes.QUICKFIX))
        {
          quickFixRegistrar.Emit(writer, LanguageType);
          codeCleanupRegistrar.Emit(writer, LanguageType);
        }

        if (hasNamespace && LanguageType == LanguageType.CSHARP)
          writer.WriteLine("}");
        else if (hasNamespace && LanguageType == LanguageType.VB)
          writer.WriteLine("End Namespace");

        if (!string.IsNullOrEmpty(langMacro))
          writer.WriteLine(LanguageType == LanguageType.VB ? "#End If" : "#endif");
      }

      reportMessage("Generated “" + outputFile + "” from “" + inputFile + "”.");
      return !hasErrors;
    }

    /// <summary>
    /// A flag is set only by a value that parses as true; an absent attribute means false.
    /// </summary>
    private static bool ReadFlag(XElement element, string attributeName)
      => bool.TryParse(element.Attribute(attributeName)?.Value, out var value) && value;
  }
}
