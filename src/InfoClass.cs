/*
 * Generates an info-level highlighting class. HighlightingBase does the generation, and this
 * subclass supplies the "Info" name suffix and the "INFO" default severity. It sets the overlap
 * policy to "NONE" only if the field is still null after the base constructor runs.
 */
#nullable enable
using System;
using System.Xml.Linq;

namespace JetBrains.MelbeTra.Build.Tools
{
  internal class InfoClass : HighlightingBase
  {
    public InfoClass(XElement element, bool isReference, QuickFixRegistrarComponent quickFixRegistrarComponent,
      SeverityRegistrarComponent severityRegistrarComponent, ErrorDescriptionGenerator generator,
      Action<string> reportError)
      : base(element, isReference, quickFixRegistrarComponent, severityRegistrarComponent, null, generator: generator, reportError: reportError)
    {
      myOverlapResolvePolicy ??= "NONE";
    }

    protected override string NameSuffix
    {
      get { return "Info"; }
    }

    protected override string DefaultSeverity
    {
      get { return "INFO"; }
    }
  }
}
