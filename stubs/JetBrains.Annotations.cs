// Stand-in for the maker's code annotations package, which this project may not use: just the three
// attributes that src/ puts on its members. They only mark intent and do nothing at run time.
using System;

namespace JetBrains.Annotations
{
  /// <summary>
  /// The marked value is never null.
  /// </summary>
  internal sealed class NotNullAttribute : Attribute
  {
  }

  /// <summary>
  /// The marked value may be null.
  /// </summary>
  internal sealed class CanBeNullAttribute : Attribute
  {
  }

  /// <summary>
  /// No item of the marked collection is null.
  /// </summary>
  internal sealed class ItemNotNullAttribute : Attribute
  {
  }
}
