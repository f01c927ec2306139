/*
 * Accumulates RegisterConfigurableSeverity attribute lines for C#, Visual Basic or F# and writes
 * them as generated source, attached to one empty marker class. The target language is fixed in
 * the constructor. Each RegisterSeverity call renders one attribute into a shared buffer and
 * records any per-id settings. Save is called afterwards to write the buffer, followed by a class
 * whose name comes from a hash of that buffer. Ids, group names and severity names are pasted in
 * as code, while titles and descriptions become string literals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

#nullable enable

namespace JetBrains.MelbeTra.Build.Tools
{
  internal class SeverityRegistrarComponent
  {
    private readonly LanguageType myLanguageType;
    /// <summary>
    /// Holds the ids already rendered; because a repeated id is ignored, the first registration of
    /// an id wins.
    /// </summary>
    private readonly HashSet<string> myRegisteredIds = new HashSet<string>();
    /// <summary>
    /// Holds the rendered attribute lines until Save writes them.
    /// </summary>
    private readonly StringBuilder mySeverityRegistrar = new StringBuilder();

    /// <summary>
    /// Settings lists keyed by severity id, filled only for ids registered with a non-empty list.
    /// </summary>
    public Dictionary<string, List<HighlightingSetting>> HighlightingSettings =
      new Dictionary<string, List<HighlightingSetting>>();

    public SeverityRegistrarComponent(LanguageType languageType)
    {
      myLanguageType = languageType;
    }

    public void RegisterSeverity(string id, string? alternativeIds, bool external, string defaultSeverity,
      string? compoundItemName,
      string? compoundItemNameResourceType, string? compoundItemNameResourceName,
      string groupName, string? title,
      string? titleResourceType, string? titleResourceName, string? description,
      string? descriptionResourceType, string? descriptionResourceName, bool isInternal = false,
      bool isGlobalWarning = false, bool usesSolutionAnalysisWhenAvailable = false, string? compilerIds = null,
      string? analyzerIds = null, List<HighlightingSetting>? settings = null)
    {
      // A duplicate id returns before anything else, so both the settings and the attribute from
      // the later call are discarded.
      if (!myRegisteredIds.Add(id))
        return;

      if (settings != null && settings.Count > 0)
      {
        HighlightingSettings[id] = settings;
      }

      string quotedIdString = id;
      // A non-external id is written as a string literal, while an external one is written
      // unquoted, so it must be an expression valid in the target language.
      if (!external)
      {
        quotedIdString = '"' + quotedIdString + '"';
      }

      switch (myLanguageType)
      {
        case LanguageType.CSHARP:
          {
            // output csharp
            var compoundItemNameWithQuotes = compoundItemName != null ? ('"' + compoundItemName + '"') : "null";
            // Line breaks of any style are first normalised to a single newline and then replaced
            // by the two escape sequences backslash-r backslash-n, so a two-line description ends
            // up on one source line inside the literal.
            var escapedDescription = description?.Trim()
              .Replace("\r\n", "\n")
              .Replace("\r", "\n")
              .Replace("\n", "\\r\\n");
            // A description that is absent or equal to the title is written as the null literal;
            // for title Foo and description " Foo ", trimming gives Foo and the argument becomes
            // null.
            var quotedDescription = NullIfTheSameString(title, escapedDescription, "null");
            var quotedTitle = title != null ? ('"' + title + '"') : "null";

            // The resource type and member are added only when the name is non-empty and the type
            // is present, and nameof(Type.Member) has the compiler check that the member exists;
            // otherwise both slots are null.
            var compoundItemNameOptions = !string.IsNullOrEmpty(compoundItemNameResourceName) && compoundItemNameResourceType != null
              ? compoundItemNameWithQuotes + ", typeof(" + compoundItemNameResourceType + "), nameof(" +
                compoundItemNameResourceType + "." + compoundItemNameResourceName + ")"
              : compoundItemNameWithQuotes + ", null, null";

            var descriptionOptions = !string.IsNullOrEmpty(descriptionResourceName) && descriptionResourceType != null
              ? quotedDescription + ", typeof(" + descriptionResourceType + "), nameof(" + descriptionResourceType +
                "." + descriptionResourceName + ")"
              : quotedDescription + ", null, null";

            // Unlike the other two, the title takes the resource branch whenever both values are
            // non-null, even if the name is empty.
            var titleOptions = (titleResourceName != null) && (titleResourceType != null)
              ? quotedTitle + ", typeof(" + titleResourceType + "), nameof(" + titleResourceType + "." +
                titleResourceName + ")"
              : quotedTitle + ", null, null";

            // The group name goes in unquoted and defaultSeverity follows "Severity.", so both
            // must be code; optional named arguments appear only when set, since a null
            // interpolation writes nothing.
            mySeverityRegistrar.AppendLine(
              $"  [RegisterConfigurableSeverity({quotedIdString}, {compoundItemNameOptions}, {groupName}, {titleOptions}, {descriptionOptions}, Severity.{defaultSeverity}" +
              $"{(isGlobalWarning ? ", SolutionAnalysisRequired = true" : null)}" +
              $"{(usesSolutionAnalysisWhenAvailable ? ", UsesSolutionAnalysisWhenAvailable = true" : null)}" +
              $"{(isInternal ? ", Internal = true" : null)}" +
              $"{(alternativeIds == null ? null : ", AlternativeIDs = \"" + alternativeIds + "\"")}" +
              $"{(compilerIds == null ? null : ", CompilerIDs = \"" + compilerIds + "\"")}" +
              $"{(analyzerIds == null ? null : ", AnalyzerIDs = \"" + analyzerIds + "\"")})]");
            break;
          }
        case LanguageType.VB:
          {
            // output vb
            string compoundItemNameWithQuotes = compoundItemName != null ? ('"' + compoundItemName + '"') : "Nothing";
            // VB string literals have no backslash escapes, so each line break closes the literal
            // and joins the next part with vbCrLf, for example "a"+vbCrLf+"b".
            var escapedDescription = description?.Trim()
              .Replace("\r\n", "\n")
              .Replace("\r", "\n")
              .Replace("\n", "\"+vbCrLf+\"");
            var quotedDescription = NullIfTheSameString(title, escapedDescription, "Nothing");
            var quotedTitle = title != null ? ('"' + title + '"') : "Nothing";

            var compoundItemNameOptions = !string.IsNullOrEmpty(compoundItemNameResourceName) && compoundItemNameResourceType != null
              ? compoundItemNameWithQuotes + ", GetType(" + compoundItemNameResourceType + "), NameOf(" +
                compoundItemNameResourceType + "." + compoundItemNameResourceName + ")"
              :
              compoundItemNameWithQuotes + ", Nothing, Nothing";

            var descriptionOptions = !string.IsNullOrEmpty(descriptionResourceName) && descriptionResourceType != null
              ? quotedDescription + ", GetType(" + descriptionResourceType + "), NameOf(" + descriptionResourceType +
                "." + descriptionResourceName + ")"
              : quotedDescription + ", Nothing, Nothing";

            var titleOptions = (titleResourceName != null) && (titleResourceType != null)
              ? quotedTitle + ", GetType(" + titleResourceType + "), NameOf(" + titleResourceType + "." +
                titleResourceName + ")"
              : quotedTitle + ", Nothing, Nothing";

            // The trailing underscore continues the logical line, so each attribute attaches to
            // the class declaration that Save writes after the buffer.
            mySeverityRegistrar.AppendLine(
              $"  <RegisterConfigurableSeverity ({quotedIdString}, {compoundItemNameOptions}, {groupName}, {titleOptions}, {descriptionOptions}, Severity.{defaultSeverity}" +
              $"{(isGlobalWarning ? ", SolutionAnalysisRequired := True" : null)}" +
              $"{(usesSolutionAnalysisWhenAvailable ? ", UsesSolutionAnalysisWhenAvailable := True" : null)}" +
              $"{(isInternal ? ", Internal := True" : null)}" +
              $"{(alternativeIds == null ? null : ", AlternativeIDs := \"" + alternativeIds + "\"")}" +
              $"{(compilerIds == null ? null : ", CompilerIDs := \"" + compilerIds + "\"")}" +
              $"{(analyzerIds == null ? null : ", AnalyzerIDs := \"" + analyzerIds + "\"")})> _");
            break;
          }
        case LanguageType.FSHARP:
          {
            // output fsharp
            string compoundItemNameWithQuotes = compoundItemName != null ? ('"' + compoundItemName + '"') : "null";
            var escapedDescription = description?.Trim()
              .Replace("\r\n", "\n")
              .Replace("\r", "\n")
              .Replace("\n", "\\r\\n");
            var quotedDescription = NullIfTheSameString(title, escapedDescription, "null");
            var quotedTitle = title != null ? ('"' + title + '"') : "null";

            var compoundItemNameOptions = !string.IsNullOrEmpty(compoundItemNameResourceName) && compoundItemNameResourceType != null
              ? compoundItemNameWithQuotes + ", typeof<" + compoundItemNameResourceType + ">, nameof(" +
                compoundItemNameResourceType + "." + compoundItemNameResourceName + ")"
              :
              compoundItemNameWithQuotes + ", null, null";

            var descriptionOptions = !string.IsNullOrEmpty(descriptionResourceName) && descriptionResourceType != null
              ? quotedDescription + ", typeof<" + descriptionResourceType + ">, nameof(" + descriptionResourceType +
                "." + descriptionResourceName + ")"
              : quotedDescription + ", null, null";

            var titleOptions = (titleResourceName != null) && (titleResourceType != null)
              ? quotedTitle + ", typeof<" + titleResourceType + ">, nameof(" + titleResourceType + "." +
                titleResourceName + ")"
              : quotedTitle + ", null, null";

            // Each F# attribute goes on its own line in [< >] brackets and applies to the type
            // that Save writes after them.
            mySeverityRegistrar.AppendLine(
              $"[<RegisterConfigurableSeverity({quotedIdString}, {compoundItemNameOptions}, {groupName}, {titleOptions}, {descriptionOptions}, Severity.{defaultSeverity}" +
              $"{(isGlobalWarning ? ", SolutionAnalysisRequired = true" : null)}" +
              $"{(usesSolutionAnalysisWhenAvailable ? ", UsesSolutionAnalysisWhenAvailable = true" : null)}" +
              $"{(isInternal ? ", Internal = true" : null)}" +
              $"{(alternativeIds == null ? null : ", AlternativeIDs = \"" + alternativeIds + "\"")}" +
              $"{(compilerIds == null ? null : ", CompilerIDs = \"" + compilerIds + "\"")}" +
              $"{(analyzerIds == null ? null : ", AnalyzerIDs = \"" + analyzerIds + "\"")})>]");
            break;
          }
      }
    }

    /// <summary>
    /// The comparison is made against the already escaped and trimmed description, not the raw
    /// text.
    /// </summary>
    private static string? NullIfTheSameString(string? title, string? description, string nullLiteral)
    {
      return (title != description && description != null) ? '"' + description + '"' : nullLiteral;
    }

    public void Save(TextWriter writer)
    {
      // With no registrations nothing is written, not even the marker class.
      if (mySeverityRegistrar.Length == 0)
        return;

      var registrarCode = mySeverityRegistrar.ToString();

      // SHA-256 over the UTF-16 bytes of the buffer gives 32 bytes, which become 64 uppercase hex
      // digits once BitConverter's dashes are removed, so the class name depends only on the
      // attribute text and its order.
      var hash = SHA256.HashData(Encoding.Unicode.GetBytes(registrarCode));
      var codeHashString = BitConverter.ToString(hash).Replace("-", "");

      switch (myLanguageType)
      {
        case LanguageType.CSHARP:
          {
            // The attributes written just before attach to this empty class, which has no members.
            string uniqueTypeName = "RegisterSeverityComponent" + codeHashString;

            writer.WriteLine("#region Configurable Severity Registrar");
            writer.Write(registrarCode);
            writer.WriteLine("  public class " + uniqueTypeName);
            writer.WriteLine("  {");
            writer.WriteLine("  }");
            writer.WriteLine("#endregion");
            break;
          }
        case LanguageType.VB:
          {
            string uniqueTypeName = "RegisterSeverityComponent" + codeHashString;

            writer.WriteLine("#Region \"Configurable Severity Registrar\"");
            writer.Write(registrarCode);
            // Same layout as C#, with the continuation markers joining the attributes onto this
            // declaration.
            writer.WriteLine("  PUBLIC CLASS " + uniqueTypeName);
            writer.WriteLine("  END CLASS");
            writer.WriteLine("#End Region");
            break;
          }
        case LanguageType.FSHARP:
          {
            string uniqueTypeName = "RegisterSeverityComponent" + codeHashString;

            writer.Write(registrarCode);
            // No region directive is written for F#; the attributes are followed directly by an
            // empty class type.
            writer.WriteLine("type " + uniqueTypeName + "() = class end");
            break;
          }
      }
    }
  }
}
