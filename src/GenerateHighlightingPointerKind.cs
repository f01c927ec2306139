#nullable enable

namespace JetBrains.MelbeTra.Build.Tools
{
  /// <summary>
  /// This sets whether and how a highlighter pointer is generated for a highlighting class.
  /// </summary>
  public enum GenerateHighlightingPointerKind
  {
    /// <summary>Do not generate any pointer.</summary>
    None,
    /// <summary>Generate highlighter for this highlighting class.</summary>
    Regular,
    /// <summary>Generate highlighter just to reserve highlighter module that will be used for marking with this highlighting.</summary>
    Dummy
  }
}
