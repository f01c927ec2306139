/*
 * Maps type names used in generated highlightings to a pointer type, a pointer-creation method and
 * a lookup method. Every lookup goes through Classify: an exact map entry wins, then a name ending
 * in "Suggestion" is a code style suggestion, and anything else is a tree node. The map starts
 * with built-in entries, and Initialize adds configured names, so it must run before the Get
 * methods for configured types to be seen. IsIgnorableType separately marks primitive and range
 * types that need no pointer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace JetBrains.MelbeTra.Build.Tools
{
  public sealed class PointersTable
  {
    enum Kind
    {
      // Regular IPointer<T>
      /// <summary>The type is an AST node</summary>
      TreeNode,

      /// <summary>The type is an IDeclaredElement</summary>
      DeclaredElement,

      // Simple pointers, no <T>
      /// <summary>The type is an IReference</summary>
      Reference,
      /// <summary>The type is an IType</summary>
      Type,

      /// <summary>The type is an ICodeStyleSuggestion</summary>
      CodeStyleSuggestion,

      // Use the configured information
      Custom
    }

    // Describes how to handle an unknown type.
    private readonly struct PointerInfo
    {
      /// <summary>
      /// Each custom name, when not null, overrides its kind's default on its own, so a Custom
      /// entry may set only some of them.
      /// </summary>
      private readonly Kind myKind;
      private readonly string? myCustomPointerTypeName;
      private readonly string? myCustomCreatePointerName;
      private readonly string? myCustomFindMethodName;

      public PointerInfo(Kind kind, string? customPointerTypeName = null, string? customCreatePointerName = null,
        string? customFindMethodName = null)
      {
        myKind = kind;
        myCustomPointerTypeName = customPointerTypeName;
        myCustomCreatePointerName = customCreatePointerName;
        myCustomFindMethodName = customFindMethodName;
      }

      /// <summary>
      /// Reference, Type and CodeStyleSuggestion ignore typeName. For example, TreeNode with
      /// "IFooNode" gives "ITreeNodePointer&lt;IFooNode&gt;", and a Custom kind without a pointer
      /// type name falls to the last arm.
      /// </summary>
      [SuppressMessage("MelbeTra", "PossibleNullReferenceException")]
      public string GetPointerTypeName(string typeName)
      {
        if (myCustomPointerTypeName != null)
          return myCustomPointerTypeName;

        return myKind switch
        {
          Kind.TreeNode => $"ITreeNodePointer<{typeName}>",
          Kind.DeclaredElement => $"IDeclaredElementPointer<{typeName}>",
          Kind.Reference => "IReferencePointer",
          Kind.Type => "ITypePointer",
          Kind.CodeStyleSuggestion => "ICodeStyleSuggestionPointer",
          _ => $"ITreeNodePointer<{typeName}>"
        };
      }

      /// <summary>
      /// A Custom entry from configuration without a create attribute falls back to
      /// "CreatePointer".
      /// </summary>
      [SuppressMessage("MelbeTra", "PossibleNullReferenceException")]
      public string GetCreatePointerName()
      {
        if (myCustomCreatePointerName != null)
          return myCustomCreatePointerName;

        return myKind switch
        {
          Kind.TreeNode => "CreateTreeElementPointer",
          Kind.DeclaredElement => "CreateElementPointer",
          Kind.Reference => "CreateReferencePointer",
          Kind.Type => "CreatePointer",
          Kind.CodeStyleSuggestion => "CreatePointer",
          Kind.Custom => "CreatePointer",
          _ => "CreateTreeElementPointer"
        };
      }

      /// <summary>
      /// A Custom entry without a find attribute falls back to "Find".
      /// </summary>
      [SuppressMessage("MelbeTra", "PossibleNullReferenceException")]
      public string GetFindMethodName()
      {
        if (myCustomFindMethodName != null)
          return myCustomFindMethodName;

        return myKind switch
        {
          Kind.TreeNode => "GetTreeNode",
          Kind.DeclaredElement => "FindDeclaredElement",
          Kind.Reference => "GetReference",
          Kind.Type => "FindType",
          Kind.CodeStyleSuggestion => "Find",
          Kind.Custom => "Find",
          _ => "Find"
        };
      }
    }

    // Well known declared elements. Anything else that ends with "Suggestion" is considered a code style suggestion
    static readonly string[] ourWellKnownDeclaredElements =
    {
      "IClrDeclaredElement", "ITypeElement", "ITypeMember", "IAttributesOwner", "IParametersOwner", "IParameter",
      "IClass", "IStruct", "IRecord", "IInterface", "IEnum", "IDelegate", "ITypeParameter", "ITypeParametersOwner",
      "IField", "IEvent", "IFunction", "IOperator", "IProperty", "IMethod", "IConstructor", "IOverridableMember",
      "IAnonymousMethod", "ITypeOwner", "ILocalVariable", "INamespace"
    };

    static readonly string[] ourWellKnownTypes =
    {
      // true interfaces, no impl
      "IArrayType", "IDeclaredType", "IPointerType", "IMultitype", "IFunctionPointerType", "IAnonymousType"
    };

    private readonly Dictionary<string, PointerInfo> myMap = new()
    {
      { "ITreeNode", new PointerInfo(Kind.TreeNode, "ITreeNodePointer<ITreeNode>") },
      { "IDeclaredElement", new PointerInfo(Kind.DeclaredElement, "IDeclaredElementPointer<IDeclaredElement>") },
      { "IReference", new PointerInfo(Kind.Reference) },
      { "IType", new PointerInfo(Kind.Type) },
      { "ICodeStyleSuggestion", new PointerInfo(Kind.CodeStyleSuggestion) },
      { "ITreeRange", new PointerInfo(Kind.Custom, "ITreeRangePointer", "CreateTreeRangePointer", "GetTreeRange") }
    };

    /// <summary>
    /// Uses the indexer, so a name listed twice or already in the initial map is overwritten rather
    /// than raising an error.
    /// </summary>
    public PointersTable()
    {
      foreach (var name in ourWellKnownDeclaredElements)
      {
        myMap[name] = new PointerInfo(Kind.DeclaredElement);
      }

      foreach (var type in ourWellKnownTypes)
      {
        myMap[type] = new PointerInfo(Kind.Type);
      }
    }

    public void Initialize(XElement pointersElement)
    {
      // If any of the following are missing, it's not fatal
      // Entries are comma separated full names (namespace included)
      XElement? element = pointersElement.Element("DeclaredElements");
      // Matches only when the element exists. Its Value is the element's text, so "A.IFoo, A.IBar"
      // adds both trimmed names as declared elements and overwrites any existing entries.
      if (element is { Value: { } value })
      {
        foreach (var name in value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
          myMap[name.Trim()] = new PointerInfo(Kind.DeclaredElement);
        }
      }
      
      foreach (var customElement in pointersElement.Elements("Custom"))
      {
        // type and pointerType are required, and a missing one throws NullReferenceException. Add
        // throws ArgumentException for a type already in the map, including built-in names such as
        // ITreeNode.
        var type = customElement.Attribute("type")!.Value;
        var pointerType = customElement.Attribute("pointerType")!.Value;
        var create = customElement.Attribute("create")?.Value;
        var find = customElement.Attribute("find")?.Value;
        myMap.Add(type, new PointerInfo(Kind.Custom, pointerType, create, find));
      }
    }

    /// <summary>
    /// Null is not ignorable. Names are compared exactly and case-sensitively, so "Int32" matches
    /// but "System.Int32" does not.
    /// </summary>
    public bool IsIgnorableType(string? typeName)
    {
      if (typeName == null) return false;

      switch (typeName)
      {
        case "char":
        case "bool":
        case "int":
        case "Int32":
        case "string":
        case "String":
        case "RichText":
        case "TextRange":
        case "DocumentRange":
        case "JetBrains.DocumentModel.DocumentRange":
          return true;  
      }

      // Token node types are classes, but don't have pointers (and probably don't need to be modelled explicitly)
      if (typeName.EndsWith("TokenNodeType"))
        return true;

      return false;
    }

    /// <summary>
    /// The dictionary lookup is exact and case-sensitive, so a mapped name overrides the suffix
    /// rule. For example, an unmapped "IFooSuggestion" gives CreatePointer and Find, while
    /// "IFooDeclaration" gives ITreeNodePointer&lt;IFooDeclaration&gt;, CreateTreeElementPointer
    /// and GetTreeNode.
    /// </summary>
    private PointerInfo Classify(string typeName)
    {
      // Is this a well known type? Our list includes declared elements and selected nodes and types
      if (myMap.TryGetValue(typeName, out var info))
        return info;

      // Anything ending with "Suggestion" is a code style suggestion
      if (typeName.EndsWith("Suggestion"))
        return new PointerInfo(Kind.CodeStyleSuggestion);

      // Anything else is a tree node
      return new PointerInfo(Kind.TreeNode);
    }

    /// <summary>
    /// Each call classifies the name again; nothing is cached between the three methods.
    /// </summary>
    public string GetPointerType(string typeName) => Classify(typeName).GetPointerTypeName(typeName);
    public string GetCreatePointerName(string typeName) => Classify(typeName).GetCreatePointerName();
    public string GetFindMethodName(string typeName) => Classify(typeName).GetFindMethodName();
  }
}
