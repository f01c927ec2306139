/*
 * Specialises the shared highlighting base for warnings: it passes every constructor argument
 * through unchanged and supplies Warning as the name suffix and WARNING as the default severity.
 */
#nullable enable

using System;
using System.Xml.Linq;

namespace JetBrains.MelbeTra.Build.Tools
{
  internal class WarningClass : HighlightingBase
  {
    public WarningClass(XElement element, bool isReference, QuickFixRegistrarComponent quickFixRegistrarComponent,
      SeverityRegistrarComponent severityRegistrarComponent, CodeCleanupRegistrarComponent codeCleanupRegistrarComponent, 
      ErrorDescriptionGenerator generator, Action<string> reportError)
      : base(
        element, isReference, quickFixRegistrarComponent, severityRegistrarComponent, codeCleanupRegistrarComponent,
        generator, reportError)
    {
      // When the base leaves the overlap policy unset, a warning falls back to WARNING.
      if (myOverlapResolvePolicy == null)
        myOverlapResolvePolicy = "WARNING";
    }

    protected override string NameSuffix => "Warning";

    protected override string DefaultSeverity => "WARNING";
  }
}
