/*
 * Contract for objects that write their own generated output to a stream.
 */
using System.IO;

namespace JetBrains.MelbeTra.Build.Tools
{
  public interface IGeneratable
  {
    void Generate(StreamWriter writer);
  }
}
