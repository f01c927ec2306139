/*
 * Small enums that pick work modes (combinable flags), the output language, and the kind of a
 * setting.
 */
#nullable enable

using System;

namespace JetBrains.MelbeTra.Build.Tools
{
  [Flags]
  internal enum WorkModes
  {
    ERRORS = 0x1,
    QUICKFIX = 0x2
  }

  internal enum LanguageType
  {
    CSHARP,
    VB,
    FSHARP
  }


  internal enum SettingType
  {
    Severity,
    Bool
  }
}
