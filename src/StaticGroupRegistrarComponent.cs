using System.IO;
using System.Text;

namespace JetBrains.MelbeTra.Build.Tools
{
    internal class StaticGroupRegistrarComponent
    {
        private readonly LanguageType myLanguageType;

        private readonly StringBuilder mySeverityRegistrar = new StringBuilder();

        public StaticGroupRegistrarComponent(LanguageType languageType)
            => myLanguageType = languageType;
            
        /// <summary>
        /// Appends one attribute line per call with id and title inserted verbatim, so quotes or
        /// backslashes in them end up in the generated source. Calling twice with the same id
        /// writes two lines. F# adds nothing: its files get no assembly attributes.
        /// </summary>
        public void RegisterSeverity(string id, string title)
        {
            if (myLanguageType == LanguageType.CSHARP)
                mySeverityRegistrar.AppendLine($"[assembly: RegisterStaticHighlightingsGroupAttribute(\"{id}\", \"{title}\", true)]");
            else if (myLanguageType == LanguageType.VB)
                mySeverityRegistrar.AppendLine($"<Assembly: RegisterStaticHighlightingsGroupAttribute(\"{id}\", \"{title}\", True)>");
        }

        public void Save(TextWriter writer)
        {
            // Writes nothing at all when no group was registered, not even an empty line.
            if (mySeverityRegistrar.Length == 0)
                return;

            writer.Write(mySeverityRegistrar.ToString());
        }
    }
}
