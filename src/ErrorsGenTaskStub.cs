/*
 * Runs error-description generation for every "Inputs" item in parallel. The constructor does all
 * the work. It reads the shared generator id and root namespace from the item list. Then, for each
 * input, it resolves a work mode, checks the input and output paths, derives a namespace when none
 * is given, and passes everything to a new ErrorDescriptionGenerator. Any exception thrown inside
 * the parallel loop comes out of the constructor wrapped in an AggregateException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JetBrains.MelbeTra.Build.Tools
{
  public class ErrorsGenTaskStub
  {
    public ErrorsGenTaskStub(
      Dictionary<string, string>[] paramIn,
      List<Dictionary<string, string>> paramOut,
      IDictionary<string, Action<string>> messenger)
    {
      var paramInputs = paramIn.Where(meta => meta["ParameterName"] == "Inputs").ToList();

      // Identities that differ only in case collapse to one. Two genuinely different values make
      // SingleOrDefault throw, and when no item matches the result is null.
      var generator = paramIn
        .Where(meta => meta["ParameterName"] == "JetGenerator")
        .Select(meta => meta["Identity"])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .SingleOrDefault();

      var rootNamespaceIfDefined = paramIn
        .Where(meta => meta["ParameterName"] == "RootNamespace")
        .Select(meta => meta["Identity"])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .SingleOrDefault();

      // Load-balanced partitioning hands out items in small chunks, so uneven file sizes do not
      // leave workers idle. Each item gets its own generator instance, so workers share only the
      // read-only values computed above.
      Partitioner.Create(paramInputs, true)
        .AsParallel()
        .WithDegreeOfParallelism(Environment.ProcessorCount * 2)
        .ForAll(meta =>
      {
        // Work mode: ErrorsGen or QuickFixGen or both?
        WorkModes workMode;

        string workModeAsMeta;
        if (meta.TryGetValue("Mode", out workModeAsMeta))
        {
          // Mode metadata takes precedence over the generator id. Enum.Parse is case-sensitive
          // here and throws on an unknown name.
          workMode = (WorkModes) Enum.Parse(typeof (WorkModes), workModeAsMeta);
        }
        else
        {
          WorkModeAsGeneratorId workModeAsGeneratorId;
          if (generator != null && Enum.TryParse(generator, out workModeAsGeneratorId))
          {
            switch (workModeAsGeneratorId)
            {
              case WorkModeAsGeneratorId.ErrorDescriptions:
                workMode = WorkModes.ERRORS;
                break;
              case WorkModeAsGeneratorId.QuickFixes:
                workMode = WorkModes.QUICKFIX;
                break;
              case WorkModeAsGeneratorId.ErrorDescriptionsAndQuickFixes:
                workMode = WorkModes.ERRORS | WorkModes.QUICKFIX;
                break;
              default:
                throw new ArgumentOutOfRangeException("WorkModeAsGeneratorId", workModeAsGeneratorId, "Unexpected work mode item name.");
            }
          }
          else
          {
            throw new ArgumentException("Cannot determine the operation mode for the generator. It must be specified either by setting the Mode task item metadata on the input item, to " +
                                        String.Join(" or ", Enum.GetNames(typeof (WorkModes))) +
                                        ", or by setting the task item name to " +
                                        String.Join(" or ", Enum.GetNames(typeof (WorkModeAsGeneratorId))) +
                                        ".");
          }
        }

        var inputFile = meta["FullPath"];
        if (String.IsNullOrEmpty(inputFile))
          throw new InvalidOperationException("The InputFile is required.");

        if (!File.Exists(inputFile))
          throw new InvalidOperationException("The input file “" + inputFile + "” could not be found.");

        var outFile = meta["OutputFile"];
        if (String.IsNullOrEmpty(outFile))
          throw new InvalidOperationException("The OutputFile is required.");

        string generatedNamespace;
        meta.TryGetValue("Namespace", out generatedNamespace);

        if (String.IsNullOrEmpty(generatedNamespace))
        {
          // Grab the namespace from the Link metadata
          string link;
          if (meta.TryGetValue("Link", out link) && !String.IsNullOrEmpty(link))
          {
            // Example: the Link "Src\Foo\1Bar\Errors.xml" keeps "Src\Foo\1Bar", which the next
            // lines turn into "Src.Foo.1Bar". A Link with no separator, or with one only at index
            // 0, gives an empty string.
            var dirLen = link.LastIndexOfAny(new[] {'\\', '/'});
            generatedNamespace = dirLen > 0 ? link.Substring(0, dirLen) : "";
            generatedNamespace = generatedNamespace.Replace('\\', '.');
            generatedNamespace = generatedNamespace.Replace('/', '.');

            // de-munge any namespace parts at the beginning that start with Src.
            generatedNamespace = ourRegexNsWellKnownNonNamespaceProviders.Replace(generatedNamespace, "");

            // Continuing the example, stripping the leading "Src." leaves "Foo.1Bar". Here every
            // character other than a letter, digit, underscore or dot becomes "_", as does a
            // leading or trailing dot.
            generatedNamespace = ourRegexNsInvalidChars.Replace(generatedNamespace, "_");
            // Prefixes "_" to each segment that starts with a digit, so "Foo.1Bar" becomes
            // "Foo._1Bar".
            generatedNamespace = ourRegexNsLeadingNumbers.Replace(generatedNamespace, m => "_" + m.Value);

            // For outputs without a vb extension, the root namespace is prepended: root "My.Root"
            // gives "My.Root.Foo._1Bar". A null root yields ".Foo._1Bar", and the trim removes the
            // stray dot.
            if (
              !String.Equals(Path.GetExtension(outFile).TrimStart(new[] {'.'}), "vb",
                StringComparison.OrdinalIgnoreCase))
              generatedNamespace = (rootNamespaceIfDefined + "." + generatedNamespace).Trim(new[] {'.'});

            // An empty result is passed to the generator as null rather than as an empty string.
            if (generatedNamespace == "")
              generatedNamespace = null;
          }
          else
            throw new ArgumentException("Either Namespace or Link metadata must be specified on the item “" + inputFile + "”.");
        }

        string macro;
        meta.TryGetValue("LangMacro", out macro);

        var errorDescriptionGenerator = new ErrorDescriptionGenerator();
        errorDescriptionGenerator.Generate(workMode, inputFile, outFile, generatedNamespace, null, macro, messenger["E"], messenger[""]);
      });
    }

    /// <summary>
    /// These compiled, static, read-only regexes are used concurrently by all parallel workers.
    /// </summary>
    private static readonly Regex ourRegexNsInvalidChars = new Regex(@"[^\p{L}\p{N}_.]|^\.|\.$", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ourRegexNsLeadingNumbers = new Regex(@"(?<=^|\.)\p{N}", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ourRegexNsWellKnownNonNamespaceProviders = new Regex(@"^Src(\.|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Names accepted as the generator item identity; the switch above maps each one to WorkModes.
    /// </summary>
    private enum WorkModeAsGeneratorId
    {
      ErrorDescriptions,
      QuickFixes,
      ErrorDescriptionsAndQuickFixes
    }
  }
}
