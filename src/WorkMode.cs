/*
 * Declares a two-member enum whose values are ERRORS and QUICKFIX.
 */
namespace JetBrains.MelbeTra.Build.Tools
{
  enum WorkMode
  {
    ERRORS,
    QUICKFIX
  }
}
