/*
 * Reads one highlighting definition from an XML element and writes the source of a matching
 * highlighting class in C#, VB or F#. The constructor turns the element's attributes and child
 * elements into readonly fields, builds the message arguments, registers quick fixes, cleanup
 * tasks and compiler-group severities with the registrar components, and looks up the settings
 * tied to its configurable severity. Generate is called later with a StreamWriter and emits region
 * markers, attributes, header, body members and footer in a fixed order, every line going through
 * PrintLine and the shared indentation counter myOffset. The C# constructor generator fills
 * myNotNullParameters, which the fork-translation and pointer generators run later in the same
 * body and read to decide where a null-forgiving "!" or a null-conditional "?." is needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using JetBrains.Annotations;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;

namespace JetBrains.MelbeTra.Build.Tools
{
  /// <summary>
  /// Derived classes supply NameSuffix and DefaultSeverity and may override the virtual generator
  /// steps. The Generate entry point is public.
  /// </summary>
  abstract class HighlightingBase : IGeneratable
  {
    /// <summary>
    /// C# type names whose parameters get no IsValid check in generated C# and F# code.
    /// IsSkipIsValidTypeInCSharp strips one trailing '?' before the lookup, so "int?" and "bool?"
    /// are skipped as well.
    /// </summary>
    static readonly HashSet<string> ourSkipIsValidTypesCSharp = new HashSet<string>
    {
      "string", "String", "RichText", "bool", "Boolean", "int", "Int32", "long", "Int64"
    };

    /// <summary>
    /// Types treated as values in generated C#: they get no null assertion in the constructor, no
    /// null check after fork translation and no "is null ||" in IsValid. Short and fully qualified
    /// spellings are both listed because the lookup is an exact string match against the declared
    /// type name.
    /// </summary>
    static readonly HashSet<string> ourStructTypesCSharp = new HashSet<string>
    {
      "bool", "Boolean", "int", "Int32", "long", "Int64",
      "TextRange", "JetBrains.Util.TextRange", "TreeTextRange", "JetBrains.MelbeTra.Psi.TreeTextRange",
      "DocumentRange", "JetBrains.DocumentModel.DocumentRange"
    };

    /// <summary>
    /// Compared against the lower-cased parameter type name, so "String", "Boolean" and "Integer"
    /// match in any casing.
    /// </summary>
    static readonly HashSet<string> ourSkipIsValidTypesVB = new HashSet<string> { "string", "boolean", "integer" };


    /// <summary>
    /// The generated class name: the "name" attribute with NameSuffix appended, e.g. name "Foo"
    /// with suffix "Warning" gives "FooWarning". It is also the key for quick-fix and cleanup
    /// registration and the prefix of the F# constants.
    /// </summary>
    [NotNull]
    public readonly string Name;

    [NotNull]
    protected abstract string NameSuffix { get; }

    [NotNull]
    protected abstract string DefaultSeverity { get; }

    /// <summary>
    /// When true, a configurableSeverity, externalConfigurableSeverity or compilerGroup attribute
    /// still takes its branch of the else-if chain in the constructor but sets nothing, so later
    /// alternatives such as staticGroup are not read either.
    /// </summary>
    protected virtual bool SuppressConfigurableSeverityAttribute => false;

    /// <summary>
    /// Starts empty and is replaced at the end of the constructor when the configurable severity
    /// has entries in the severity registrar; GenerateSettings writes one accessor per entry.
    /// </summary>
    [NotNull, ItemNotNull]
    public readonly IReadOnlyList<HighlightingSetting> Settings = Array.Empty<HighlightingSetting>();

    /// <summary>
    /// The text before the first ':' of the ID attribute, trimmed. With ID "X1, X2: Some title"
    /// this is "X1, X2" and myTitleWithoutCompilerIds is "Some title". For an Error-suffixed
    /// highlighting with a staticGroup the whole trimmed ID is kept instead.
    /// </summary>
    [CanBeNull]
    public readonly string CompilerIds;

    /// <summary>
    /// Emitted as a quoted string literal by GetSeverityValue, e.g. "Group::X1" for a compiler
    /// group.
    /// </summary>
    [CanBeNull] readonly string myConfigurableSeverity;
    /// <summary>
    /// Emitted verbatim as an expression rather than a quoted literal, so it names a constant
    /// defined elsewhere in the generated code.
    /// </summary>
    [CanBeNull] readonly string myExternalConfigurableSeverity;
    /// <summary>
    /// Taken from the "language" attribute or the generator default; an empty value with a
    /// configurable severity is reported as an error. It is also written as the Languages attribute
    /// argument whenever non-null.
    /// </summary>
    [CanBeNull] readonly string myConfigurableSeverityLanguage;
    /// <summary>
    /// The type named in the static severity attribute's typeof/GetType argument; only set when no
    /// configurable or external severity was given.
    /// </summary>
    [CanBeNull] readonly string myStaticGroup;
    [CanBeNull] readonly string myCustomCode;
    [CanBeNull] readonly string myCustomIsValid;
    /// <summary>
    /// True when the IsValid element has isPartial="true"; C# then only declares a partial IsValid
    /// and the body lives in hand-written code.
    /// </summary>
    readonly bool myCustomIsValidIsPartial;
    /// <summary>
    /// Defaults to true when the isSealed attribute is absent; it also picks private or protected
    /// for the MESSAGE constant.
    /// </summary>
    readonly bool myIsSealed;
    [CanBeNull] readonly string myBaseClass;
    /// <summary>
    /// Comma-separated interface list appended verbatim to the C# base type list after the
    /// file-wide interfaces.
    /// </summary>
    [CanBeNull] protected readonly string myBaseInterfaces;
    [NotNull] protected readonly ErrorDescriptionGenerator myGenerator;
    [NotNull] protected readonly LanguageType myLanguageType;
    protected readonly bool myMessageIsRichText;
    /// <summary>
    /// Set lazily by InitHighlightingLanguage, where the first non-blank value wins. It is the
    /// language argument passed to presenters, TryGetTooltip and a partial rich BuildMessageText.
    /// </summary>
    [CanBeNull] string myRichHighlightingLanguageExpression;

    /// <summary>
    /// A format string such as "Cannot use {0} here" that becomes the MESSAGE constant; with no
    /// arguments it is the whole static tooltip.
    /// </summary>
    [CanBeNull] readonly string myMessageValue;
    /// <summary>
    /// Kept in document order; entry i fills placeholder {i} of the format string, and a single
    /// entry with no format string is the whole message.
    /// </summary>
    [NotNull] readonly List<FormatArgument> myMessageArguments = new List<FormatArgument>();
    /// <summary>
    /// Code from the message's PreCreate element, printed just before the message is built, so it
    /// can declare locals the argument expressions use.
    /// </summary>
    [CanBeNull] readonly string myMessagePreCreationCode;
    readonly bool myHasCustomMessageBuilder;
    readonly bool myCustomMessageBuilderIsPartial;
    [CanBeNull] readonly string myNavigationOffset;
    [CanBeNull] readonly string myOverriddenAttributeId;
    [CanBeNull] readonly string myOverriddenQualifiedAttributeId;

    [CanBeNull] readonly string myTitleWithoutCompilerIds;
    /// <summary>
    /// Null when isSuppressedInTests is absent or not a boolean; only a non-null value adds the
    /// test-behaviour interface and its IsSuppressed member.
    /// </summary>
    readonly bool? myIsSuppressedInTests;
    /// <summary>
    /// Set by includeStatistics="true", which also appends the statisticsKey parameter used by
    /// GetStatisticsKey.
    /// </summary>
    readonly bool myIncludeStatistics;
    /// <summary>
    /// Only the C# fork translation reads these two flags, and only when ForkTranslation is true.
    /// </summary>
    readonly bool myForkTranslationIsPartial;
    readonly bool myForkTranslationIsReanalyze;
    /// <summary>
    /// Set from supportsPointer, or to Regular when some QuickFix has a cleanupPreprocess
    /// attribute; any kind other than None adds the pointer interface and code.
    /// </summary>
    readonly GenerateHighlightingPointerKind myGenerateHighlightingPointer;
    [CanBeNull] readonly string myMSVCCode;
    /// <summary>
    /// Semicolon-separated analyzer ids written into the AnalyzerId array property in C#.
    /// </summary>
    [CanBeNull] readonly string myAnalyzerId;

    /// <summary>
    /// A baseClass attribute on the element overrides the file-wide base class; null means the
    /// generated class derives from nothing and must implement CalculateRange itself.
    /// </summary>
    [CanBeNull] string BaseClass => myBaseClass ?? myGenerator.BaseClass;

    /// <summary>
    /// True when the tooltip has to be built per instance, from arguments, PreCreate code or a
    /// custom builder; when false the tooltip is the MESSAGE constant itself.
    /// </summary>
    bool HasNonStaticMessage => myMessageArguments.Count > 0 || myMessagePreCreationCode != null || myHasCustomMessageBuilder;

    /// <summary>
    /// The raw format arguments can only be exposed when the message is a plain format string, a
    /// literal value or a resource, filled by the argument list with no PreCreate code or custom
    /// builder in between. It adds IHighlightingWithFormatArguments and the FormatArguments
    /// property.
    /// </summary>
    protected bool CanProvideFormattingArguments
      => HasNonStaticMessage && myMessagePreCreationCode == null && !myHasCustomMessageBuilder && (myMessageValue != null || myMessageResourceName != null);

    /// <summary>
    /// With isReference true only Name, quick-fix registration and Settings are processed; the
    /// other fields keep their defaults. Errors that block generation throw ArgumentException with
    /// the XML line number, while the rest go through reportError and parsing continues.
    /// </summary>
    protected HighlightingBase([NotNull] XElement element, bool isReference,
                               [NotNull] QuickFixRegistrarComponent quickFixRegistrarComponent,
                               [NotNull] SeverityRegistrarComponent severityRegistrarComponent,
                               [CanBeNull] CodeCleanupRegistrarComponent codeCleanupRegistrarComponent,
                               [NotNull] ErrorDescriptionGenerator generator,
                               [NotNull] Action<string> reportError)
    {
      myGenerator = generator;
      myLanguageType = generator.LanguageType;

      // Set before the Behaviour element is read, so an overlapResolvePolicy attribute there can
      // replace it.
      myOverlapResolvePolicy = generator.DefaultOverlapResolvePolicy;

      // The name attribute is required even for references, since registration keys on the class
      // name.
      var nameAttribute = element.Attribute("name");
      if (nameAttribute == null)
        throw new ArgumentException($"'name' is not specified, line {((IXmlLineInfo) element).LineNumber}");
      Name = nameAttribute.Value + NameSuffix;

      if (!isReference)
      {
        foreach (var e in element.Elements("Parameter"))
        {
          // All attribute values are compared case-sensitively, so isValid="Skip" selects none of
          // the modes.
          var isValid = e.Attribute("isValid");
          var skipIsValid = isValid != null && isValid.Value == "skip";
          var partialIsValid = isValid != null && isValid.Value == "partial";
          var isStructAttr = e.Attribute("isStruct");
          // A parameter counts as a struct either through isValid="struct" or through
          // isStruct="true".
          bool isStruct = isValid != null && isValid.Value == "struct" || isStructAttr != null && isStructAttr.Value == "true";
          var isCollectionAttr = e.Attribute("isCollection");
          bool isCollection = isCollectionAttr != null && isCollectionAttr.Value == "true";
          var defaultValue = e.Attribute("defaultValue")?.Value;
          var forkTranslation = e.Attribute("forkTranslation");
          var skipForkTranslation = forkTranslation != null && forkTranslation.Value == "skip";
          var partialForkTranslation = forkTranslation != null && forkTranslation.Value == "partial";
          var pointer = e.Attribute("pointer");
          var skipCreatePointer = pointer != null && pointer.Value == "skip";

          var nameAttr = e.Attribute("name");
          if (nameAttr == null)
            throw new ArgumentException($"<Parameter> element misses 'name' attribute, line {((IXmlLineInfo) e).LineNumber}");
          var typeAttr = e.Attribute("type");
          if (typeAttr == null)
            throw new ArgumentException($"<Parameter> element misses 'type' attribute, line {((IXmlLineInfo) e).LineNumber}");
          // The list order is the generated constructor's parameter order, which the
          // fork-translation and pointer code rely on when they call the constructor positionally.
          myParameters.Add(new Parameter(typeAttr.Value, nameAttr.Value)
          {
            IsStruct = isStruct,
            IsCollection = isCollection,
            SkipIsValid = skipIsValid,
            PartialIsValid = partialIsValid,
            DefaultValue = defaultValue,
            SkipForkTranslation = skipForkTranslation,
            PartialForkTranslation = partialForkTranslation,
            SkipCreatePointer = skipCreatePointer,
          });
        }

        // With a CustomBuilder child, myRange stays null and CalculateRange is either declared
        // partial or left entirely to hand-written code; otherwise the element's text is the range
        // expression.
        var rangeElement = element.Element("Range");
        if (rangeElement != null)
        {
          var rangeBuilderElement = rangeElement.Element("CustomBuilder");
          if (rangeBuilderElement != null)
          {
            myHasCustomRangeBuilder = true;
            var rangePartialAttr = rangeBuilderElement.Attribute("isPartial");
            myCustomRangeBuilderIsPartial = rangePartialAttr != null && rangePartialAttr.Value == "true";
          }
          else
            myRange = NormalizeNewlines(rangeElement.Value);
        }

        // Returns the secondary ranges expression and, through the out parameter, the attribute id
        // override.
        mySecondaryRanges = GetSecondaryRanges(element, myLanguageType, out mySecondaryRangesAttributeID);

        var customDisableRangeElement = element.Element("CustomDisableRange");
        if (customDisableRangeElement != null)
          myCustomDisableRange = NormalizeNewlines(customDisableRangeElement.Value);

        var treeRangeElement = element.Element("TreeRange");
        if (treeRangeElement != null)
          myTreeRange = NormalizeNewlines(treeRangeElement.Value);

        var codeStyleRuleElement = element.Element("CodeStyleRule");
        if (codeStyleRuleElement != null)
          myCodeStyleRule = NormalizeNewlines(codeStyleRuleElement.Value);

        // bool.TryParse ignores case, so "True" works; a value that does not parse leaves the
        // field null without an error.
        var isSuppressedAttribute = element.Attribute("isSuppressedInTests");
        if (isSuppressedAttribute != null && bool.TryParse(isSuppressedAttribute.Value, out bool isSuppressedInTests))
          myIsSuppressedInTests = isSuppressedInTests;

        // Only "true" or "false" parse here. Values such as "partial" or "reanalyze" fall to the
        // else branch, where the file-wide rule decides ForkTranslation and they merely set the
        // two mode flags.
        var forkTranslationAttribute = element.Attribute("forkTranslation");
        if (forkTranslationAttribute != null && bool.TryParse(forkTranslationAttribute.Value, out bool forkTranslationValue))
          ForkTranslation = forkTranslationValue;
        else
        {
          // Without an explicit boolean, fork translation follows the file-wide switch. When
          // ForkTranslationOnlyIfHasQuickFixes is set, it is further limited to highlightings that
          // declare a QuickFix.
          ForkTranslation = generator.ForkTranslationInFile &&
                            (!generator.ForkTranslationOnlyIfHasQuickFixes || element.Elements("QuickFix").Any());
          // These flags only matter when ForkTranslation comes out true from the file-wide rule,
          // because GenerateCSharpForkTranslation runs only then.
          myForkTranslationIsPartial = forkTranslationAttribute != null && forkTranslationAttribute.Value == "partial";
          myForkTranslationIsReanalyze = forkTranslationAttribute != null && forkTranslationAttribute.Value == "reanalyze";
        }

        // The value is upper-cased, so "true", "True" and "TRUE" all select Regular; a value
        // outside the three cases leaves the field unchanged.
        var supportsPointer = element.Attribute("supportsPointer");
        if (supportsPointer != null)
        {
          switch (supportsPointer.Value.ToUpper())
          {
            case "NONE":
              myGenerateHighlightingPointer = GenerateHighlightingPointerKind.None;
              break;
            case "TRUE":
              myGenerateHighlightingPointer = GenerateHighlightingPointerKind.Regular;
              break;
            case "DUMMY":
              myGenerateHighlightingPointer = GenerateHighlightingPointerKind.Dummy;
              break;
          }
        }
        else if (element.Elements("QuickFix").Any(qf => qf.Attribute("cleanupPreprocess") != null))
          myGenerateHighlightingPointer = GenerateHighlightingPointerKind.Regular;

        // Appends an extra "int?" or "Integer?" parameter named statisticsKey. Marked struct and
        // skipped for IsValid, fork translation and pointers, so it is just copied through.
        var includeStatsAttribute = element.Attribute("includeStatistics");
        if (includeStatsAttribute != null && bool.TryParse(includeStatsAttribute.Value, out bool includeStats) && includeStats)
        {
          myIncludeStatistics = true;
          var type = myLanguageType == LanguageType.VB ? "Integer?" : "int?";
          // With no parameters, LastOrDefault yields a default Parameter whose DefaultValue is
          // null, so statisticsKey gets no default.
          var defaultLast = myParameters.LastOrDefault();
          // An optional parameter cannot be followed by a required one, so statisticsKey gets a
          // null default exactly when the previous last parameter has a default.
          var defaultValue = defaultLast.DefaultValue != null
            ? myLanguageType == LanguageType.VB ? "Nothing" : "null"
            : null;
          myParameters.Add(new Parameter(type, "statisticsKey")
          {
            IsStruct = true, SkipIsValid = true, DefaultValue = defaultValue,
            SkipForkTranslation = true, SkipCreatePointer = true
          });
        }

        // Exactly one of Message and RichMessage must be present; none or both throws.
        var richMessageElement = element.Element("RichMessage");
        var messageElement = element.Element("Message");
        if (messageElement == null && richMessageElement == null)
          throw new ArgumentException(
            $"<Message> or <RichMessage> is not specified, line {((IXmlLineInfo) element).LineNumber}");
        if (messageElement != null && richMessageElement != null)
          throw new ArgumentException(
            $"<Message> and <RichMessage> cannot be both specified, line {((IXmlLineInfo) element).LineNumber}");
        // A rich message always needs a language expression, so this throws early when neither the
        // attribute nor a file-wide default supplies one.
        if (richMessageElement != null)
          InitHighlightingLanguage(richMessageElement);

        // From here messageElement is whichever was given. myMessageIsRichText must be set before
        // ReadMessageArguments, whose checks and presenter output depend on it.
        if (messageElement == null)
        {
          myMessageIsRichText = true;
          messageElement = richMessageElement;
        }

        myMessageValue = messageElement?.Attribute("value")?.Value;
        myMessageResourceName = messageElement?.Attribute("resourceName")?.Value;
        // Without a resourceType attribute the generator's default resource type is used, even
        // when no resourceName is set.
        myMessageResourceType = messageElement?.Attribute("resourceType")?.Value ?? myGenerator.DefaultResourceType;

        ReadMessageArguments(messageElement);
        var messagePreCreateElement = messageElement.Element("PreCreate");
        if (messagePreCreateElement != null)
          myMessagePreCreationCode = NormalizeNewlines(messagePreCreateElement.Value);
        // A CustomBuilder child makes the constructor call BuildTooltip() or the partial
        // BuildMessageText; isPartial="true" on a message with no child elements is a shorthand
        // for a partial builder.
        var messageBuilderElement = messageElement.Element("CustomBuilder");
        if (messageBuilderElement != null)
        {
          myHasCustomMessageBuilder = true;
          var messagePartialAttr = messageBuilderElement.Attribute("isPartial");
          myCustomMessageBuilderIsPartial = messagePartialAttr != null && messagePartialAttr.Value == "true";
        }
        else if (!messageElement.Elements().Any())
        {
          var isPartialMessageBuilderAttr = messageElement.Attribute("isPartial");
          if (isPartialMessageBuilderAttr != null && isPartialMessageBuilderAttr.Value == "true")
          {
            myHasCustomMessageBuilder = true;
            myCustomMessageBuilderIsPartial = true;
          }
        }

        // An element-level language attribute overrides the file default for the severity
        // attribute's language argument.
        var configurableSeverityLanguageAttribute = element.Attribute("language");
        myConfigurableSeverityLanguage = configurableSeverityLanguageAttribute?.Value ?? generator.DefaultConfigurableSeverityImplLanguage;

        var configurableSeverityAttribute = element.Attribute("configurableSeverity");
        var externalConfigurableSeverityAttribute = element.Attribute("externalConfigurableSeverity");
        var staticGroupAttribute = element.Attribute("staticGroup");
        var idAttribute = element.Attribute("ID");
        var compilerGroupAttribute = element.Attribute("compilerGroup");

        // Example: ID "X1: Some title" gives CompilerIds "X1" and title "Some title". Without a
        // ':' an error is reported and CompilerIds stays null, unless the highlighting is an Error
        // with a staticGroup, which keeps the whole trimmed ID.
        if (idAttribute != null)
        {
          var compilerIdsFull = idAttribute.Value;
          if (staticGroupAttribute != null && NameSuffix == "Error")
            CompilerIds = compilerIdsFull.Trim();
          else
          {
            var indexOfColon = compilerIdsFull.IndexOf(':');
            if (indexOfColon < 0)
              reportError("ID should contain ':' for " + Name);
            else
            {
              CompilerIds = compilerIdsFull.Substring(0, indexOfColon).Trim();
              myTitleWithoutCompilerIds = compilerIdsFull.Substring(indexOfColon + 1).TrimStart();
            }
          }
        }

        myMSVCCode = element.Attribute("MSVCCode")?.Value;

        myAnalyzerId = element.Attribute("analyzerId")?.Value;

        // Severity sources are tried in the order configurableSeverity,
        // externalConfigurableSeverity, staticGroup, compilerGroup; the first attribute present
        // wins, and none at all is reported as an error.
        if (configurableSeverityAttribute != null)
        {
          if (!SuppressConfigurableSeverityAttribute)
          {
            myConfigurableSeverity = configurableSeverityAttribute.Value;
            if (string.IsNullOrEmpty(myConfigurableSeverityLanguage))
              reportError("No configurable severity implementation language defined for '" + Name + "'");
          }
        }
        else if (externalConfigurableSeverityAttribute != null)
        {
          if (!SuppressConfigurableSeverityAttribute)
          {
            myExternalConfigurableSeverity = externalConfigurableSeverityAttribute.Value;
            if (string.IsNullOrEmpty(myConfigurableSeverityLanguage))
              reportError("No configurable severity implementation language defined for '" + Name + "'");
          }
        }
        else if (staticGroupAttribute != null)
          myStaticGroup = staticGroupAttribute.Value;
        else if (compilerGroupAttribute != null)
        {
          if (!SuppressConfigurableSeverityAttribute)
          {
            // A compiler group needs both the ids and the title from the ID attribute. Returning
            // here ends the constructor, so the base class, sealing, custom code, quick fixes and
            // Settings for this element are not read.
            if (string.IsNullOrEmpty(CompilerIds) || myTitleWithoutCompilerIds == null)
            {
              reportError("No compiler IDs defined for '" + Name + "'");
              return;
            }

            // The severity id joins group and ids, e.g. group "G" and ids "X1" give "G::X1"; it is
            // registered as a compiler-warning severity with the title as its name.
            myConfigurableSeverity = compilerGroupAttribute.Value + "::" + CompilerIds;
            var description = element.Element("Description");
            
            var descriptionText = description?.Value;
            var descriptionResourceName = description?.Attribute("resourceName")?.Value.Trim();
            var descriptionResourceType = description?.Attribute("resourceType")?.Value.Trim() ?? myGenerator.DefaultResourceType;
            
            // With no Description text or resource, the ID title doubles as the description.
            if (descriptionText == null && descriptionResourceName == null)
              descriptionText = myTitleWithoutCompilerIds;
            
            // Compiler-group severities default to "WARNING" when no defaultSeverity attribute is
            // given.
            var defaultSeverity = element.Attribute("defaultSeverity")?.Value.Trim() ?? "WARNING";
            
            severityRegistrarComponent.RegisterSeverity(myConfigurableSeverity, null, false, defaultSeverity,
                                                        null, null, null,
                                                        "HighlightingGroupIds.CompilerWarnings",
                                                        myTitleWithoutCompilerIds, null, null, descriptionText,
                                                        descriptionResourceType, descriptionResourceName, false, false,
                                                        false, CompilerIds, null, null);
            if (string.IsNullOrEmpty(myConfigurableSeverityLanguage))
              reportError("No configurable severity implementation language defined for '" + Name + "'");
          }
        }
        else
          reportError("'configurableSeverity' or 'compilerGroup'  or 'staticGroup' attribute is missing for highlighting '" + Name + "'");

        var baseClassAttribute = element.Attribute("baseClass");
        myBaseClass = baseClassAttribute == null ? null : baseClassAttribute.Value;

        var baseInterfaces = element.Attribute("baseInterfaces");
        myBaseInterfaces = baseInterfaces == null ? null : baseInterfaces.Value;

        var isSealedAttribute = element.Attribute("isSealed");
        // bool.Parse throws on anything other than a boolean string, so an invalid isSealed value
        // stops generation.
        myIsSealed = isSealedAttribute == null || bool.Parse(isSealedAttribute.Value);

        var customCodeElement = element.Element("CustomCode");
        if (customCodeElement != null)
          myCustomCode = NormalizeNewlines(customCodeElement.Value);

        var navigationOffsetElement = element.Element("NavigationOffset");
        if (navigationOffsetElement != null)
          myNavigationOffset = navigationOffsetElement.Value;

        // Either of two element names is accepted; the first one found takes precedence.
        var attributeIdElement = element.Element("Behaviour") ?? element.Element("Behavour");
        if (attributeIdElement != null)
        {
          var qualifiedAttributeId = attributeIdElement.Attribute("qualifiedAttributeID");
          if (qualifiedAttributeId != null)
            myOverriddenQualifiedAttributeId = qualifiedAttributeId.Value;

          var attributeId = attributeIdElement.Attribute("attributeID");
          if (attributeId != null)
            myOverriddenAttributeId = attributeId.Value;

          // Both values are kept after the error is reported; GenerateAttributes then uses the
          // qualified id and ignores the short one.
          if (myOverriddenQualifiedAttributeId != null && myOverriddenAttributeId != null)
            reportError("Both 'qualifiedAttributeID' and 'attributeID' defined for " + Name);

          // The policy text is "Kind" or "Kind,priority", split on the comma when the attributes
          // are written.
          var overlapPolicyAttribute = attributeIdElement.Attribute("overlapResolvePolicy");
          if (overlapPolicyAttribute != null)
            myOverlapResolvePolicy = overlapPolicyAttribute.Value;
        }

        var isValidElement = element.Element("IsValid");
        if (isValidElement != null)
        {
          myCustomIsValid = isValidElement.Value;
          var isPartialAttr = isValidElement.Attribute("isPartial");
          myCustomIsValidIsPartial = isPartialAttr != null && isPartialAttr.Value == "true";
        }
      }

      // Runs for referenced highlightings too, unless a derived class turns RegisterQuickfixes
      // off.
      if (RegisterQuickfixes)
      {
        foreach (var quickFixType in element.Elements("QuickFix"))
        {
          var typeName = quickFixType.Value.Trim();

          // "h" is the lambda parameter in the creation expressions below, so by default each
          // quick fix is constructed from the highlighting alone. An arguments attribute wins over
          // a Parameters attribute.
          string arguments = "h";
          var quickFixArgsAttribute = quickFixType.Attribute("arguments");
          if (quickFixArgsAttribute != null)
            arguments = quickFixArgsAttribute.Value;
          else
          {
            var parametersAttr = quickFixType.Attribute("Parameters");
            if (parametersAttr != null)
              arguments = parametersAttr.Value;
          }

          string instanceCreationExpression;
          switch (myLanguageType)
          {
            case LanguageType.CSHARP:
              // Example: quick fix type "MyFix" with default arguments gives "h => new MyFix(h)".
              instanceCreationExpression = "h => new " + typeName + "(" + arguments + ")";
              break;
            case LanguageType.VB:
              instanceCreationExpression = "Function (h) New " + typeName + "(" + arguments + ")";
              break;
            case LanguageType.FSHARP:
              // F# cannot infer the lambda parameter type here, so it is annotated with the
              // highlighting class and the result is upcast with ":> _".
              instanceCreationExpression = "fun (h: " + Name + ") -> " + typeName + "(" + arguments + ") :> _";
              break;
            default:
              throw new InvalidOperationException("Unsupported language " + myLanguageType);
          }

          quickFixRegistrarComponent.RegisterQuickFix(Name, instanceCreationExpression, typeName);

          // Cleanup tasks are registered only when a cleanup registrar was passed and the QuickFix
          // has a cleanupTasks attribute.
          if (codeCleanupRegistrarComponent != null)
          {
            var cleanupTasks = quickFixType.Attribute("cleanupTasks")?.Value;
            if (cleanupTasks != null)
            {
              var enforceCleanup = quickFixType.Attribute("enforceCleanup")?.Value;
              var cleanupPreprocess = quickFixType.Attribute("cleanupPreprocess")?.Value;
              // Only a case-insensitive "true" turns cleanupPreprocess on; any other value or its
              // absence leaves it off.
              var cleanupPreprocessBool = bool.TrueString.Equals(cleanupPreprocess, StringComparison.OrdinalIgnoreCase);
              codeCleanupRegistrarComponent.Register(Name, typeName, cleanupTasks, enforceCleanup, cleanupPreprocessBool);
            }
          }
        }
      }

      // Only configurable severities can carry settings, so everything else ends up with an empty
      // list.
      Settings = myConfigurableSeverity == null || !severityRegistrarComponent.HighlightingSettings.TryGetValue(myConfigurableSeverity, out var settings)
        ? Array.Empty<HighlightingSetting>()
        : settings.AsReadOnly();
    }

#pragma warning disable CS0649
    /// <summary>
    /// HashSet&lt;Parameter&gt; in myNotNullParameters relies on the struct's default value
    /// equality, which compares all fields.
    /// </summary>
    protected readonly struct Parameter
    {
      /// <summary>
      /// Type and name are required; the flags are set through init accessors in object
      /// initializers.
      /// </summary>
      public Parameter(string type, string name)
      {
        myTypeName = type;
        myParameterName = name;
      }

      readonly string myTypeName;
      [NotNull]
      [ItemNotNull]
      public string TypeName => myTypeName;

      readonly string myParameterName;
      public string ParameterName => myParameterName;

      [CanBeNull] readonly string myDefaultValue;
      [CanBeNull]
      public string DefaultValue { get => myDefaultValue; init => myDefaultValue = value; }

      readonly bool mySkipForkTranslation;
      public bool SkipForkTranslation { get => mySkipForkTranslation; init => mySkipForkTranslation = value; }

      readonly bool myPartialForkTranslation;
      public bool PartialForkTranslation { get => myPartialForkTranslation; init => myPartialForkTranslation = value; }

      readonly bool mySkipCreatePointer;
      public bool SkipCreatePointer { get => mySkipCreatePointer; init => mySkipCreatePointer = value; }
      
      /// <summary>
      /// Upper-cases the first character and keeps square-bracket escaping: "count" becomes "Count"
      /// and "[class]" becomes "[Class]". An empty parameter name throws in Substring.
      /// </summary>
      public string PropertyName
      {
        [NotNull]
        get
        {
          var unBracketed = Unbracket(ParameterName);
          var propertyName = unBracketed.Substring(0, 1).ToUpper() + unBracketed.Substring(1);
          return (unBracketed != ParameterName) ? $"[{propertyName}]" : propertyName;
        }
      }

      /// <summary>
      /// Removes one surrounding pair of brackets when the name both starts with '[' and ends with
      /// ']'. The string must be non-empty, since s[0] is read.
      /// </summary>
      static string Unbracket([NotNull] string s)
      {
        if (s[0] == '[' && s[s.Length - 1] == ']')
          return s.Substring(1, s.Length - 2);
        return s;
      }

      /// <summary>
      /// Example: "[class]" gives PropertyName "[Class]" and field "myClass", since the brackets
      /// are dropped before the prefix is added.
      /// </summary>
      public string FieldName
      {
        [NotNull]
        get { return "my" + Unbracket(PropertyName); }
      }

      readonly bool mySkipIsValid;
      public bool SkipIsValid { get => mySkipIsValid; init => mySkipIsValid = value; }

      readonly bool myPartialIsValid;
      public bool PartialIsValid { get => myPartialIsValid; init => myPartialIsValid = value; }
      
      readonly bool myIsCollection;
      public bool IsCollection { get => myIsCollection; init => myIsCollection = value; }

      readonly bool myIsStruct;
      public bool IsStruct { get => myIsStruct; init => myIsStruct = value; }

      /// <summary>
      /// Only a trailing '?' counts, so a type such as Nullable&lt;int&gt; is not seen as nullable
      /// here.
      /// </summary>
      public bool IsNullableType => TypeName.EndsWith("?", StringComparison.Ordinal);
    }

#pragma warning restore CS0649

    /// <summary>
    /// Each subclass returns an expression in the target language that computes one message
    /// argument. CreateArgument wraps it as "(expr).Capitalize()" when capitalize="true" was set.
    /// </summary>
    protected abstract class FormatArgument
    {
      public bool Capitalize { get; init; }

      public string CreateArgument(HighlightingBase highlighting)
      {
        var s = CreateArgumentImpl(highlighting);
        return Capitalize ? $"({s}).Capitalize()" : s;
      }

      protected abstract string CreateArgumentImpl(HighlightingBase highlighting);
    }

    /// <summary>
    /// The argument text is pasted verbatim, so it must already be a valid expression in the target
    /// language.
    /// </summary>
    protected sealed class SimpleFormatArgument : FormatArgument
    {
      readonly string myArgument;

      public SimpleFormatArgument(string argument)
      {
        myArgument = argument;
      }

      protected override string CreateArgumentImpl(HighlightingBase highlighting) => myArgument;
    }

    /// <summary>
    /// Wraps the argument in a RichText styled for the given presentation part kind; F# throws
    /// NotSupportedException.
    /// </summary>
    protected sealed class RichTextPartArgument : FormatArgument
    {
      readonly string myArgument;
      readonly string myPartKind;

      public RichTextPartArgument(string argument,
                                  string partKind)
      {
        myArgument = argument;
        myPartKind = partKind;
      }

      protected override string CreateArgumentImpl(HighlightingBase highlighting) 
        => highlighting.myLanguageType switch
          {
            LanguageType.CSHARP => $"new RichText({myArgument}, JetBrains.MelbeTra.Psi.DeclaredElementPresenterTextStyles.Generic.GetStyle(JetBrains.MelbeTra.Psi.DeclaredElementPresentationPartKind.{myPartKind}))",
            LanguageType.VB     => $"New RichText({myArgument}, JetBrains.MelbeTra.Psi.DeclaredElementPresenterTextStyles.Generic.GetStyle(JetBrains.MelbeTra.Psi.DeclaredElementPresentationPartKind.{myPartKind}))",
            _                   => throw new NotSupportedException()
          };
    }

    /// <summary>
    /// Formats a declared element with the given presenter and the highlighting language
    /// expression; for a plain-string message ".Text" is appended to turn the result into a string.
    /// </summary>
    protected sealed class DeclaredElementPresenterArgument : FormatArgument
    {
      readonly string myElementArgument;
      readonly string myPresenterArgument;

      public DeclaredElementPresenterArgument(string elementArgument,
                                              string presenterArgument)
      {
        myElementArgument = elementArgument;
        myPresenterArgument = presenterArgument;
      }

      protected override string CreateArgumentImpl(HighlightingBase highlighting)
      {
        switch (highlighting.myLanguageType)
        {
          case LanguageType.CSHARP:
          case LanguageType.VB:
          {
            // ReadMessageArguments calls InitHighlightingLanguage for presenter arguments first,
            // so the language expression is set by the time this runs.
            var textPostfix = highlighting.myMessageIsRichText ? "" : ".Text";
            return $"JetBrains.MelbeTra.Psi.DeclaredElementPresenter.Format({highlighting.myRichHighlightingLanguageExpression}, {myPresenterArgument}, {myElementArgument}){textPostfix}";
          }
          default:
            throw new NotSupportedException();
        }
      }
    }

    /// <summary>
    /// Casts the argument to IExpressionType and takes its long or short presentation in the
    /// highlighting language, adding ".Text" for plain-string messages.
    /// </summary>
    protected sealed class TypePresenterArgument : FormatArgument
    {
      readonly string myTypeArgument;
      readonly bool myLongFormat;

      public TypePresenterArgument(string typeArgument, bool longFormat)
      {
        myTypeArgument = typeArgument;
        myLongFormat = longFormat;
      }

      protected override string CreateArgumentImpl(HighlightingBase highlighting)
      {
        switch (highlighting.myLanguageType)
        {
          case LanguageType.CSHARP:
          {
            var textPostfix = highlighting.myMessageIsRichText ? "" : ".Text";
            var method = myLongFormat ? "GetLongPresentation" : "GetShortPresentation";
            return $"((JetBrains.MelbeTra.Psi.IExpressionType){myTypeArgument}).{method}({highlighting.myRichHighlightingLanguageExpression}){textPostfix}";
          }
          case LanguageType.VB:
          {
            var textPostfix = highlighting.myMessageIsRichText ? "" : ".Text";
            var method = myLongFormat ? "GetLongPresentation" : "GetShortPresentation";
            return $"DirectCast({myTypeArgument}, JetBrains.MelbeTra.Psi.IExpressionType).{method}({highlighting.myRichHighlightingLanguageExpression}){textPostfix}";
          }
          default:
            throw new NotSupportedException();
        }
      }
    }

    /// <summary>
    /// Joins the items of a collection with a separator into one RichText or string. The factory is
    /// given "arg", so the item expression refers to the lambda parameter of the generated
    /// Aggregate call.
    /// </summary>
    protected sealed class AggregatedCollectionArgument : FormatArgument
    {
      readonly string myCollectionArgument;
      readonly string myAggregationSeparator;
      readonly Func<string, FormatArgument> myFormatArgumentFactory;

      public AggregatedCollectionArgument(string collectionSourceArgument, string aggregationSeparator, Func<string, FormatArgument> factory)
      {
        myCollectionArgument = collectionSourceArgument;
        myAggregationSeparator = aggregationSeparator;
        myFormatArgumentFactory = factory;
      }

      protected override string CreateArgumentImpl(HighlightingBase highlighting)
      {
        switch (highlighting.myLanguageType)
        {
          case LanguageType.CSHARP:
          {
            // Example: separator ", " over items a and b gives "a, b". A separator is appended
            // before an item only when the accumulator is already non-empty.
            var itemRepresentation = myFormatArgumentFactory("arg").CreateArgument(highlighting);
            if (highlighting.myMessageIsRichText)
            {
              return $"System.Linq.Enumerable.Aggregate({myCollectionArgument}, new RichText(), (rt, arg) => (rt.IsEmpty ? rt : rt.Append(\"{myAggregationSeparator}\")).Append({itemRepresentation}))";
            }
            // The plain-string form accumulates into a StringBuilder and ends with a result
            // selector that calls ToString().
            return $"System.Linq.Enumerable.Aggregate({myCollectionArgument}, new System.Text.StringBuilder(), (sb, arg) => (sb.Length == 0 ? sb : sb.Append(\"{myAggregationSeparator}\")).Append({itemRepresentation}),sb => sb.ToString())";
          }
          case LanguageType.VB:
          {
            var itemRepresentation = myFormatArgumentFactory("arg").CreateArgument(highlighting);
            if (highlighting.myMessageIsRichText)
            {
              return $"System.Linq.Enumerable.Aggregate({myCollectionArgument}, New RichText(), Function(rt, arg) If(rt.IsEmpty, rt, rt.Append(\"{myAggregationSeparator}\")).Append({itemRepresentation}))";
            }
            return $"System.Linq.Enumerable.Aggregate({myCollectionArgument}, New System.Text.StringBuilder(), Function (sb, arg) If(sb.Length = 0, sb, sb.Append(\"{myAggregationSeparator}\")).Append({itemRepresentation}),Function (sb) sb.ToString())";
          }
          default:
            throw new NotSupportedException();
        }
      }
    }

    /// <summary>
    /// Idempotent once a non-blank expression is set. The element's languageTypeExpression
    /// attribute comes before the file-wide default, and with neither present this throws.
    /// </summary>
    void InitHighlightingLanguage(XElement messageElement)
    {
      if (!string.IsNullOrWhiteSpace(myRichHighlightingLanguageExpression))
        return;

      var paramLanguageAttr = messageElement.Attribute("languageTypeExpression");
      myRichHighlightingLanguageExpression = paramLanguageAttr != null
        ? paramLanguageAttr.Value
        : myGenerator.DefaultHighlightingLanguageTypeExpression;

      if (myRichHighlightingLanguageExpression == null)
        throw new ArgumentException("<RichMessage> and <Argument presenter=\"\"> requires the highlighting PSI language to be specified. Use '<RichMessage languageTypeExpression=\"SomeParameter.Language\">' attribute or file-wide '<Errors defaultHighlightingLanguageTypeExpression=\"CSharpLanguage.Instance!\">'" +
          $" attribute. Line {((IXmlLineInfo) messageElement).LineNumber}");
    }
    
    /// <summary>
    /// Reads either a plain-text message with no child elements, which becomes one simple argument,
    /// or a list of Argument elements, each becoming one FormatArgument.
    /// </summary>
    void ReadMessageArguments(XElement messageElement)
    {
      // Rich-only attributes may not be combined with other attributes on the same Argument, apart
      // from capitalize and aggregate.
      void CheckRichArgumentAttribute(XAttribute attribute, XElement argumentElement)
      {
        if (!myMessageIsRichText)
          throw new ArgumentException("<Argument kind=\"\"> is only supported for <RichMessage>, " + $"line {((IXmlLineInfo) messageElement).LineNumber}");

        if (argumentElement.Attributes().Any(x => x != attribute && x.Name != "capitalize" && x.Name != "aggregate"))
          throw new ArgumentException($"<Argument> must not contain any other attributes except '{attribute.Name}' or 'capitalize', " +
                                      $"line {((IXmlLineInfo) argumentElement).LineNumber}");
      }
      
      // For a plain-text message the whole trimmed text is the single argument; whitespace-only
      // text falls through to the loop, which finds no Argument elements and adds nothing.
      if (!messageElement.Elements().Any())
      {
        var text = messageElement.Value.Trim();
        if (text.EndsWith(Environment.NewLine, StringComparison.Ordinal))
          text = text.Substring(0, text.Length - Environment.NewLine.Length);

        text = NormalizeNewlines(text);

        if (!string.IsNullOrWhiteSpace(text))
        {
          myMessageArguments.Add(new SimpleFormatArgument(text));
          return;
        }
      }

      // Each Argument is classified by its first matching attribute, in the order kind, presenter,
      // type; without any of them the text is used as is.
      foreach (var messageArgumentElement in messageElement.Elements("Argument"))
      {
        var text = messageArgumentElement.Value.Trim();
        if (text.EndsWith(Environment.NewLine, StringComparison.Ordinal))
          text = text.Substring(0, text.Length - Environment.NewLine.Length);

        text = NormalizeNewlines(text);

        // Only the exact value "true" enables capitalization.
        var capitalize = messageArgumentElement.Attribute("capitalize")?.Value is "true";
        var aggregationSeparator = messageArgumentElement.Attribute("aggregate")?.Value;

        // With an aggregate attribute, the per-item factory is wrapped in an
        // AggregatedCollectionArgument whose separator is that attribute value; otherwise the
        // factory is applied directly to the text.
        FormatArgument CreateFormatArgument(string source, Func<string, FormatArgument> factory)
          => aggregationSeparator == null ? factory(source) : new AggregatedCollectionArgument(source, aggregationSeparator, factory);

        var kindAttribute = messageArgumentElement.Attribute("kind");
        if (kindAttribute != null)
        {
          CheckRichArgumentAttribute(kindAttribute, messageArgumentElement);
          myMessageArguments.Add(CreateFormatArgument(text, arg => new RichTextPartArgument(arg, kindAttribute.Value) { Capitalize = capitalize }));
          continue;
        }

        var presenterAttribute = messageArgumentElement.Attribute("presenter");
        if (presenterAttribute != null)
        {
          // Rich messages already have a language expression, so only the attribute check is
          // needed; plain messages need the language expression set up here.
          if (myMessageIsRichText)
            CheckRichArgumentAttribute(presenterAttribute, messageArgumentElement);
          else
            InitHighlightingLanguage(messageElement);

          myMessageArguments.Add(CreateFormatArgument(text, arg => new DeclaredElementPresenterArgument(arg, NormalizeNewlines(presenterAttribute.Value)) { Capitalize = capitalize }));
          continue;
        }

        var formatAttribute = messageArgumentElement.Attribute("type");
        if (formatAttribute != null)
        {
          if (myMessageIsRichText)
            CheckRichArgumentAttribute(formatAttribute, messageArgumentElement);
          else
            InitHighlightingLanguage(messageElement);

          // Only "long" and "short" are valid; anything else throws with the attribute's line
          // number.
          var longFormat = formatAttribute.Value switch
                           {
                             "long" => true,
                             "short" => false,
                             _ => throw new ArgumentException($"<Argument type=\"\"> only supports 'short' or 'long' values, line {((IXmlLineInfo) formatAttribute).LineNumber}"),
                           };
          
          myMessageArguments.Add(CreateFormatArgument(text, arg => new TypePresenterArgument(arg, longFormat) { Capitalize = capitalize }));
          continue;
        }

        myMessageArguments.Add(CreateFormatArgument(text, arg => new SimpleFormatArgument(arg) { Capitalize = capitalize }));
      }
    }

    /// <summary>
    /// Derived classes can return false to skip quick-fix and cleanup registration in the
    /// constructor.
    /// </summary>
    protected virtual bool RegisterQuickfixes => true;

    /// <summary>
    /// Current indentation in spaces. C# and VB output starts two spaces in; Generate resets it to
    /// 0 for F#, and the VB and F# branches adjust it by hand around their blocks.
    /// </summary>
    int myOffset = 2;

    /// <summary>
    /// For C#, a line that is exactly "}" dedents before it is written and a line that is exactly
    /// "{" indents after it, so braces sit at the outer level and their contents two spaces deeper.
    /// Lines such as "{ get; }" do not count.
    /// </summary>
    protected void PrintLine(string line)
    {
      if (myLanguageType == LanguageType.CSHARP && line == "}")
      {
        System.Diagnostics.Debug.Assert(myOffset > 0);
        myOffset -= 2;
      }

      // Blank lines are written without indentation, so no trailing spaces appear.
      if (string.IsNullOrWhiteSpace(line))
      {
        myWriter.WriteLine();
      }
      else
      {
        for (int i = 0; i < myOffset; i++)
          myWriter.Write(' ');

        myWriter.WriteLine(line);
      }

      if (myLanguageType == LanguageType.CSHARP && line== "{")
      {
        myOffset += 2;
      }
    }

    // Fields

    protected readonly List<Parameter> myParameters = new List<Parameter>();
    /// <summary>
    /// Created only by the C# constructor generator when nullable checks are on, and never cleared.
    /// A null set means no parameter needs the null-forgiving "!".
    /// </summary>
    HashSet<Parameter> myNotNullParameters;
    /// <summary>
    /// "Kind" or "Kind,priority"; starts from the generator default and may be replaced by the
    /// Behaviour element.
    /// </summary>
    protected string myOverlapResolvePolicy;
    /// <summary>
    /// Set by Generate and written to by PrintLine, so no PrintLine call can happen before
    /// Generate.
    /// </summary>
    StreamWriter myWriter;

    [CanBeNull] readonly string myMessageResourceName;
    [CanBeNull] readonly string myMessageResourceType;

    /// <summary>
    /// Drives the whole emission in a fixed order. The header, body and footer steps all share
    /// myOffset, so a step that indents must undo it before the next one runs.
    /// </summary>
    public void Generate([NotNull] StreamWriter writer)
    {
      myWriter = writer;

      switch (myLanguageType)
      {
        case LanguageType.CSHARP:
          PrintLine("#region " + Name);
          PrintLine("");
          break;
        case LanguageType.VB:
          PrintLine("#Region \"" + Name + "\"");
          PrintLine("");
          break;
        case LanguageType.FSHARP:
          // F# has no region markers and its top-level lines start at column zero.
          myOffset = 0;
          break;
      }

      GenerateAttributes();

      GenerateClassHeader();
      GenerateClassBody();
      GenerateClassFooter();

      switch (myLanguageType)
      {
        case LanguageType.CSHARP:
          PrintLine("");
          PrintLine("#endregion");
          break;
        case LanguageType.VB:
          PrintLine("");
          PrintLine("#End Region");
          break;
      }
    }

    /// <summary>
    /// F# needs no closing line; the type ends with its indentation.
    /// </summary>
    void GenerateClassFooter()
    {
      switch (myLanguageType)
      {
        case LanguageType.CSHARP:
          PrintLine("}");
          break;
        case LanguageType.VB:
          PrintLine("End Class");
          break;
      }
    }

    /// <summary>
    /// Writes the severity attribute above the class; F# also writes the constants and class
    /// modifiers here, since it declares them before the type.
    /// </summary>
    protected virtual void GenerateAttributes()
    {
      // External severities also count, so either kind produces a configurable-severity attribute
      // that refers to HIGHLIGHTING_ID.
      bool hasConfigurableSeverity = (myConfigurableSeverity ?? myExternalConfigurableSeverity) != null;
      
      if (myLanguageType == LanguageType.CSHARP)
      {
        var str = new StringBuilder();
        if (hasConfigurableSeverity)
        {
          str.Append("[ConfigurableSeverityHighlighting(HIGHLIGHTING_ID, \""+myConfigurableSeverityLanguage+"\"");
        }
        else
        {
          str.Append("[StaticSeverityHighlighting(Severity." + DefaultSeverity);
          str.Append(", typeof(" + myStaticGroup + ")");
        }

        if (myConfigurableSeverityLanguage != null)
          str.Append(", Languages = \"" + myConfigurableSeverityLanguage + "\"");
        if (myOverriddenQualifiedAttributeId != null)
          str.Append(", AttributeId = " + myOverriddenQualifiedAttributeId);
        else if (myOverriddenAttributeId != null)
          str.Append(", AttributeId = AnalysisHighlightingAttributeIds." + myOverriddenAttributeId);

        // Example: policy "K,5" gives "OverlapResolve = OverlapResolveKind.K,
        // OverloadResolvePriority = 5". A comma at index 0 is not treated as introducing a
        // priority.
        str.Append(", OverlapResolve = OverlapResolveKind." + myOverlapResolvePolicy.Split(new char[] { ',' })[0]);
        if (myOverlapResolvePolicy.IndexOf(',') > 0)
          str.Append(", OverloadResolvePriority = " + myOverlapResolvePolicy.Split(new char[] { ',' })[1]);

        // With a custom builder no tooltip format string is declared; a resource name takes
        // precedence over a literal value.
        if (!myHasCustomMessageBuilder)
        {
          if (myMessageResourceName != null)
            str.Append($", ToolTipFormatStringResourceType = typeof({myMessageResourceType}), ToolTipFormatStringResourceName = nameof({myMessageResourceType}.{myMessageResourceName})");
          else if (myMessageValue != null)
            str.Append(", ToolTipFormatString = MESSAGE");
        }

        // Compiler ids appear in the attribute only for static severities; configurable ones carry
        // them in their registered severity instead.
        if (!hasConfigurableSeverity && !string.IsNullOrWhiteSpace(CompilerIds))
          str.Append(", CompilerId = \"" + CompilerIds + "\"");

        str.Append(")]");

        PrintLine(str.ToString());
      }
      else if (myLanguageType == LanguageType.VB)
      {
        var str = new StringBuilder();
        if (hasConfigurableSeverity)
        {
          str.Append("<ConfigurableSeverityHighlighting(" + Name + ".HIGHLIGHTING_ID, \"" + myConfigurableSeverityLanguage + "\"");
        }
        else
        {
          str.Append("<StaticSeverityHighlighting(Severity." + DefaultSeverity);
          str.Append(", GetType(" + myStaticGroup + ")");
        }

        if (myConfigurableSeverityLanguage != null)
          str.Append(", Languages := \"" + myConfigurableSeverityLanguage + "\"");
        if (myOverriddenQualifiedAttributeId != null)
          str.Append(", AttributeId := " + myOverriddenQualifiedAttributeId);
        else if (myOverriddenAttributeId != null)
          str.Append(", AttributeId := AnalysisHighlightingAttributeIds." + myOverriddenAttributeId);

        str.Append(", OverlapResolve := OverlapResolveKind." + myOverlapResolvePolicy.Split(new char[] { ',' })[0]);
        if (myOverlapResolvePolicy.IndexOf(',') > 0)
          str.Append(", OverloadResolvePriority := " + myOverlapResolvePolicy.Split(new char[] { ',' })[1]);

        str.Append(")>");

        PrintLine(str.ToString());
      }
      else if (myLanguageType == LanguageType.FSHARP)
      {
        GenerateFSharpConstants();

        PrintLine("[<AllowNullLiteral>]");
        if (myIsSealed)
          PrintLine("[<Sealed>]");

        // Width of "[<" plus the opening parenthesis, to which the attribute name length is added:
        // 3 + 26 = 29 spaces for StaticSeverityHighlighting and 3 + 32 = 35 for
        // ConfigurableSeverityHighlighting, so the continuation line starts under the first
        // argument.
        int left = "[<(".Length;

        var sb = new StringBuilder();
        if (hasConfigurableSeverity)
        {
          sb.Append("[<ConfigurableSeverityHighlighting(" + Name + "HighlightingId");
          left += "ConfigurableSeverityHighlighting".Length;
        }
        else
        {
          sb.Append("[<StaticSeverityHighlighting(Severity." + DefaultSeverity);
          sb.AppendFormat(", typeof<{0}>", myStaticGroup);
          left += "StaticSeverityHighlighting".Length;
        }

        if (myConfigurableSeverityLanguage != null)
          sb.Append(", Languages = \"" + myConfigurableSeverityLanguage + "\"");
        if (myOverriddenQualifiedAttributeId != null)
          sb.Append(", AttributeId = " + myOverriddenQualifiedAttributeId);
        else if (myOverriddenAttributeId != null)
          sb.Append(", AttributeId = AnalysisHighlightingAttributeIds." + myOverriddenAttributeId);
        // The attribute is split over two lines and the second is padded to line up with the first
        // argument.
        sb.AppendLine(",");
        sb.Append(new string(' ', left) + "OverlapResolve = OverlapResolveKind." + myOverlapResolvePolicy.Split(',')[0]);
        if (myOverlapResolvePolicy.IndexOf(',') > 0)
          sb.Append(", OverloadResolvePriority = " + myOverlapResolvePolicy.Split(new char[] { ',' })[1]);

        if (myMessageResourceName != null)
          sb.Append($", ToolTipFormatStringResourceType = typeof<{myMessageResourceType}>, ToolTipFormatStringResourceName = nameof({myMessageResourceType}.{myMessageResourceName})");
        else if (myMessageValue != null)
          sb.Append(", ToolTipFormatString = " + Name + "Message");
        sb.Append(")>]");

        PrintLine(sb.ToString());
      }
    }

    /// <summary>
    /// F# needs the message and the highlighting id as top-level let bindings before the type. A
    /// literal message is only emitted when the tooltip is static or built from the format string,
    /// and a resource message becomes a plain let binding, since it is not a compile-time constant.
    /// </summary>
    void GenerateFSharpConstants()
    {
      PrintLine("");
      if (myMessageResourceName == null)
      {
        if (!HasNonStaticMessage || CanProvideFormattingArguments)
          PrintLine("let [<Literal>] " + Name + "Message = \"" + myMessageValue + "\"");
      }
      else
        PrintLine($"let {Name}Message = {myMessageResourceType}.{myMessageResourceName}");
        
      GenerateHighlightingConstant();
      PrintLine("");
    }

    protected bool ForkTranslation { get; }

    /// <summary>
    /// C# lists all base types on one line, VB writes one Inherits and several Implements lines,
    /// and F# writes a primary constructor.
    /// </summary>
    protected virtual void GenerateClassHeader()
    {
      if (myLanguageType == LanguageType.CSHARP)
      {
        var messageInterface = myMessageIsRichText ? "IRichTextToolTipHighlighting" : "IHighlighting";

        // The base class must come first in a C# base list, so the message interface follows it
        // and the optional interfaces are appended in a fixed order.
        var baseTypesList = BaseClass != null
          ? BaseClass + ", " + messageInterface
          : messageInterface;
        if (myGenerator.BaseInterfaces != null)
          baseTypesList += ", " + myGenerator.BaseInterfaces;
        if (myBaseInterfaces != null)
          baseTypesList += ", " + myBaseInterfaces;
        if (myNavigationOffset != null)
          baseTypesList += ", IHighlightingWithNavigationOffset";
        if (myCodeStyleRule != null)
          baseTypesList += ", ICodeStyleHighlighting";
        if (myIsSuppressedInTests != null)
          baseTypesList += ", IHighlightingTestBehaviour";
        if (myIncludeStatistics)
          baseTypesList += ", IHighlightingWithFeatureStatisticsKey";
        if (mySecondaryRanges != null)
          baseTypesList += ", IHighlightingWithSecondaryRanges";
        if (myCustomDisableRange != null)
          baseTypesList += ", IHighlightingWithCustomDisableRange";
        if (CanProvideFormattingArguments)
          baseTypesList += ", IHighlightingWithFormatArguments";
        if (ForkTranslation)
          baseTypesList += ", ISupportsContentModelForkTranslation";
        if (myGenerateHighlightingPointer != GenerateHighlightingPointerKind.None)
          baseTypesList += ", ISupportsHighlightingPointer";
        if (myAnalyzerId != null)
          baseTypesList += ", ICustomAnalyzerIdHighlighting";

        PrintLine("public " + (myIsSealed ? "sealed " : "") + "partial class " + Name + " : " + baseTypesList);
        PrintLine("{");
      }
      else if (myLanguageType == LanguageType.VB)
      {
        // VB keeps its Inherits and Implements lines indented by two spaces by hand, since
        // PrintLine only tracks C# braces.
        PrintLine("Public " + (myIsSealed ? "NotInheritable " : "") + "Partial Class " + Name);
        if (BaseClass != null)
          PrintLine("  Inherits " + BaseClass);

        var messageInterface = myMessageIsRichText ? "IRichTextToolTipHighlighting" : "IHighlighting";
        PrintLine("  Implements " + messageInterface);

        if (myGenerator.BaseInterfaces != null)
          foreach (var interfaceName in myGenerator.BaseInterfaces.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            PrintLine("  Implements " + interfaceName);
        if (myNavigationOffset != null)
          PrintLine("  Implements IHighlightingWithNavigationOffset");
        if (myIsSuppressedInTests != null)
          PrintLine("  Implements IHighlightingTestBehaviour");
        if (myIncludeStatistics)
          PrintLine("  Implements IHighlightingWithFeatureStatisticsKey");
        if (mySecondaryRanges != null)
          PrintLine("  Implements IHighlightingWithSecondaryRanges");
        if (ForkTranslation)
          PrintLine("  Implements ISupportsContentModelForkTranslation");
      }
      else if (myLanguageType == LanguageType.FSHARP)
      {
        // Example: parameters "a" of "int" and "b" of "string" give "type Name(a: int, b: string)
        // =".
        var parameters = "";
        for (int i = 0; i < myParameters.Count; i++)
        {
          if (i > 0)
            parameters += ", ";

          parameters += myParameters[i].ParameterName + ": " + myParameters[i].TypeName;
        }
        PrintLine("type " + Name + "(" + parameters + ") =");
        // Indents the F# type body by four spaces; GenerateClassBody takes this back at its end.
        myOffset += 4;

        if (BaseClass != null)
          PrintLine("inherit " + BaseClass + "()");
      }
    }

    /// <summary>
    /// The member steps run in a fixed order; GenerateConstructor must come before
    /// GenerateInterfaceMembersImplementation because the fork and pointer code read
    /// myNotNullParameters.
    /// </summary>
    protected virtual void GenerateClassBody()
    {
      if (myLanguageType == LanguageType.VB)
        myOffset += 2;

      GenerateConstants();
      GenerateFields();
      GenerateConstructor();
      GenerateParameterGetters();
      GenerateInterfaceMembersImplementation();
      GenerateCustomCode();
      GenerateIsValid();
      GenerateGetRelatedCodeStyleRule();
      GenerateSettings();

      if (myLanguageType == LanguageType.VB)
        myOffset -= 2;
      else if (myLanguageType == LanguageType.FSHARP)
        myOffset -= 4;
    }

    /// <summary>
    /// MESSAGE is const for a literal and readonly for a resource lookup, which is not a
    /// compile-time constant; non-sealed classes get a protected MESSAGE so derived classes can
    /// reach it.
    /// </summary>
    void GenerateConstants()
    {
      var constantWritten = false;

      if (myLanguageType == LanguageType.CSHARP)
      {
        var modifier = myIsSealed ? "private" : "protected";
        if (myMessageResourceName != null)
        {
          PrintLine($"{modifier} readonly string MESSAGE = {myMessageResourceType}.{myMessageResourceName};");
          constantWritten = true;
        }
        else if (myMessageValue != null)
        {
          PrintLine($"{modifier} const string MESSAGE = \"{myMessageValue}\";");
          constantWritten = true;
        }
      }
      else if (myLanguageType == LanguageType.VB)
      {
        var modifier = myIsSealed ? "Private" : "Protected";
        PrintLine("");
        if (myMessageResourceName != null)
          PrintLine($"{modifier} ReadOnly MESSAGE as String = {myMessageResourceType}.{myMessageResourceName}");
        else if (myMessageValue != null)
          PrintLine($"{modifier} Const MESSAGE as String = \"{myMessageValue}\"");
      }
      
      // F# has already written its constants in GenerateFSharpConstants, called from
      // GenerateAttributes.
      if (myLanguageType == LanguageType.FSHARP)
        return;

      // The call stands on the left of || so it runs even when a message constant was already
      // written.
      constantWritten = GenerateHighlightingConstant() || constantWritten;

      if (constantWritten)
        PrintLine("");
    }

    /// <summary>
    /// Returns whether a HIGHLIGHTING_ID line was printed; nothing is printed for static
    /// severities.
    /// </summary>
    protected bool GenerateHighlightingConstant()
    {
      string? severity = GetSeverityValue();

      if (severity != null)
      {
        switch (myLanguageType)
        {
          case LanguageType.CSHARP:
            PrintLine("public const string HIGHLIGHTING_ID = " + severity + ";");
            return true;
          case LanguageType.VB:
            PrintLine("Public Const HIGHLIGHTING_ID as String = " + severity);
            return true;
          case LanguageType.FSHARP:
            PrintLine("let [<Literal>] " + Name + "HighlightingId = " + severity);
            return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Example: configurableSeverity "Foo" gives the literal "\"Foo\""; an external severity is
    /// returned as written, so it must already be an expression.
    /// </summary>
    public string? GetSeverityValue()
    {
      string? severity = null;
      
      if (myConfigurableSeverity != null)
        severity = "\"" + myConfigurableSeverity + "\"";
      else if (myExternalConfigurableSeverity != null)
        severity = myExternalConfigurableSeverity;

      return severity;
    }

    /// <summary>
    /// C# relies on auto-properties, so it writes no fields; VB stores each parameter in a readonly
    /// field; F# uses let bindings inside the type.
    /// </summary>
    void GenerateFields()
    {
      if (myLanguageType == LanguageType.CSHARP)
      {
      }
      else if (myLanguageType == LanguageType.VB)
      {
        foreach (var p in myParameters)
          PrintLine($"Private ReadOnly {p.FieldName} As {p.TypeName}");

        if (HasNonStaticMessage)
          PrintLine("Private ReadOnly myMessage As " + (myMessageIsRichText ? "RichText" : "String") + " = Nothing");
        if (myNavigationOffset != null)
          PrintLine("Private ReadOnly myNavigationOffset As Integer");

        // The blank separator line is written only if at least one field line was printed above.
        if (myParameters.Count > 0 || HasNonStaticMessage || myNavigationOffset != null )
          PrintLine("");
      }
      else if (myLanguageType == LanguageType.FSHARP)
      {
        // Computed once at construction relative to the start of the range, matching the C# and VB
        // constructors.
        if (myNavigationOffset != null)
          PrintLine("let navigationOffset = (" + myNavigationOffset + ") - CalculateRange().TextRange.StartOffset");

        if (!HasNonStaticMessage)
          return;

        if (myMessagePreCreationCode != null)
          PrintLine(myMessagePreCreationCode);

        if (CanProvideFormattingArguments || myMessageArguments.Count != 1)
        {
          string str = myMessageArguments.Aggregate($"let tooltip = String.Format({Name}Message", (current, messageArgument)
                                                      => current + ", " + messageArgument.CreateArgument(this));
          str += ")";
          PrintLine(str);
          PrintLine("");
        }
      }
    }
    /// <summary>
    /// True only for parameters marked isCollection whose type yields an element type; the element
    /// type is returned through the out parameter.
    /// </summary>
    bool IsOfGenericCollectionType(in Parameter parameter, [NotNullWhen(true)] out string? collectionElement)
    {
      if (parameter.IsCollection && GetCollectionElement(parameter.TypeName) is var elementType && elementType != null)
      {
        collectionElement = elementType;
        return true;
      }

      collectionElement = null;
      return false;
    }
    
    /// <summary>
    /// Example: "List&lt;IFoo&gt;" gives "IFoo" and "IBar[]" gives "IBar". A '&lt;' or '[' at
    /// position 0 is not accepted, and a type with neither gives null.
    /// </summary>
    string GetCollectionElement(string collectionTypeName)
    {
      int genericStartPos = collectionTypeName.IndexOf("<", StringComparison.Ordinal);
      if (genericStartPos > 0)
      {
        int genericEndPos = collectionTypeName.IndexOf(">", StringComparison.Ordinal);
        if (genericEndPos > 0)
        {
          var start = genericStartPos + "<".Length;
          var length = genericEndPos - start;
          return collectionTypeName.Substring(start, length);
        }
      }

      var arrayPos = collectionTypeName.LastIndexOf("[", StringComparison.Ordinal);
      if (arrayPos > 0)
      {
        return collectionTypeName.Substring(0, arrayPos);
      }

      return null;
    }

    #region Constructor and arguments of it
    /// <summary>
    /// Example: "bool?" loses its '?' and matches "bool", so its IsValid check is skipped.
    /// </summary>
    static bool IsSkipIsValidTypeInCSharp(string typeName)
    {
      if (typeName.EndsWith("?", StringComparison.Ordinal))
        typeName = typeName.Substring(0, typeName.Length - 1);
      return ourSkipIsValidTypesCSharp.Contains(typeName);
    }

    /// <summary>
    /// Writes the constructor, which assigns the properties, checks nullability under an assertion
    /// symbol, sets NavigationOffset and builds the tooltip; F# needs none, since its primary
    /// constructor comes from the header.
    /// </summary>
    protected virtual void GenerateConstructor()
    {
      if (myLanguageType == LanguageType.CSHARP)
      {
        var paramString = string.Empty;
        for (var i = 0; i < myParameters.Count; i++)
        {
          if (i > 0) paramString += ", ";
          var parameter = myParameters[i];
          paramString += parameter.TypeName + " " + parameter.ParameterName;
          if (parameter.DefaultValue != null)
            paramString += " = " + parameter.DefaultValue;
        }

        PrintLine("public " + Name + "(" + paramString + ")");
        PrintLine("{");
        // With nullable checks on, every reference-typed parameter that is not marked nullable
        // gets a runtime null report inside #if; declaring such a parameter with a "null" default
        // throws at generation time.
        if (myGenerator.NullableEnable)
        {
          PrintLine("#if JET_MODE_ASSERT");
          foreach (var param in myParameters)
          {
            if (!param.IsStruct && !ourStructTypesCSharp.Contains(param.TypeName) && !param.IsNullableType)
            {
              var defaultValue = param.DefaultValue;
              if (defaultValue != null && defaultValue.Trim() == "null")
                throw new ArgumentException($"Null default parameter value for non-nullable parameter '{param.ParameterName}' of highlighting '{Name}'");
              if (myNotNullParameters == null)  
                myNotNullParameters = new();
              myNotNullParameters.Add(param);
              PrintLine($"if ({param.ParameterName} is null) JetBrains.Util.Logging.Logger.Fail(\"[HighlightingNullabilityViolation] {Name}.{param.ParameterName} is null\");");
            }
          }

          PrintLine("#endif");
        }

        foreach (var param in myParameters)
        {
          // "this." is needed when the parameter name equals the property name, e.g. parameter
          // "Range" gives "this.Range = Range;".
          var thisString = param.ParameterName == param.PropertyName ? "this." : null;
          // Parameters recorded as not-null get "!" so the nullable analysis accepts the
          // assignment to a non-nullable property.
          var notNullBang = myNotNullParameters != null && myNotNullParameters.Contains(param) ? "!" : null;
          PrintLine($"{thisString}{param.PropertyName} = {param.ParameterName}{notNullBang};");
        }

        // This comes after the property assignments because the range expression may read them
        // through CalculateRange.
        if (myNavigationOffset != null)
          PrintLine("NavigationOffset = (" + myNavigationOffset + ") - CalculateRange().TextRange.StartOffset;");

        if (HasNonStaticMessage)
        {
          if (myMessagePreCreationCode != null)
            PrintLine(myMessagePreCreationCode);

          // Three ways to build the message: a custom builder call, the single argument used
          // directly, or a Format call on MESSAGE with the arguments held in locals.
          var messageString = new StringBuilder();
          var isOneArgument = myMessageArguments.Count == 1;

          if (myHasCustomMessageBuilder)
          {
            if (myCustomMessageBuilderIsPartial)
              messageString.Append(myRichHighlightingLanguageExpression != null ? "BuildMessageText(" + myRichHighlightingLanguageExpression + ")" : "BuildMessageText()");
            else
              messageString.Append("BuildTooltip()");
          }
          else if (myMessageValue == null && myMessageResourceName == null && myMessageArguments.Count == 1)
            messageString.Append(myMessageArguments[0].CreateArgument(this));
          else
          {
            // With several exposed arguments, the locals are collected into a __formatArguments
            // array that feeds both the Format call and FormatArguments. With a single one,
            // __formatArgument is passed directly.
            var directFormatArgument = CanProvideFormattingArguments && !isOneArgument;

            messageString.Append(myMessageIsRichText ? "RichText.Format(MESSAGE" : "string.Format(MESSAGE");

            var i = 0;
            foreach (var argument in myMessageArguments)
            {
              // A single argument's local is named without an index, which the
              // TrivializeFormatArgument line below depends on.
              var localVariableName = isOneArgument ? "__formatArgument" : $"__formatArgument{i}";

              if (!directFormatArgument)
                messageString.Append(", " + localVariableName);
              PrintLine("var " + localVariableName + " = " + argument.CreateArgument(this) + ";");
              i++;
            }

            if (directFormatArgument)
            {
              var elementType = myGenerator.NullableEnable ? "object?" : "object";
              var arguments = string.Join(", ", Enumerable.Range(0, myMessageArguments.Count).Select(index => $"__formatArgument{index}"));
              PrintLine("var __formatArguments = new " + elementType + "[] { " + arguments + " };");

              messageString.Append(", __formatArguments");
            }

            messageString.Append(')');
          }

          var highlightingPropertyName = myMessageIsRichText ? "RichToolTip" : "ToolTip";
          PrintLine($"{highlightingPropertyName} = {messageString};");

          if (CanProvideFormattingArguments)
          {
            PrintLine(isOneArgument
              ? "FormatArguments = JetBrains.MelbeTra.Feature.Services.Daemon.HighlightingToolTipHelper.TrivializeFormatArgument(__formatArgument);"
              : "FormatArguments = JetBrains.MelbeTra.Feature.Services.Daemon.HighlightingToolTipHelper.TrivializeFormatArguments(__formatArguments);");
          }
        }

        PrintLine("}");
      }
      else if (myLanguageType == LanguageType.VB)
      {
        // The VB constructor has no optional parameters and assigns the fields before the message
        // is built; the extra indentation covers the lines that follow.
        var paramString = string.Empty;
        for (var i = 0; i < myParameters.Count; i++)
        {
          if (i > 0) paramString += ", ";
          paramString += myParameters[i].ParameterName + " As " + myParameters[i].TypeName;
        }

        PrintLine("Public Sub New(" + paramString + ")");
        foreach (var p in myParameters)
          PrintLine("  " + p.FieldName + " = " + p.ParameterName);
        myOffset += 2;

        if (myNavigationOffset != null)
          PrintLine("myNavigationOffset = (" + myNavigationOffset + ") - CalculateRange().TextRange.StartOffset");

        if (HasNonStaticMessage)
        {
          if (myMessagePreCreationCode != null)
            PrintLine(myMessagePreCreationCode);

          var line = "myMessage = " + (myMessageIsRichText ? "RichText.Format" : "String.Format") + "(MESSAGE, ";
          for (int argumentCount = myMessageArguments.Count, i = 0; i < argumentCount; i++)
          {
            var arg = myMessageArguments[i].CreateArgument(this);
            // An argument that starts with a line break gets a "_ " line continuation so the VB
            // statement continues onto the next line.
            if (arg.TrimStart(' ').StartsWith(Environment.NewLine))
              line += "_ ";
            line += arg;

            if (i != argumentCount - 1)
              line += ", ";
          }
          line += ")";

          PrintLine(line);
        }

        myOffset -= 2;
        PrintLine("End Sub");
      }
      else if (myLanguageType == LanguageType.FSHARP)
      {
        // F# returns before the trailing blank line, as it writes no constructor.
        return;
      }

      PrintLine("");
    }
    #endregion

    /// <summary>
    /// C# and F# expose each parameter as a read-only property named by PropertyName; VB wraps the
    /// backing field in an explicit property block.
    /// </summary>
    void GenerateParameterGetters()
    {
      if (myLanguageType == LanguageType.CSHARP)
      {
        foreach (var cur in myParameters)
          PrintLine("public " + cur.TypeName + " " + cur.PropertyName + " { get; }");

        if (myParameters.Count > 0)
          PrintLine("");
      }
      else if (myLanguageType == LanguageType.VB)
      {
        foreach (var p in myParameters)
        {
          PrintLine("Public ReadOnly Property " + p.PropertyName + " As " + p.TypeName);
          PrintLine("  Get");
          PrintLine("    Return " + p.FieldName);
          PrintLine("  End Get");
          PrintLine("End Property");
          PrintLine("");
        }
      }
      else if (myLanguageType == LanguageType.FSHARP)
      {
        foreach (var cur in myParameters)
          PrintLine("member x." + cur.PropertyName + " = " + cur.ParameterName);
      }
    }

    /// <summary>
    /// Writes the tooltip, range, secondary-range, disable-range, tree-range and other optional
    /// members, then the fork-translation and pointer members for C#. The F# branch also writes
    /// IsValid inside its IHighlighting block.
    /// </summary>
    void GenerateInterfaceMembersImplementation()
    {
      if (myLanguageType == LanguageType.CSHARP)
      {
        // A base class whose name starts with this prefix declares the tooltip and range members
        // itself, so the generated ones must be overrides.
        var memberModifier = BaseClass != null && BaseClass.StartsWith("CppHighlightingBase") ? "public override " : "public ";

        if (HasNonStaticMessage)
        {
          // A rich message stores RichToolTip and derives the plain ToolTip from its Text; a
          // static message turns MESSAGE into the tooltip with NON_LOCALIZABLE().
          if (myMessageIsRichText)
          {
            PrintLine("public /*Localized*/ RichText RichToolTip { get; }");
            PrintLine($"{memberModifier}/*Localized*/ string ToolTip => RichToolTip.Text;");
          }
          else
            PrintLine($"{memberModifier}/*Localized*/ string ToolTip {{ get; }}");
        }
        else
          PrintLine($"{memberModifier}/*Localized*/ string ToolTip => MESSAGE.NON_LOCALIZABLE();");

        PrintLine($"{memberModifier}/*Localized*/ string ErrorStripeToolTip => ToolTip;");

        if (CanProvideFormattingArguments)
        {
          var valueType = myGenerator.NullableEnable ? "object?" : "object";
          PrintLine($"public {valueType} FormatArguments {{ get; }}");
        }

        if (HasNonStaticMessage && myMessageIsRichText)
        {
          var returnType = myGenerator.NullableEnable ? "RichTextBlock?" : "RichTextBlock";
          PrintLine("");
          PrintLine("public " + returnType + " TryGetTooltip(JetBrains.TextControl.DocumentMarkup.HighlighterTooltipKind where)");
          PrintLine("{");
          PrintLine($"return JetBrains.MelbeTra.Feature.Services.Daemon.HighlightingToolTipHelper.CreateRichTextBlock(RichToolTip, {myRichHighlightingLanguageExpression}, where);");
          PrintLine("}");
        }

        if (myHasCustomMessageBuilder && myCustomMessageBuilderIsPartial)
        {
          if (myMessageIsRichText)
            PrintLine(
              myRichHighlightingLanguageExpression != null
                ? "private partial RichText BuildMessageText(JetBrains.MelbeTra.Psi.PsiLanguageType language);"
                : "private partial RichText BuildMessageText();");
          else
            PrintLine("private partial string BuildMessageText();");
        }

        if (myNavigationOffset != null)
          PrintLine("public int NavigationOffset { get; }");
        
        if (myAnalyzerId != null)
        {
          // Example: analyzerId "A; B;" gives ["A","B"]; empty entries are dropped and each id is
          // trimmed before quoting.
          var analyzerIds = string.Join(",", myAnalyzerId.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(id => $"\"{id.Trim()}\""));
          PrintLine($"public string[] AnalyzerId {{ get; }} = [{analyzerIds}];");
        }

        if (myIsSuppressedInTests != null)
        {
          var value = myIsSuppressedInTests.Value ? "true" : "false";
          PrintLine("public bool IsSuppressed => " + value + ";");
        }

        if (myIncludeStatistics)
          PrintLine("int? IHighlightingWithFeatureStatisticsKey.GetStatisticsKey() => StatisticsKey;");
        
        PrintLine("");

        // A partial custom builder gets a partial declaration; a non-partial one gets nothing,
        // leaving CalculateRange to hand-written code in the partial class.
        if (myHasCustomRangeBuilder)
        {
          if (myCustomRangeBuilderIsPartial)
            PrintLine("public partial DocumentRange CalculateRange();");
        }
        else if (myRange != null || BaseClass == null)
        {
          PrintLine($"{memberModifier}DocumentRange CalculateRange()");
          PrintLine("{");
          if (myRange != null)
            PrintLine("return " + myRange + ";");
          else
            PrintLine("throw new System.InvalidOperationException();");
          PrintLine("}");
          PrintLine("");
        }

        if (mySecondaryRanges != null)
        {
          PrintLine("public System.Collections.Generic.IEnumerable<DocumentRange> CalculateSecondaryRanges()");
          PrintLine("{");
          PrintLine("return " + mySecondaryRanges + ";");
          PrintLine("}");
          PrintLine("");

          // With a fixed attribute id the property is computed; otherwise it is an init-only
          // property that callers may set.
          if (mySecondaryRangesAttributeID != null)
          {
            PrintLine($"public string OverridenSecondaryAttributeId => AnalysisHighlightingAttributeIds.{mySecondaryRangesAttributeID};");
          }
          else
          {
            var questionToken = myGenerator.NullableEnable ? "?" : "";
            PrintLine($"public string{questionToken} OverridenSecondaryAttributeId {{ get; init; }}");
          }

          PrintLine("");
        }

        if (myCustomDisableRange != null)
        {
          PrintLine("public DocumentRange GetDisableRange()");
          PrintLine("{");
          PrintLine("return " + myCustomDisableRange + ";");
          PrintLine("}");
          PrintLine("");
        }

        if (myTreeRange != null)
        {
          PrintLine("public override ITreeRange CalculateTreeRange()");
          PrintLine("{");
          PrintLine("return " + myTreeRange + ";");
          PrintLine("}");
          PrintLine("");
        }

        if (myMSVCCode != null)
        {
          PrintLine($"public override int? MSVCCode => {myMSVCCode};");
          PrintLine("");
        }
        
        if (ForkTranslation)
          GenerateCSharpForkTranslation();

        if (myGenerateHighlightingPointer != GenerateHighlightingPointerKind.None)
          GenerateCSharpPointerCode();
        
        return;
      }
      else if (myLanguageType == LanguageType.VB)
      {
        PrintLine("' Localized");
        PrintLine("Public ReadOnly Property ToolTip As String Implements IHighlighting.ToolTip");
        PrintLine("  Get");
        PrintLine("    Return " + (HasNonStaticMessage ? (myMessageIsRichText ? "myMessage.Text" : "myMessage") : "MESSAGE.NON_LOCALIZABLE()"));
        PrintLine("  End Get");
        PrintLine("End Property");
        PrintLine("");

        PrintLine("' Localized");
        PrintLine("Public ReadOnly Property ErrorStripeToolTip As String Implements IHighlighting.ErrorStripeToolTip");
        PrintLine("  Get");
        PrintLine("    Return ToolTip");
        PrintLine("  End Get");
        PrintLine("End Property");
        PrintLine("");

        if (HasNonStaticMessage && myMessageIsRichText)
        {
          PrintLine("");
          PrintLine(
            "Public Function TryGetTooltip(where As JetBrains.TextControl.DocumentMarkup.HighlighterTooltipKind) As RichTextBlock Implements IRichTextToolTipHighlighting.TryGetTooltip");
          PrintLine($"Return JetBrains.MelbeTra.Feature.Services.Daemon.HighlightingToolTipHelper.CreateRichTextBlock(myMessage, {myRichHighlightingLanguageExpression}, where)");
          PrintLine("End Function");
        }

        if (myNavigationOffset != null)
        {
          PrintLine("Public ReadOnly Property NavigationOffset As Integer Implements IHighlightingWithNavigationOffset.NavigationOffset");
          PrintLine("  Get");
          PrintLine("    Return myNavigationOffset");
          PrintLine("  End Get");
          PrintLine("End Property");
          PrintLine("");
        }

        if (myIsSuppressedInTests != null)
        {
          PrintLine("Public ReadOnly Property IsSuppressed As Boolean Implements IHighlightingTestBehaviour.IsSuppressed");
          PrintLine("  Get");
          PrintLine("    Return " + (myIsSuppressedInTests.Value ? "True" : "False"));
          PrintLine("  End Get");
          PrintLine("End Property");
          PrintLine("");
        }

        if (myIncludeStatistics)
        {
          PrintLine("Public Function GetStatisticsKey() As Integer? Implements IHighlightingWithFeatureStatisticsKey.GetStatisticsKey");
          PrintLine("  Return StatisticsKey");
          PrintLine("End Function");
          PrintLine("");
        }

        if (myRange != null || BaseClass == null)
        {
          var overrides = BaseClass != null ? "Overrides" : null;
          PrintLine("Public " + overrides + " Function CalculateRange() As DocumentRange Implements IHighlighting.CalculateRange");
          if (myRange != null)
            PrintLine("  Return " + myRange);
          else
            PrintLine("  Throw New System.InvalidOperationException()");
          PrintLine("End Function");
          PrintLine("");
        }

        if (mySecondaryRanges != null)
        {
          PrintLine("Public Function CalculateSecondaryRange() As System.Collections.Generic.IEnumerable(Of DocumentRange) Implements IHighlightingWithSecondaryRanges.CalculateSecondaryRanges");
          PrintLine("  Return " + mySecondaryRanges);
          PrintLine("End Function");
          PrintLine("");
        }
      }
      else if (myLanguageType == LanguageType.FSHARP)
      {
        // With exactly one argument and no exposed format arguments, the argument expression
        // itself is the tooltip; otherwise the tooltip let binding or the message constant is
        // used.
        if (!CanProvideFormattingArguments && myMessageArguments.Count == 1)
          PrintLine($"member x.ToolTip = {myMessageArguments[0].CreateArgument(this)}");
        else
        {
          var toolTip = HasNonStaticMessage ? "tooltip" : Name + "Message";
          PrintLine($"member x.ToolTip = {toolTip}");
        }

        PrintLine("");
        PrintLine("interface IHighlighting with");
        myOffset += 4;
        PrintLine("member x.ToolTip = x.ToolTip");
        PrintLine("member x.ErrorStripeToolTip = x.ToolTip");

        if (myRange != null || BaseClass == null)
          PrintLine("member x.CalculateRange() = " + (myRange ?? "raise (System.InvalidOperationException())"));

        PrintLine("");

        // IsValid goes inside the IHighlighting block; with a base class it overrides the base
        // implementation instead.
        PrintLine(BaseClass != null ? "override x.IsValid() =" : "member x.IsValid() =");
        myOffset += 4;

        if (myCustomIsValid == null)
        {
          var isValid = new StringBuilder();
          var manyParameters = myParameters.Count > 1;
          foreach (var p in myParameters)
          {
            // Parameters skipped by their type, by their collection element type or by their flag
            // add nothing to the expression.
            var typeName = p.TypeName;
            if (IsSkipIsValidTypeInCSharp(typeName))
              continue;

            var isGenericCollection = IsOfGenericCollectionType(p, out var collectionElement);
            if (isGenericCollection && IsSkipIsValidTypeInCSharp(collectionElement))
              continue;

            if (p.SkipIsValid)
              continue;

            if (isValid.Length > 0)
              isValid.AppendLine().Append("    && ");

            // Range types expose IsValid as a property, so no parentheses are added for types
            // ending in "TextRange".
            var isDocumentRange = typeName.EndsWith("TextRange", StringComparison.OrdinalIgnoreCase);
            var nullHandling = !p.IsStruct && !IsTextRangeOrDocumentRange(typeName) && (!isGenericCollection || !IsTextRangeOrDocumentRange(collectionElement)); 
            if (nullHandling && manyParameters)
              isValid.Append("(");

            string notNullIsChecked = nullHandling ? "isNull {0} || " : "";
            string braces = !isDocumentRange ? "()" : "";
            var validityCheck = notNullIsChecked + "{0}.IsValid" + braces;
            var propertyName = p.ParameterName;
            // Example: parameters decl: IFoo and range: DocumentRange give "(isNull decl ||
            // decl.IsValid())" and "range.IsValid()" joined by "&&"; collections use Seq.forall
            // over their items.
            isValid.Append(p.IsCollection ? $"{propertyName} |> Seq.forall (fun x -> " + String.Format(validityCheck, "x") + ")" : String.Format(validityCheck, propertyName));

            if (nullHandling && manyParameters)
              isValid.Append(")");
          }

          // With every parameter skipped, for its flag or for its type, the highlighting is always
          // valid.
          if (isValid.Length == 0)
            isValid.Append("true");

          foreach (var s in isValid.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None))
            PrintLine(s);
        }
        else
        {
          foreach (var s in myCustomIsValid.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            PrintLine(s.Trim());
        }
        // Undoes the indentation of the IsValid body.
        myOffset -= 4;

        // Undoes the indentation of the IHighlighting interface block opened above.
        myOffset -= 4;
        PrintLine("");

        if (mySecondaryRanges != null)
        {
          PrintLine("interface IHighlightingWithSecondaryRanges with");
          PrintLine("    member x.CalculateSecondaryRanges() = " + mySecondaryRanges);
          if (mySecondaryRangesAttributeID != null)
            PrintLine("    member x.OverridenSecondaryAttributeId = AnalysisHighlightingAttributeIds." + mySecondaryRangesAttributeID);
          else
            PrintLine("    member x.OverridenSecondaryAttributeId = null");
          PrintLine("");
        }

        if (myNavigationOffset != null)
        {
          PrintLine("interface IHighlightingWithNavigationOffset with");
          PrintLine("    member x.NavigationOffset = navigationOffset");
          PrintLine("");
        }
        if (myIsSuppressedInTests != null)
        {
          PrintLine("interface IHighlightingTestBehaviour with");
          PrintLine("    member x.IsSuppressed = " + (myIsSuppressedInTests.Value ? "true" : "false"));
          PrintLine("");
        }
        if (myIncludeStatistics)
        {
          PrintLine("interface IHighlightingWithFeatureStatisticsKey with");
          PrintLine("    member x.GetStatisticsKey() = StatisticsKey");
          PrintLine("");
        }

        // The F# version always generates full translation code; the partial and reanalyze modes
        // are not consulted here.
        if (ForkTranslation)
        {
          PrintLine("interface ISupportsContentModelForkTranslation with");
          PrintLine("    member x.TryTranslateToCurrentFork(translator) =");
          var arguments = new StringBuilder();
          foreach (var p in myParameters)
          {
            if (arguments.Length > 0)
              arguments.Append(", ");

            // Fork-invariant values and parameters marked to skip are passed through unchanged.
            if (IsForkInvariantValueType(p.TypeName) || IsForkInvariantFSharpType(p.TypeName) || p.SkipForkTranslation)
            {
              arguments.Append(p.ParameterName);
            }
            else if (p.TypeName is "DocumentRange" or "JetBrains.DocumentModel.DocumentRange")
            {
              var rangeInFork = $"{p.ParameterName}InFork";
              PrintLine($"        let {rangeInFork} = translator.TranslateDocumentRangeToCurrentFork({p.ParameterName});");
              PrintLine("");
              arguments.Append(rangeInFork);
            }
            else
            {
              var parameterInFork = $"{p.ParameterName}InFork";
              var translationMethod = p.IsCollection ? "TryTranslateCollectionOfAnythingToCurrentFork" : "TryTranslateAnythingToCurrentFork";
              string invocation = $"translator.{translationMethod}({p.ParameterName}).As()";
              PrintLine($"        let {parameterInFork}: {p.TypeName} = {invocation}");
              // Returns null from the translation when a non-null value could not be carried into
              // the fork, so no highlighting is created.
              PrintLine($"        if isNull {parameterInFork} && isNotNull {p.ParameterName} then null else");
              PrintLine("");
              arguments.Append(parameterInFork);
            }
          }

          PrintLine($"        {Name}({arguments});");
        }
      }
    }

    /// <summary>
    /// Parameters of these exact type names are passed unchanged into the forked highlighting;
    /// qualified spellings do not match.
    /// </summary>
    bool IsForkInvariantValueType(string parameterTypeName)
    {
      switch (parameterTypeName)
      {
        case "int":
        case "Int32":
        case "string":
        case "String":
        case "bool":
        case "TextRange":
        case "TreeTextRange":
        case "RichText":
        case "IPsiSourceFile":
        case "IPsiModule":
          return true;
        default:
          return false;
      }
    }
    
    bool IsForkInvariantFSharpType(string parameterTypeName) 
      => parameterTypeName == "FcsCachedDiagnosticInfo";

    /// <summary>
    /// Derived classes can override how the forked instance is created from the translated
    /// constructor arguments.
    /// </summary>
    protected virtual string CreateCSharpForkedHighlightingInstance(string constructorArguments)
      => "return new " + Name + "(" + constructorArguments + ");";

    /// <summary>
    /// The partial mode only declares the method, and the reanalyze mode returns a marker instead
    /// of a new instance. Otherwise each parameter is translated in constructor order and a new
    /// highlighting is built from the results.
    /// </summary>
    void GenerateCSharpForkTranslation()
    {
      var questionMark = myGenerator.NullableEnable ? "?" : "";
      if (myForkTranslationIsPartial)
      {
        PrintLine($"public partial object{questionMark} TryTranslateToCurrentFork(IContentModelForkTranslator translator);");
        return;
      }

      PrintLine($"object{questionMark} ISupportsContentModelForkTranslation.TryTranslateToCurrentFork(IContentModelForkTranslator translator)");
      PrintLine("{");
      if (myForkTranslationIsReanalyze)
      {
        PrintLine("return JetBrains.MelbeTra.Feature.Services.Daemon.ContentModelForks.GenericHighlightingTranslatorMarker.Instance;");
        PrintLine("}");
        PrintLine("");
        return;
      }

      var constructorArguments = new StringBuilder();
      var partialMethods = new List<string>();
      foreach (var p in myParameters)
      {
        if (constructorArguments.Length > 0)
          constructorArguments.Append(", ");

        if (IsForkInvariantValueType(p.TypeName) || p.SkipForkTranslation)
        {
          constructorArguments.Append(p.PropertyName);
        }
        else if (p.TypeName is "DocumentRange" or "JetBrains.DocumentModel.DocumentRange")
        {
          var rangeInFork = $"{p.ParameterName}InFork";
          PrintLine($"var {rangeInFork} = translator.TranslateDocumentRangeToCurrentFork({p.PropertyName});");
          PrintLine("");
          constructorArguments.Append(rangeInFork);
        }
        else
        {
          var parameterInFork = $"{p.ParameterName}InFork";
          var parameterType = p.TypeName;
          // With nullable checks on, a reference-typed parameter gets a '?' on the cast because
          // translation may fail, while a non-nullable struct gets '!' on the translator result.
          var nullableIndicator = myGenerator.NullableEnable && !p.IsNullableType && !p.IsStruct ? "?" : "";
          var nullableRequired = myGenerator.NullableEnable && p.IsStruct && !p.IsNullableType ? "!" : "";
          string invocation;
          // Here the parameter's PartialIsValid flag selects a partial
          // TryTranslate<Property>ToCurrentFork method, declared after the method body.
          if (p.PartialIsValid)
          {
            var methodName = $"TryTranslate{p.PropertyName}ToCurrentFork";
            invocation = $"{methodName}(translator)";
            partialMethods.Add($"private partial {parameterType}{nullableIndicator} {methodName}(IContentModelForkTranslator translator);");
          }
          else
            invocation = (p.IsCollection ? "translator.TryTranslateCollectionOfAnythingToCurrentFork" : "translator.TryTranslateAnythingToCurrentFork") + $"({p.PropertyName}){nullableRequired}";
            
          PrintLine($"var {parameterInFork} = ({parameterType}{nullableIndicator}){invocation};");
          // Only reference types get a null check: with nullable checks on any null result aborts,
          // otherwise only a null that replaced a non-null original does.
          if (!p.IsStruct && !ourStructTypesCSharp.Contains(p.TypeName))
          {
            if (myGenerator.NullableEnable && !p.IsNullableType)
              PrintLine($"if ({parameterInFork} is null) return null;");
            else
              PrintLine($"if ({parameterInFork} is null & {p.PropertyName} is not null) return null;");
            
            PrintLine("");
          }
          
          constructorArguments.Append(parameterInFork);
        }
      }
      PrintLine(CreateCSharpForkedHighlightingInstance(constructorArguments.ToString()));
      PrintLine("}");
      PrintLine("");
      foreach (var method in partialMethods)
      {
        PrintLine(method);
        PrintLine("");
      }
    }

    /// <summary>
    /// Matches "TextRange" exactly, or any type name ending in "DocumentRange".
    /// </summary>
    static bool IsTextRangeOrDocumentRange(string typeName)
      => typeName == "TextRange" || typeName.EndsWith("DocumentRange", StringComparison.Ordinal);

    /// <summary>
    /// Writes TryCreatePointer, which turns each parameter into a pointer, and a nested pointer
    /// class whose Find rebuilds the highlighting, returning null when some element can no longer
    /// be found.
    /// </summary>
    void GenerateCSharpPointerCode()
    {
      var pointersTable = myGenerator.PointersTable;

      // Ignorable parameters are stored and passed back as they are: those marked to skip, those
      // of a type the pointers table ignores, and collections of such types.
      bool IsIgnorable(Parameter parameter)
      {
        if (parameter.SkipCreatePointer)
          return true;

        if (pointersTable.IsIgnorableType(parameter.TypeName))
        {
          return true;
        }

        if (parameter.IsCollection && IsOfGenericCollectionType(parameter, out var genericType) && pointersTable.IsIgnorableType(genericType))
        {
          return true;
        }

        return false;
      }

      var questionToken = myGenerator.NullableEnable ? "?" : "";
      // The dummy kind satisfies the interface but never creates a pointer.
      if (myGenerateHighlightingPointer == GenerateHighlightingPointerKind.Dummy)
      {
        PrintLine($"IHighlightingPointer{questionToken} ISupportsHighlightingPointer.TryCreatePointer() => null;");
        return;
      }

      PrintLine($"IHighlightingPointer{questionToken} ISupportsHighlightingPointer.TryCreatePointer()");
      PrintLine("{");

      var pointerArguments = new StringBuilder();
      var pointerParameters = new StringBuilder();
      foreach (var p in myParameters)
      {
        if (pointerArguments.Length > 0)
          pointerArguments.Append(", ");
        if (pointerParameters.Length > 0)
          pointerParameters.Append(", ");

        if (IsIgnorable(p))
        {
          pointerArguments.Append(p.PropertyName);
          pointerParameters.Append($"{p.TypeName} {p.ParameterName}");
        }
        else if (IsOfGenericCollectionType(p, out var genericTypeName))
        {
          // Collection pointers
          var variableName = $"{p.ParameterName}Pointer";
          var pointerType = pointersTable.GetPointerType(genericTypeName);
          var pointerMethod = pointersTable.GetCreatePointerName(genericTypeName);

          PrintLine($"var {variableName} = new List<{pointerType}>();");
          PrintLine($"foreach (var _item_ in {p.PropertyName})");
          PrintLine("{");
          PrintLine($"{variableName}.Add(_item_.{pointerMethod}());");
          PrintLine("}");

          pointerArguments.Append(variableName);
          pointerParameters.Append($"List<{pointerType}> {variableName}");
        }
        else
        {
          var variableName = $"{p.ParameterName}Pointer";
          // Struct and known non-null parameters call the pointer method directly; the rest use
          // "?." so a null property gives a null pointer.
          var nullConditional = p.IsStruct || myNotNullParameters!=null && myNotNullParameters.Contains(p) ? "" : "?";
          PrintLine($"var {variableName} = {p.PropertyName}{nullConditional}.{pointersTable.GetCreatePointerName(p.TypeName)}();");

          pointerArguments.Append(variableName);
          pointerParameters.Append($"{pointersTable.GetPointerType(p.TypeName)} {variableName}");
        }
      }
      PrintLine($"return new {Name}Pointer({pointerArguments});");
      PrintLine("}");
      PrintLine("");

      // Uses a primary constructor, so the pointer parameters are captured directly by the nested
      // class.
      PrintLine($"private sealed class {Name}Pointer({pointerParameters}) : IHighlightingPointer");
      PrintLine("{");

      PrintLine($"public IHighlighting{questionToken} Find()");
      PrintLine("{");

      var findHighlightingArguments = new StringBuilder();
      foreach (var parameter in myParameters)
      {
        if (findHighlightingArguments.Length > 0)
          findHighlightingArguments.Append(", ");

        var notNullBang = myNotNullParameters != null && myNotNullParameters.Contains(parameter) ? "!" : null;
        if (IsIgnorable(parameter))
        {
          findHighlightingArguments.Append(parameter.ParameterName);
          continue;
        }

        if (IsOfGenericCollectionType(parameter, out var collectionElementTypeName))
        {
          // Collection
          var listOfItemsName = parameter.ParameterName;
          var findMethodName = pointersTable.GetFindMethodName(collectionElementTypeName);

          PrintLine($"var {listOfItemsName} = new List<{collectionElementTypeName}>();");
          PrintLine($"foreach (var _itemPointer_ in {parameter.ParameterName}Pointer)");
          PrintLine("{");
          PrintLine($"var _item_ = _itemPointer_.{findMethodName}();");
          // One collection item that cannot be found makes the whole Find return null.
          PrintLine("if (_item_ is null) return null;");
          PrintLine($"{listOfItemsName}.Add(_item_);");
          PrintLine("}");
          PrintLine("");

          // The spread collection expression converts the rebuilt List into whatever collection
          // type the constructor parameter has.
          findHighlightingArguments.Append($"[..{listOfItemsName}]");
        }
        else
        {
          var variableName = parameter.ParameterName;
          var findMethodName = pointersTable.GetFindMethodName(parameter.TypeName);

          // For structs, a null find result fails the pattern and returns null; otherwise the
          // pattern binds the found value to the variable.
          if (parameter.IsStruct)
            PrintLine($"if ({parameter.ParameterName}Pointer.{findMethodName}() is not {{ }} {variableName}) return null;");
          else
          {
            PrintLine($"var {variableName} = {parameter.ParameterName}Pointer?.{findMethodName}() as {parameter.TypeName};");
            // A null result counts as lost only when a pointer existed; a parameter that was null
            // to begin with stays null.
            PrintLine($"if ({variableName} is null && {parameter.ParameterName}Pointer is not null) return null;");
            PrintLine("");
          }

          findHighlightingArguments.Append(variableName).Append(notNullBang);
        }
      }
      PrintLine($"return new {Name}({findHighlightingArguments});");
      PrintLine("}");

      PrintLine("}");
      PrintLine("");
    }
    #region Is Valid
    /// <summary>
    /// Each line is trimmed and blank lines are dropped, so the C# indentation comes entirely from
    /// PrintLine's brace tracking.
    /// </summary>
    void GenerateCustomCode()
    {
      if (myCustomCode != null)
      {
        foreach (var s in myCustomCode.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
          PrintLine(s.Trim());
      }
    }

    /// <summary>
    /// Decides whether generated IsValid methods are overrides of the base class method.
    /// </summary>
    bool HasBaseClass => BaseClass != null;

    /// <summary>
    /// Example: parameters decl of IFoo and range of DocumentRange give "return (Decl is null ||
    /// Decl.IsValid())" and "&amp;&amp; Range.IsValid();" on two lines. Skipped types give "return
    /// true;", and partial parameters call generated IsValid&lt;Property&gt;() declarations.
    /// </summary>
    void GenerateIsValid()
    {
      if (myLanguageType == LanguageType.CSHARP)
      {
        if (myCustomIsValid == null)
        {
          PrintLine(HasBaseClass ? "public override bool IsValid()" : "public bool IsValid()");
          PrintLine("{");
          var isValid = new StringBuilder("return ");
          var partialMethods = new List<string>();
          var manyParameters = myParameters.Count > 1;
          var empty = true;
          foreach (var p in myParameters)
          {
            var typeName = p.TypeName;
            if (IsSkipIsValidTypeInCSharp(typeName))
              continue;

            if (p.SkipIsValid)
              continue;

            if (!empty)
              isValid.AppendLine().Append("    && ");

            empty = false;

            if (p.PartialIsValid)
            {
              var methodName = "IsValid" + p.PropertyName;
              isValid.Append(methodName).Append("()");
              partialMethods.Add($"private partial bool {methodName}();");
            }
            else
            {
              // Null handling is left out for struct and range types, for collections of ranges
              // and for the listed struct types, since those values cannot be null checked this
              // way.
              var nullHandling = !p.IsStruct && !IsTextRangeOrDocumentRange(typeName) && (!IsOfGenericCollectionType(p, out var collectionElementName) || !IsTextRangeOrDocumentRange(collectionElementName)) && !ourStructTypesCSharp.Contains(typeName);

              // Only the exact type "TextRange" uses a property-style IsValid without parentheses.
              var braces = typeName != "TextRange" ? "()" : "";
              var validityCheck = (nullHandling ? "{0} is null || {0}.IsValid" : "{0}.IsValid") + braces;
              if (p.IsCollection)
                isValid.Append("System.Linq.Enumerable.All(" + p.PropertyName + ", x => " + String.Format(validityCheck, "x") + ")");
              else
              {
                // Parentheses are needed only when an "||" check is joined with others by "&&".
                if (nullHandling && manyParameters)
                  validityCheck = "(" + validityCheck + ")";
                isValid.Append(String.Format(validityCheck, p.PropertyName));
              }
            }
          }

          if (empty)
            isValid.Append("true");

          isValid.Append(";");
          foreach (var s in isValid.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None))
            PrintLine(s);
          PrintLine("}");

          foreach (var method in partialMethods)
          {
            PrintLine(method);
            PrintLine("");
          }
        }
        else
        {
          if (myCustomIsValidIsPartial)
          {
            PrintLine(HasBaseClass ? "public override partial bool IsValid();" : "public partial bool IsValid();");
          }
          else
          {
            PrintLine(HasBaseClass ? "public override bool IsValid()" : "public bool IsValid()");
            PrintLine("{");
            foreach (var s in myCustomIsValid.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
              PrintLine(s.Trim());
            PrintLine("}");
          }
        }
      }
      else if (myLanguageType == LanguageType.VB)
      {
        // VB checks the backing fields rather than the properties and joins the checks with
        // AndAlso.
        PrintLine(HasBaseClass ? "Public Overrides Function IsValid As Boolean" : "Public Function IsValid As Boolean Implements IHighlighting.IsValid");
        myOffset += 2;

        if (myCustomIsValid == null)
        {
          var isValid = new StringBuilder("Return ");
          var manyParameters = myParameters.Count > 1;
          var empty = true;
          foreach (var p in myParameters)
          {
            var typeName = p.TypeName;
            // The type is lower-cased first, so the VB list matches any casing.
            if (ourSkipIsValidTypesVB.Contains(typeName.ToLower()))
              continue;

            if (p.SkipIsValid)
              continue;

            if (!empty)
              isValid.Append(" AndAlso").AppendLine().Append("       ");

            empty = false;

            var isTextRange = typeName.EndsWith("TextRange", StringComparison.OrdinalIgnoreCase);
            var isDocumentRange = typeName.EndsWith("DocumentRange", StringComparison.OrdinalIgnoreCase);
            var nullHandling = !p.IsStruct && !isTextRange && !isDocumentRange;
            if (nullHandling)
            {
              if (manyParameters)
                isValid.Append("(");
              isValid.Append(p.FieldName).Append(" is Nothing OrElse ");
            }

            isValid.Append(p.FieldName).Append(".IsValid");

            if (nullHandling && manyParameters)
              isValid.Append(")");
          }

          if (empty)
            isValid.Append("True");

          foreach (var s in isValid.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None))
            PrintLine(s);
        }
        else
        {
          // Unlike the C# path, VB custom lines keep their own indentation; only empty pieces from
          // the split are dropped.
          foreach (var s in myCustomIsValid.Split(new[] { '\r', '\n' }))
            if (s != string.Empty)
              PrintLine(s);
        }
        myOffset -= 2;
        PrintLine("End Function");
      }
    }

    #endregion

    // Overridden code,  see XML config
    [CanBeNull] readonly string myRange;
    /// <summary>
    /// Set when Range has a CustomBuilder child, in which case myRange stays null.
    /// </summary>
    readonly bool myHasCustomRangeBuilder;
    readonly bool myCustomRangeBuilderIsPartial;

    /* "SecondaryRanges" element or many "SecondaryRange"s
     */
    [CanBeNull] readonly string mySecondaryRanges;

    /* "attributeID" key in "SecondaryRanges" element if any
     */
    [CanBeNull] readonly string mySecondaryRangesAttributeID;
    
    /// <summary>
    /// Expression returned by the generated GetDisableRange method, given by the CustomDisableRange
    /// element.
    /// </summary>
    [CanBeNull] readonly string myCustomDisableRange;
    /// <summary>
    /// Expression returned by a generated CalculateTreeRange override, given by the TreeRange
    /// element.
    /// </summary>
    [CanBeNull] readonly string myTreeRange;
    /// <summary>
    /// Expression returned by GetRelatedCodeStyleRule; its presence also adds
    /// ICodeStyleHighlighting to the C# base list.
    /// </summary>
    [CanBeNull] readonly string myCodeStyleRule;

    /// <summary>
    /// A SecondaryRanges element wins and its text is used as is. Otherwise the non-empty
    /// SecondaryRange elements are joined, e.g. "a" and "b" give "new[] {a, b}" in C# and "{a, b}"
    /// in VB. Any other language throws when such elements exist.
    /// </summary>
    static string GetSecondaryRanges(XElement element, LanguageType languageType, out string secondaryAttributeId)
    {
      secondaryAttributeId = null;

      var secondaryRangesElement = element.Element("SecondaryRanges");
      if (secondaryRangesElement != null)
      {
        secondaryAttributeId = secondaryRangesElement.Attribute("attributeID")?.Value;
        return NormalizeNewlines(secondaryRangesElement.Value);
      }

      var elements = element.Elements("SecondaryRange").ToArray();

      // The first SecondaryRange that has an attributeID supplies the override for all of them.
      secondaryAttributeId = elements.Select(secondaryRangeElement => secondaryRangeElement.Attribute("attributeID")?.Value).FirstOrDefault(x => x != null);
      var ranges = elements.Select(e => NormalizeNewlines(e.Value)).Where(s => !string.IsNullOrEmpty(s)).ToArray();

      // Null means no secondary ranges, so no interface or method is generated.
      if (ranges.Length == 0)
        return null;

      var sb = new StringBuilder();
      switch (languageType)
      {
        case LanguageType.CSHARP:
          sb.Append("new[] {");
          break;
        case LanguageType.VB:
          sb.Append("{");
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(languageType), languageType, null);
      }

      for (var i = 0; i < ranges.Length; i++)
      {
        if (i != 0)
          sb.Append(", ");
        sb.Append(ranges[i]);
      }

      switch (languageType)
      {
        case LanguageType.CSHARP:
        case LanguageType.VB:
          sb.Append("}");
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(languageType), languageType, null);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Only C# gets this member, and only when a CodeStyleRule expression was given.
    /// </summary>
    void GenerateGetRelatedCodeStyleRule()
    {
      if (myLanguageType != LanguageType.CSHARP)
        return;

      if (myCodeStyleRule == null)
        return;

      PrintLine("");
      PrintLine("public ICodeStyleRule GetRelatedCodeStyleRule()");
      PrintLine("{");
      PrintLine("return " + myCodeStyleRule + ";");
      PrintLine("}");
    }

    // Settings 
    void GenerateSettings()
    {
      if (myLanguageType != LanguageType.CSHARP)
        return;

      if (Settings.Count == 0)
        return;

      PrintLine("");
      foreach (var setting in Settings)
      {
        // Only severity and boolean settings are supported; any other type throws.
        var valueType = setting.Type switch
                        {
                          SettingType.Severity => "Severity",
                          SettingType.Bool => "bool",
                          _ => throw new ArgumentOutOfRangeException()
                        };
        PrintLine($"public static readonly System.Linq.Expressions.Expression<Func<{setting.HighlightingPrefix}Settings, {valueType}>> {setting.SettingId}Accessor = key => key.{setting.SettingId};");

        // The generated getter returns the setting's own value unless the highlighting's
        // configurable severity is DO_NOT_SHOW, in which case that severity wins.
        if (setting.Type == SettingType.Severity)
        {
          PrintLine($"public static Severity Get{setting.SettingId}Severity(JetBrains.Application.Settings.IContextBoundSettingsStore settingsStore)");
          PrintLine("{");
          PrintLine("  var severity = HighlightingSettingsManager.Instance.GetConfigurableSeverity(HIGHLIGHTING_ID, settingsStore);");
          PrintLine($"  return severity is not Severity.DO_NOT_SHOW ? settingsStore.GetValue({setting.SettingId}Accessor) : severity;");
          PrintLine("}");
        }
      }
    }

    /// <summary>
    /// Example: "a\nb\r\nc\rd" becomes "a\r\nb\r\nc\r\nd". CRLF is first reduced to LF so it does
    /// not double, lone CR follows, and every LF then becomes CRLF.
    /// </summary>
    [return: NotNullIfNotNull("input")]
    static string NormalizeNewlines(string input)
    {
      if (input == null)
        return null;

      return input.Replace("\r\n", "\n")
                  .Replace("\r", "\n")
                  .Replace("\n", "\r\n");
    }
  }
}
