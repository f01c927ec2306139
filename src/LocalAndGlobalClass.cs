/*
 * Turns one XML highlighting element into three generated classes: an abstract base, and sealed
 * Local and Global subclasses of it. Each class works on its own copy of the element, and the
 * subclasses' copies get suffixed name and configurableSeverity attributes. Generate writes the
 * base first, then Local, then Global, all to one writer. The base class emits a static Create
 * factory that takes the highlighting's parameters plus isGlobal and builds one subclass or the
 * other. Each subclass emits only a constant and a constructor that forwards every parameter to
 * the base.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JetBrains.MelbeTra.Build.Tools
{
  internal class LocalAndGlobalClass : IGeneratable
  {
    private readonly BaseWarningClass myBaseWarningClass;
    private readonly DerivedWarningClass myDerivedWarningLocalClass;
    private readonly DerivedWarningClass myDerivedWarningGlobalClass;

    public LocalAndGlobalClass(XElement element, bool isReference, QuickFixRegistrarComponent quickFixRegistrarComponent,
      SeverityRegistrarComponent severityRegistrarComponent, CodeCleanupRegistrarComponent codeCleanupRegistrarComponent, ErrorDescriptionGenerator generator,
      Action<string> reportError)
    {
      // Deep copy, so changes the base class makes to its element do not reach the element that
      // the Local and Global copies are made from.
      var baseElement = new XElement(element);

      myBaseWarningClass = new BaseWarningClass(baseElement, isReference, quickFixRegistrarComponent,
        severityRegistrarComponent, generator, reportError);

      var elementLocal = GenerateXmlElement(element, "Local");
      // myBaseWarningClass must be constructed first, because its Name becomes the parent type in
      // both subclass headers.
      myDerivedWarningLocalClass = new DerivedWarningClass(myBaseWarningClass.Name, isReference,
        elementLocal, quickFixRegistrarComponent,
        severityRegistrarComponent, codeCleanupRegistrarComponent,
        generator, reportError);

      var elementGlobal = GenerateXmlElement(element, "Global");
      myDerivedWarningGlobalClass = new DerivedWarningClass(myBaseWarningClass.Name, isReference,
        elementGlobal, quickFixRegistrarComponent,
        severityRegistrarComponent, codeCleanupRegistrarComponent,
        generator, reportError);
    }

    private static XElement GenerateXmlElement(XElement originalElement, string localOrGlobal)
    {
      var xElement = new XElement(originalElement);
      var nameAttribute = originalElement.Attribute("name");
      // Example: name "Foo" and configurableSeverity "Bar" give "FooLocal" and "Bar.Local". A
      // missing attribute becomes an empty string rather than staying absent.
      xElement.SetAttributeValue("name", nameAttribute == null ? "" : nameAttribute.Value + localOrGlobal);

      var configurableSeverityAttribute = originalElement.Attribute("configurableSeverity");
      xElement.SetAttributeValue("configurableSeverity",
        configurableSeverityAttribute == null ? "" : configurableSeverityAttribute.Value + "." + localOrGlobal);

      return xElement;
    }

    public void Generate(StreamWriter writer)
    {
      myBaseWarningClass.Generate(writer);
      myDerivedWarningLocalClass.Generate(writer);
      myDerivedWarningGlobalClass.Generate(writer);
    }

    private class BaseWarningClass : HighlightingBase
    {
      private readonly string myLocalClassName;
      private readonly string myGlobalClassName;

      public BaseWarningClass(XElement element, bool isReference, QuickFixRegistrarComponent quickFixRegistrarComponent,
        SeverityRegistrarComponent severityRegistrarComponent, ErrorDescriptionGenerator generator, Action<string> reportError)
        : base(element, isReference, quickFixRegistrarComponent, severityRegistrarComponent, null, generator: generator, reportError: reportError)
      {
        // Unlike GenerateXmlElement, a missing name throws here.
        var originalName = element.Attribute("name")?.Value ?? throw new ArgumentNullException();
        // The generated Create and fork code refers to these names; for example, "Foo" gives
        // FooLocalWarning and FooGlobalWarning.
        myLocalClassName = originalName + "LocalWarning";
        myGlobalClassName = originalName + "GlobalWarning";
      }

      /// <summary>
      /// The abstract base opts out of the configurable-severity attribute and quick-fix
      /// registration; the Local and Global classes keep the inherited behaviour.
      /// </summary>
      protected override bool SuppressConfigurableSeverityAttribute => true;
      protected override bool RegisterQuickfixes => false;

      /// <summary>
      /// Emits no attributes on the abstract base class.
      /// </summary>
      protected override void GenerateAttributes()
      {
      }

      /// <summary>
      /// In C#, the header lists the base class, the main highlighting interface, the generator's
      /// and element's interfaces, and the optional format-argument and fork interfaces. In VB, it
      /// lists only the base class, IHighlighting and the generator's interfaces. Only the C#
      /// branch opens a brace.
      /// </summary>
      protected override void GenerateClassHeader()
      {
        var baseClass = myGenerator.BaseClass;
        var baseInterfaces = myGenerator.BaseInterfaces;

        if (myLanguageType == LanguageType.CSHARP)
        {
          var mainInterface = myMessageIsRichText ? "IRichTextToolTipHighlighting" : "IHighlighting";
          var inheritance = baseClass != null ? baseClass + ", " + mainInterface : mainInterface;
          if (baseInterfaces != null)
            inheritance += ", " + baseInterfaces;
          if (myBaseInterfaces != null)
            inheritance += ", " + myBaseInterfaces;
          if (CanProvideFormattingArguments)
            inheritance += ", IHighlightingWithFormatArguments";
          if (ForkTranslation)
            inheritance += ", ISupportsContentModelForkTranslation";
          
          PrintLine("public abstract partial class " + Name + " : " + inheritance);
          PrintLine("{");
        }
        else if (myLanguageType == LanguageType.VB)
        {
          PrintLine("Public MustInherit Partial Class " + Name);
          if (baseClass != null)
          {
            PrintLine("  Inherits " + baseClass);
          }
          PrintLine("  Implements IHighlighting");
          if (baseInterfaces != null)
          {
            // Empty entries are dropped, but each name keeps its surrounding spaces.
            var inheritedInterfaces = baseInterfaces.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var inheritedInterface in inheritedInterfaces)
            {
              PrintLine("  Implements " + inheritedInterface);
            }
          }
        }
      }

      protected override void GenerateClassBody()
      {
        // The factory is written before the inherited body members.
        GenerateFactoryMethod();
        base.GenerateClassBody();
      }

      private void GenerateFactoryMethod()
      {
        if (myLanguageType == LanguageType.CSHARP)
        {
          // Each parameter is followed by ", " so that isGlobal can be appended last. For example,
          // parameters (string name, int count) give "string name, int count, bool isGlobal".
          var parametersList =
            myParameters.Aggregate(string.Empty, (current, t) => current + t.TypeName + " " + t.ParameterName + ", ");
          parametersList += "bool isGlobal";
          // The NotNull annotation is added only when the generated code has nullable annotations
          // off.
          if (!myGenerator.NullableEnable)
          {
            PrintLine("[JetBrains.Annotations.NotNull]");
          }
          PrintLine("[JetBrains.Annotations.Pure]");

          PrintLine("public static " + Name + " Create(" + parametersList + ")");
          PrintLine("{");

          var constructorArguments = new System.Text.StringBuilder();
          constructorArguments.Append("(");
          // Builds the argument list without a trailing comma; the example above gives "(name,
          // count)", which is reused for both new-expressions.
          for (var i = 0; i < myParameters.Count; i++)
          {
            if (i > 0)
            {
              constructorArguments.Append(", ");
            }

            constructorArguments.Append(myParameters[i].ParameterName);
          }

          constructorArguments.Append(")");
          var constructorArgs = constructorArguments.ToString();
          // The generated factory picks the concrete class at run time from the isGlobal flag.
          PrintLine("if (isGlobal)");
          PrintLine("{");
          PrintLine("  return new " + myGlobalClassName + constructorArgs + ";");
          PrintLine("}");
          PrintLine("else");
          PrintLine("{");
          PrintLine("  return new " + myLocalClassName + constructorArgs + ";");
          PrintLine("}");

          PrintLine("}");
        }
        else if (myLanguageType == LanguageType.VB)
        {
          // Same scheme as the C# branch, in VB order: "name As String, isGlobal As Boolean".
          var parametersList =
            myParameters.Aggregate(string.Empty,
              (current, t) => current + t.ParameterName + " As " + t.TypeName + ", ");
          parametersList += "isGlobal As Boolean";

          PrintLine("Public Shared Function Create(" + parametersList + ") As " + Name);

          var constructorArguments = new System.Text.StringBuilder();
          constructorArguments.Append("(");
          for (var i = 0; i < myParameters.Count; i++)
          {
            if (i > 0)
            {
              constructorArguments.Append(", ");
            }

            constructorArguments.Append(myParameters[i].ParameterName);
          }

          constructorArguments.Append(")");
          var constructorArgs = constructorArguments.ToString();

          PrintLine("If (isGlobal) Then");
          PrintLine("Return New " + myGlobalClassName + constructorArgs);
          PrintLine("Else");
          PrintLine("Return New " + myLocalClassName + constructorArgs);
          PrintLine("End If");

          PrintLine("End Function");
        }

        PrintLine("");
      }

      protected override string NameSuffix
      {
        get { return "WarningBase"; }
      }

      protected override string DefaultSeverity
      {
        // Throws if read. The severity belongs to the Local and Global classes, whose default is
        // "WARNING".
        get { throw new InvalidOperationException(); }
      }

      /// <summary>
      /// The generated Create call keeps the subclass by testing the runtime type, so a forked
      /// Global instance stays Global.
      /// </summary>
      protected override string CreateCSharpForkedHighlightingInstance(string constructorArguments)
      {
        return $"return Create({constructorArguments}, isGlobal: this is {myGlobalClassName});";
      }
    }

    private class DerivedWarningClass : HighlightingBase
    {
      private readonly string myBaseClassName;

      public DerivedWarningClass(string baseClassName, bool isReference, XElement element,
        QuickFixRegistrarComponent quickFixRegistrarComponent, SeverityRegistrarComponent severityRegistrarComponent,
        CodeCleanupRegistrarComponent codeCleanupRegistrarComponent,
        ErrorDescriptionGenerator generator, Action<string> reportError)
        : base(element, isReference, quickFixRegistrarComponent, severityRegistrarComponent, codeCleanupRegistrarComponent, generator, reportError)
      {
        myBaseClassName = baseClassName;

        // Sets "WARNING" only when the field is still null after the base constructor.
        myOverlapResolvePolicy ??= "WARNING";
      }

      protected override void GenerateClassHeader()
      {
        if (myLanguageType == LanguageType.CSHARP)
        {
          PrintLine("public sealed partial class " + Name + " : " + myBaseClassName);
          PrintLine("{");
        }
        else if (myLanguageType == LanguageType.VB)
        {
          PrintLine("Public NotInheritable Partial Class " + Name);
          PrintLine("  Inherits " + myBaseClassName);
        }
      }

      /// <summary>
      /// Emits only the constant and the constructor; every other member comes from the generated
      /// base class.
      /// </summary>
      protected override void GenerateClassBody()
      {
        GenerateHighlightingConstant();
        GenerateConstructor();
      }

      /// <summary>
      /// Emits a pass-through constructor whose parameters follow myParameters, the same order the
      /// base factory uses. For example, (string name, int count) gives a constructor with those
      /// parameters and ": base(name, count)".
      /// </summary>
      protected override void GenerateConstructor()
      {
        if (myLanguageType == LanguageType.CSHARP)
        {
          var constructorParameters = string.Empty;
          for (var i = 0; i < myParameters.Count; i++)
          {
            if (i > 0)
            {
              constructorParameters += ", ";
            }
            constructorParameters += myParameters[i].TypeName + " " + myParameters[i].ParameterName;
          }

          PrintLine("public " + Name + "(" + constructorParameters + ")");

          var baseConstructorCall = new System.Text.StringBuilder();
          baseConstructorCall.Append("  : base(");
          for (var i = 0; i < myParameters.Count; i++)
          {
            if (i > 0)
            {
              baseConstructorCall.Append(", ");
            }

            baseConstructorCall.Append(myParameters[i].ParameterName);
          }

          baseConstructorCall.Append(")");
          PrintLine(baseConstructorCall.ToString());

          PrintLine("{");
          PrintLine("}");
        }
        else if (myLanguageType == LanguageType.VB)
        {
          var constructorParameters = string.Empty;
          for (var i = 0; i < myParameters.Count; i++)
          {
            if (i > 0)
            {
              constructorParameters += ", ";
            }

            constructorParameters += "ByVal " + myParameters[i].ParameterName + " As " + myParameters[i].TypeName;
          }

          PrintLine("Public Sub New(" + constructorParameters + ")");

          var baseConstructorCall = new System.Text.StringBuilder();
          baseConstructorCall.Append("  MyBase.New(");
          for (var i = 0; i < myParameters.Count; i++)
          {
            if (i > 0)
            {
              baseConstructorCall.Append(", ");
            }

            baseConstructorCall.Append(myParameters[i].ParameterName);
          }

          baseConstructorCall.Append(")");
          PrintLine(baseConstructorCall.ToString());

          PrintLine("End Sub");
        }

        PrintLine("");
      }

      protected override string NameSuffix
      {
        get { return "Warning"; }
      }

      protected override string DefaultSeverity
      {
        get { return "WARNING"; }
      }
    }
  }
}
