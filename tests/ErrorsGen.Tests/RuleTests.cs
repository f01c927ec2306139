/*
 * Checks the building blocks the jobs depend on, mostly by calling them directly: the pointers
 * table, setting parsing, the severity registrar, and, through small generated inputs, the
 * rendering of message arguments, compiler ids, IsValid bodies and fork translation. The parsing
 * cases each feed one faulty setting and expect a single exact error. The generation cases assert
 * exact fragments and then parse the C# or VB result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JetBrains.MelbeTra.Build.Tools;
using Xunit;
using static ErrorsGen.Tests.Generation;

namespace ErrorsGen.Tests
{
  /// <summary>
  /// The rules that the jobs rest on: pointer lookup, settings, severity registration, message
  /// arguments, compiler IDs, IsValid and fork translation.
  /// </summary>
  public class RuleTests
  {
    [Fact]
    public void PointersTableTriesItsMapThenTheSuggestionSuffixThenTreeNodes()
    {
      // The table is filled from a DeclaredElements list and one Custom entry with its own pointer
      // type and find method.
      var table = new PointersTable();
      table.Initialize(XElement.Parse(
        "<Pointers><DeclaredElements>IMySuggestion, IType</DeclaredElements>" +
        "<Custom type='IMyRange' pointerType='IMyRangePointer' find='FindRange' /></Pointers>"));

      // IMySuggestion ends in Suggestion, yet its DeclaredElements entry wins because the map is
      // consulted first.
      Assert.Equal("IDeclaredElementPointer<IMySuggestion>", table.GetPointerType("IMySuggestion"));
      Assert.Equal("FindDeclaredElement", table.GetFindMethodName("IType"));
      // INamingSuggestion is not listed, so the Suggestion suffix picks the code-style pointer.
      Assert.Equal("ICodeStyleSuggestionPointer", table.GetPointerType("INamingSuggestion"));
      // An unlisted interface such as IExpression falls through to a tree node pointer.
      Assert.Equal("ITreeNodePointer<IExpression>", table.GetPointerType("IExpression"));
      Assert.Equal("CreateTreeElementPointer", table.GetCreatePointerName("IExpression"));
      Assert.Equal("IMyRangePointer", table.GetPointerType("IMyRange"));
      Assert.Equal("CreatePointer", table.GetCreatePointerName("IMyRange"));
      Assert.Equal("FindRange", table.GetFindMethodName("IMyRange"));
      Assert.Equal("ITreeRangePointer", table.GetPointerType("ITreeRange"));
      Assert.True(table.IsIgnorableType("CSharpTokenNodeType"));
      Assert.False(table.IsIgnorableType("IMyRange"));
      // A second Initialize on the same table, with a Custom entry for IType that the first call
      // already mapped and that lacks find, throws.
      Assert.Throws<ArgumentException>(() => table.Initialize(XElement.Parse("<Pointers><Custom type='IType' pointerType='P' /></Pointers>")));
    }

    /// <summary>
    /// Every case holds one faulty setting and the exact text it must produce; the texts are
    /// compared whole, so their wording is part of what is checked.
    /// </summary>
    [Theory]
    [InlineData("<Setting name='S' type='Bool' defaultValue='true'><Title resourceName='T' /></Setting>",
      "'Description' element is required for setting S of 'Sev'")]
    [InlineData("<Setting name='S' type='Number' defaultValue='1'><Title resourceName='T' /><Description resourceName='D' /></Setting>",
      "'Number' is not a valid setting type for setting 'S' in severity configuration 'Sev'. Allowed setting types: 'Severity', 'Bool'")]
    [InlineData("<Setting name='S' type='Bool' defaultValue='yes'><Title resourceName='T' /><Description resourceName='D' /></Setting>",
      "'yes' is not a valid setting type for setting 'S' in 'Sev'")]
    [InlineData("<Setting name='S' type='Severity' defaultValue='LOUD'><Title resourceName='T' /><Description resourceName='D' /></Setting>",
      "'Error parsing settings for 'Sev'")]
    [InlineData("<Setting name='S' type='Bool' defaultValue='true'><Title /><Description resourceName='D' /></Setting>",
      "'resourceName' attribute is missing for setting 'S' of 'Sev'")]
    [InlineData("<Setting name='S' type='Bool' defaultValue='true'><Title resourceName=' ' /><Description resourceName='D' /></Setting>",
      "'resourceName' attribute is empty for setting 'S' of 'Sev'")]
    public void ParseSettingsReportsAndSkipsABadSetting(string setting, string error)
    {
      var errors = new List<string>();

      // The last argument is the resource type used when a Title or Description sets none.
      var settings = HighlightingSetting.ParseSettings("Sev", XElement.Parse("<Severity><Settings>" + setting + "</Settings></Severity>"),
        errors.Add, "Res");

      // A faulty setting is reported and dropped rather than returned half-filled.
      Assert.Empty(settings);
      Assert.Equal(new[] { error }, errors);
    }

    [Fact]
    public void ParseSettingsTakesSettingsBesideTheSeverityWithItsDefaults()
    {
      var errors = new List<string>();

      // The Setting sits directly in the Severity without a Settings wrapper, and its type is
      // written in lower case, yet it parses.
      var settings = HighlightingSetting.ParseSettings("Sev", XElement.Parse(
          "<Severity><Setting name='Level' type='severity' defaultValue='HINT'><Title resourceName='T' />" +
          "<Description resourceName='D' resourceType='Other' /></Setting></Severity>"),
        errors.Add, "Res");

      Assert.Empty(errors);
      var setting = Assert.Single(settings);
      Assert.Equal(SettingType.Severity, setting.Type);
      // HighlightingPrefix falls back to the severity id, and the title takes the default resource
      // type while the description keeps its own.
      Assert.Equal("Sev", setting.HighlightingPrefix);
      Assert.Equal("Res", setting.TitleResourceType);
      Assert.Equal("Other", setting.DescriptionResourceType);

    }

    [Fact]
    public void SeverityRegistrarKeepsTheFirstRegistrationAndNamesItsClassByHash()
    {
      // This one list is shared by the first registration in every run, so Assert.Same can check
      // that the registrar keeps that list by reference.
      var settings = new List<HighlightingSetting> { new HighlightingSetting { SettingId = "S" } };

      // Registers through the callback, saves into a string and checks that the settings stored
      // under Id are the first registration's list.
      string Save(Action<SeverityRegistrarComponent> register)
      {
        var registrar = new SeverityRegistrarComponent(LanguageType.CSHARP);
        register(registrar);
        var writer = new StringWriter();
        registrar.Save(writer);
        Assert.Same(settings, registrar.HighlightingSettings["Id"]);
        return writer.ToString();
      }

      void RegisterFirst(SeverityRegistrarComponent registrar)
        => registrar.RegisterSeverity("Id", null, false, "WARNING", null, null, null, "Group", "Title", null, null, "Title", null, null,
          settings: settings);

      var text = Save(registrar =>
      {
        RegisterFirst(registrar);
        // A second registration of Id with a different severity, title and settings is ignored:
        // the saved text equals the single-registration text.
        registrar.RegisterSeverity("Id", null, false, "ERROR", null, null, null, "Group", "Other", null, null, null, null, null,
          settings: new List<HighlightingSetting> { new HighlightingSetting { SettingId = "T" } });
      });
      var same = Save(RegisterFirst);
      var other = Save(registrar =>
      {
        RegisterFirst(registrar);
        registrar.RegisterSeverity("Ids.External", "Old", true, "HINT", "Item", "Res", "ItemName", "Group", "T", null, null, "Line1\nLine2",
          null, null, isInternal: true, compilerIds: "CS1");
      });

      // Absent values print as null, the group name is pasted as given and the title quoted; the
      // description equals the title here and prints as null. The check stops where the component
      // class begins.
      Assert.Equal(
        "#region Configurable Severity Registrar\n" +
        "  [RegisterConfigurableSeverity(\"Id\", null, null, null, Group, \"Title\", null, null, null, null, null, Severity.WARNING)]\n",
        text.Substring(0, text.IndexOf("  public class", StringComparison.Ordinal)));
      Assert.Equal(same, text);
      // An external id is written unquoted, a compound item with a resource name becomes
      // typeof(Res) and nameof(Res.ItemName), the description's newline is written as the escape
      // pair \r\n, and optional values follow as named arguments.
      Assert.Contains(
        "  [RegisterConfigurableSeverity(Ids.External, \"Item\", typeof(Res), nameof(Res.ItemName), Group, \"T\", null, null, \"Line1\\r\\nLine2\", null, null, Severity.HINT, Internal = true, AlternativeIDs = \"Old\", CompilerIDs = \"CS1\")]",
        other);
      // The class name ends in 64 hex digits; here equal registrations give equal text and a
      // different set of registrations a different name.
      string ClassName(string saved) => Regex.Match(saved, "public class (RegisterSeverityComponent[0-9A-F]{64})\n").Groups[1].Value;
      Assert.NotEqual("", ClassName(text));
      Assert.NotEqual(ClassName(text), ClassName(other));
    }

    [Fact]
    public void MessageArgumentsTakeTheirKind()
    {
      // The first warning uses RichMessage with its own language expression; the other two rely on
      // the file default given as a root attribute.
      var output = Highlightings(@"
<Warning name='Rich' configurableSeverity='R'>
  <Parameter type='IMethod' name='method' />
  <Parameter type='IType' name='type' />
  <Parameter type='IType[]' name='types' isCollection='true' />
  <RichMessage value='{0} {1} {2} {3} {4}' languageTypeExpression='Method.Language'>
    <Argument kind='Keyword'>""new""</Argument>
    <Argument presenter='Presenter' capitalize='true'>Method</Argument>
    <Argument type='long'>Type</Argument>
    <Argument aggregate=', ' type='short'>Types</Argument>
    <Argument>Method.ShortName</Argument>
  </RichMessage>
</Warning>
<Warning name='Plain' configurableSeverity='P'>
  <Parameter type='IMethod' name='method' />
  <Message value='{0}'><Argument presenter='Presenter'>Method</Argument></Message>
</Warning>
<Warning name='Expression' configurableSeverity='E'>
  <Parameter type='IMethod' name='method' />
  <Message>Method.ShortName</Message>
</Warning>", "defaultHighlightingLanguageTypeExpression='CSharpLanguage.Instance'");

      // A Keyword kind wraps the literal in RichText styled as a keyword.
      Assert.Contains("var __formatArgument0 = new RichText(\"new\", JetBrains.MelbeTra.Psi.DeclaredElementPresenterTextStyles.Generic.GetStyle(JetBrains.MelbeTra.Psi.DeclaredElementPresentationPartKind.Keyword));", output);
      // presenter formats the declared element with the message's language expression, and
      // capitalize appends Capitalize().
      Assert.Contains("var __formatArgument1 = (JetBrains.MelbeTra.Psi.DeclaredElementPresenter.Format(Method.Language, Presenter, Method)).Capitalize();", output);
      // type long or short casts the value to IExpressionType and asks for that presentation.
      Assert.Contains("var __formatArgument2 = ((JetBrains.MelbeTra.Psi.IExpressionType)Type).GetLongPresentation(Method.Language);", output);
      // aggregate folds the collection into one RichText, putting the separator only between
      // items.
      Assert.Contains("var __formatArgument3 = System.Linq.Enumerable.Aggregate(Types, new RichText(), (rt, arg) => (rt.IsEmpty ? rt : rt.Append(\", \")).Append(((JetBrains.MelbeTra.Psi.IExpressionType)arg).GetShortPresentation(Method.Language)));", output);
      Assert.Contains("var __formatArgument4 = Method.ShortName;", output);
      Assert.Contains("RichToolTip = RichText.Format(MESSAGE, __formatArguments);", output);
      // In a plain Message the presenter output is taken as .Text and the language comes from the
      // file default.
      Assert.Contains("var __formatArgument = JetBrains.MelbeTra.Psi.DeclaredElementPresenter.Format(CSharpLanguage.Instance, Presenter, Method).Text;", output);
      // A Message with a body and no value attribute uses that body as the tooltip expression.
      Assert.Contains("ToolTip = Method.ShortName;", output);
      AssertParsesAsCSharp(output);

      // Each malformed argument must be reported; only the first error's text is checked.
      Assert.Contains("is only supported for <RichMessage>",
        Run("<Errors><Warning name='W' configurableSeverity='W'><Message value='{0}'><Argument kind='Keyword'>X</Argument></Message></Warning></Errors>").Errors[0]);
      Assert.Contains("only supports 'short' or 'long' values",
        Run("<Errors><Warning name='W' configurableSeverity='W'><RichMessage value='{0}' languageTypeExpression='L'><Argument type='medium'>X</Argument></RichMessage></Warning></Errors>").Errors[0]);
      // This input sets no default language expression, so a presenter has no language to use.
      Assert.Contains("requires the highlighting PSI language to be specified",
        Run("<Errors><Warning name='W' configurableSeverity='W'><Message value='{0}'><Argument presenter='P'>X</Argument></Message></Warning></Errors>").Errors[0]);
    }

    [Fact]
    public void CompilerIdsComeFromTheIdAttribute()
    {
      var output = Highlightings(@"
<Error name='Static' staticGroup='Group' ID='CS0001'><Message value='m' /></Error>
<Warning name='Compiler' compilerGroup='CSharpWarnings' ID='CS0168: Variable is declared' defaultSeverity='HINT'><Message value='m' /></Warning>");

      // A static group keeps the whole ID as the compiler id.
      Assert.Contains("CompilerId = \"CS0001\")]", output);
      // With compilerGroup the ID is split at its colon: CS0168 joins the group as
      // CSharpWarnings::CS0168, and the trimmed text after the colon becomes the title.
      Assert.Contains("public const string HIGHLIGHTING_ID = \"CSharpWarnings::CS0168\";", output);
      Assert.Contains("[RegisterConfigurableSeverity(\"CSharpWarnings::CS0168\", null, null, null, HighlightingGroupIds.CompilerWarnings, \"Variable is declared\", null, null, null, null, null, Severity.HINT, CompilerIDs = \"CS0168\")]", output);

      // A static-group warning needs ':' in its ID, and an Info without configurableSeverity,
      // compilerGroup or staticGroup is rejected; both errors come from one run, in element order.
      var result = Run("<Errors><Warning name='NoTitle' staticGroup='Group' ID='CS0002'><Message value='m' /></Warning><Info name='Loose'><Message value='m' /></Info></Errors>");
      Assert.False(result.Succeeded);
      Assert.Equal(
        new[] { "ID should contain ':' for NoTitleWarning", "'configurableSeverity' or 'compilerGroup'  or 'staticGroup' attribute is missing for highlighting 'LooseInfo'" },
        result.Errors);
    }

    [Fact]
    public void IsValidChecksEachParameterByItsKind()
    {
      var output = Highlightings(@"
<Warning name='Checked' configurableSeverity='C'>
  <Parameter type='ITreeNode' name='node' />
  <Parameter type='DocumentRange' name='range' />
  <Parameter type='int' name='count' />
  <Parameter type='IType[]' name='types' isCollection='true' />
  <Parameter type='IDeclaration' name='declaration' isValid='partial' />
  <Parameter type='IReference' name='reference' isValid='skip' />
  <Message value='m' />
</Warning>
<Warning name='Custom' configurableSeverity='C' baseClass='CustomBase'>
  <Message value='m' />
  <IsValid isPartial='true' />
</Warning>
<Warning name='Unchecked' configurableSeverity='C'>
  <Parameter type='string' name='text' />
  <Message value='m' />
</Warning>");

      // A tree node may be null, a DocumentRange is checked directly, an int is skipped, a
      // collection checks every item, isValid='partial' calls a partial method and isValid='skip'
      // drops the parameter.
      Assert.Contains(
        "    public bool IsValid()\n    {\n      return (Node is null || Node.IsValid())\n" +
        "          && Range.IsValid()\n          && System.Linq.Enumerable.All(Types, x => x is null || x.IsValid())\n" +
        "          && IsValidDeclaration();\n    }\n    private partial bool IsValidDeclaration();\n", output);
      // IsValid with isPartial and a base class declares a partial override for hand-written code.
      Assert.Contains("public override partial bool IsValid();", output);
      // A string parameter adds no check, so IsValid just returns true.
      Assert.Contains("public bool IsValid()\n    {\n      return true;\n    }", output);
      AssertParsesAsCSharp(output);
    }

    [Fact]
    public void ForkTranslationFollowsTheFileSwitchesAndTheElementsValue()
    {
      // Both file switches are on, so only highlightings with a quick fix get fork translation
      // unless their forkTranslation value says otherwise.
      var output = Highlightings(@"
<Warning name='Fixable' configurableSeverity='C'>
  <Parameter type='ITreeNode' name='node' />
  <Parameter type='DocumentRange' name='range' />
  <Parameter type='int' name='count' />
  <Parameter type='List&lt;IType&gt;' name='types' isCollection='true' />
  <Message value='m' />
  <QuickFix>Fix</QuickFix>
</Warning>
<Warning name='Unfixable' configurableSeverity='C'><Message value='m' /></Warning>
<Warning name='Forced' configurableSeverity='C' forkTranslation='true'><Message value='m' /></Warning>
<Warning name='Partial' configurableSeverity='C' forkTranslation='partial'><Message value='m' /><QuickFix>Fix</QuickFix></Warning>
<Warning name='Reanalyze' configurableSeverity='C' forkTranslation='reanalyze'><Message value='m' /><QuickFix>Fix</QuickFix></Warning>
<LocalAndGlobal name='Both' configurableSeverity='C'>
  <Parameter type='ITreeNode' name='node' />
  <Message value='m' />
  <QuickFix>Fix</QuickFix>
</LocalAndGlobal>", "forkTranslationInFile='true' forkTranslationOnlyIfHasQuickFixes='true'");

      // The node and collection return null when a non-null value fails to translate, the range is
      // translated without a null check, and Count is passed unchanged.
      Assert.Contains(
        "    object ISupportsContentModelForkTranslation.TryTranslateToCurrentFork(IContentModelForkTranslator translator)\n    {\n" +
        "      var nodeInFork = (ITreeNode)translator.TryTranslateAnythingToCurrentFork(Node);\n" +
        "      if (nodeInFork is null & Node is not null) return null;\n\n" +
        "      var rangeInFork = translator.TranslateDocumentRangeToCurrentFork(Range);\n\n" +
        "      var typesInFork = (List<IType>)translator.TryTranslateCollectionOfAnythingToCurrentFork(Types);\n" +
        "      if (typesInFork is null & Types is not null) return null;\n\n" +
        "      return new FixableWarning(nodeInFork, rangeInFork, Count, typesInFork);\n    }\n", output);
      // Unfixable has no quick fix, so it does not implement the fork interface.
      Assert.Contains("public sealed partial class UnfixableWarning : IHighlighting\n", output);
      Assert.Contains("public sealed partial class ForcedWarning : IHighlighting, ISupportsContentModelForkTranslation\n", output);
      Assert.Contains("public partial object TryTranslateToCurrentFork(IContentModelForkTranslator translator);", output);
      // forkTranslation='reanalyze' returns a shared marker instead of a translated copy.
      Assert.Contains("return JetBrains.MelbeTra.Feature.Services.Daemon.ContentModelForks.GenericHighlightingTranslatorMarker.Instance;", output);
      // For LocalAndGlobal the translated highlighting keeps whether the original was the global
      // variant.
      Assert.Contains("return Create(nodeInFork, isGlobal: this is BothGlobalWarning);", output);
      AssertParsesAsCSharp(output);
    }

    [Fact]
    public void VisualBasicAggregatesAndSecondaryRangesAreValidVisualBasic()
    {
      // The VB case needs a VB collection type and a VB default language expression, passed as a
      // root attribute together with the target language.
      var output = Highlightings(@"
<Warning name='Types' configurableSeverity='T'>
  <Parameter type='IList(Of IType)' name='types' isCollection='true' />
  <Message value='{0}'><Argument aggregate=', ' type='short'>Types</Argument></Message>
  <SecondaryRange>Types(0).Range</SecondaryRange>
</Warning>", "defaultHighlightingLanguageTypeExpression='VBLanguage.Instance'", "VB");

      // The aggregate's separator check is written with VB's If operator.
      Assert.Contains("If(sb.Length = 0, sb, sb.Append(\", \"))", output);
      // A SecondaryRange makes the class implement the secondary-ranges interface, with the VB
      // Implements clause on its method.
      Assert.Contains("Implements IHighlightingWithSecondaryRanges\n", output);
      Assert.Contains("Implements IHighlightingWithSecondaryRanges.CalculateSecondaryRanges\n", output);
      AssertParsesAsVisualBasic(output);
    }
  }
}
