#nullable enable

using System;
using System.Xml.Linq;

namespace JetBrains.MelbeTra.Build.Tools
{
  /// <summary>
  /// This is a highlighting whose generated name gets the suffix "Error" and whose default
  /// severity is ERROR.
  /// </summary>
  internal class ErrorClass : HighlightingBase
  {
    public ErrorClass(XElement element, bool isReference, QuickFixRegistrarComponent quickFixRegistrarComponent,
      SeverityRegistrarComponent severityRegistrarComponent, CodeCleanupRegistrarComponent codeCleanupRegistrarComponent,
      ErrorDescriptionGenerator generator, Action<string> reportError)
      : base(
        element, isReference, quickFixRegistrarComponent, severityRegistrarComponent, codeCleanupRegistrarComponent,
        generator, reportError)
    {
      // An error falls back to the ERROR overlap policy when the element set none.
      if (myOverlapResolvePolicy == null)
        myOverlapResolvePolicy = "ERROR";
    }

    protected override string NameSuffix => "Error";

    protected override string DefaultSeverity => "ERROR";
  }
}
