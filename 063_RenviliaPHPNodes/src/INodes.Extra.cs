using System;
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// Node that completion inserts by replacing a span of the text.
    /// </summary>
    public interface INodeWithCompletionText
    {
        /// <summary>
        /// Text to insert; <c>null</c> inserts the name of the node.
        /// </summary>
        string Replacement { get; }

        /// <summary>
        /// Span of the text to replace, or <see cref="Span.Invalid"/> for the word at the caret.
        /// </summary>
        Span ReplacementSpan { get; }
    }

    /// <summary>
    /// Maps positions of a parsed text to the file it was made from (e.g. a template), kept as a
    /// property of the <see cref="SourceUnit"/>.
    /// </summary>
    public interface ISpanMapping
    {
        /// <summary>
        /// Gets the text of the source file.
        /// </summary>
        bool TryGetSourceText(out string text);

        /// <summary>
        /// Maps a position of the parsed text to a position of the source file.
        /// </summary>
        bool TryMapToSource(int position, out int sourcePosition);

        /// <summary>
        /// Maps a position of the parsed text to a line and column of the source file.
        /// </summary>
        bool TryMapToSource(int position, out int line, out int column);
    }

    /// <summary>
    /// Creates <see cref="INodeSpan"/> for spans of a parsed file, kept as a property of the <see cref="SourceUnit"/>.
    /// </summary>
    public interface INodeSpanFactory
    {
        INodeSpan CreateNodeSpan(SourceUnit unit, Span span);
    }

    /// <summary>
    /// Node declared by a PHPDoc tag (<c>@method</c>, <c>@property</c>) rather than by code.
    /// </summary>
    public interface INodeFromDocComment
    {
    }

    /// <summary>
    /// Node made from an element of the syntax tree.
    /// </summary>
    public interface INodeWithElement
    {
        LangElement Element { get; }
    }

    /// <summary>
    /// Node with a help page.
    /// </summary>
    public interface INodeWithHelp
    {
        /// <summary>
        /// Address of the help page, or <c>null</c>.
        /// </summary>
        string F1HelpUrl { get; }
    }

    /// <summary>
    /// Node whose type is known as text (e.g. a PHPDoc type of a library variable).
    /// </summary>
    public interface INodeWithTypeString
    {
        string TypeString { get; }
    }

    /// <summary>
    /// Node with a PHPDoc comment.
    /// </summary>
    public interface INodeWithDocBlock
    {
        /// <summary>
        /// The PHPDoc block, or <c>null</c>.
        /// </summary>
        IDocBlock DocBlock { get; }
    }

    /// <summary>
    /// Member that completion may offer regardless of its <c>static</c> modifier (e.g. magic
    /// methods forwarded by <c>__call</c> and <c>__callStatic</c>).
    /// </summary>
    public interface INodeWithCompletionProperties
    {
        /// <summary>
        /// Offered after <c>-&gt;</c>.
        /// </summary>
        bool CompleteAsInstanceMember { get; }

        /// <summary>
        /// Offered after <c>::</c>.
        /// </summary>
        bool CompleteAsStaticMember { get; }
    }

    /// <summary>
    /// Function that documents the exceptions it throws.
    /// </summary>
    public interface INodeWithThrows
    {
        /// <summary>
        /// Pairs of the exception type and its description.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> Exceptions { get; }
    }

    /// <summary>
    /// Node with a "see also" reference (PHPDoc <c>@see</c>, a manual page).
    /// </summary>
    public interface INodeWithSeeAlso
    {
        /// <summary>
        /// The reference, or <c>null</c>.
        /// </summary>
        string SeeAlso { get; }
    }

    /// <summary>
    /// Which members of a type are listed by <see cref="ITypeNodeEx"/>.
    /// </summary>
    [Flags]
    public enum TypeMemberFilter
    {
        /// <summary>
        /// Nothing.
        /// </summary>
        Reset = 0,

        /// <summary>
        /// Members declared by the type itself.
        /// </summary>
        Declared = 1,

        /// <summary>
        /// Members of the traits the type uses.
        /// </summary>
        Traits = 2,

        /// <summary>
        /// Members declared by PHPDoc tags (<c>@method</c>, <c>@property</c>).
        /// </summary>
        PhpDoc = 4,

        /// <summary>
        /// Members of the base types.
        /// </summary>
        Inherits = 8,

        Static = 16,

        Instance = 32,

        Public = 64,

        Protected = 128,

        /// <summary>
        /// Abstract members only.
        /// </summary>
        AbstractOnly = 256,

        /// <summary>
        /// Only the members that type extensions (frameworks) add, not those of the type.
        /// </summary>
        NotResolveOriginalMembers = 512,

        /// <summary>
        /// Trait members are listed under their own names, not under their aliases.
        /// </summary>
        DoNotResolveAliasedMembers = 1024,

        /// <summary>
        /// What a type lists by default: its own, trait and PHPDoc members, static and instance.
        /// </summary>
        DefaultFlags = Declared | Traits | PhpDoc | Static | Instance,

        All = DefaultFlags | Inherits,

        DefaultBehavior = DefaultFlags,
        DeclaredOnly = Declared,
        Local = Declared,
        Inherited = Inherits,
        IncludingInherited = Inherits,
        NonStatic = Instance,
        MagicStatic = PhpDoc | Static,
        Property = DefaultFlags,
        Fields = NotResolveOriginalMembers,
        AllExcludingInaccessible = All | Public | Protected,
    }

    /// <summary>
    /// Type node that can list its members by a <see cref="TypeMemberFilter"/>.
    /// </summary>
    public interface ITypeNodeEx : ITypeNode
    {
        /// <param name="visited">Types already listed, to stop cycles of traits; may be <c>null</c>.</param>
        IEnumerable<IMethodNode> GetMethods(HashSet<QualifiedName> visited = null, TypeMemberFilter filter = TypeMemberFilter.DefaultFlags);

        IEnumerable<IFieldNode> GetFields(HashSet<QualifiedName> visited = null, TypeMemberFilter filter = TypeMemberFilter.DefaultFlags);

        IEnumerable<IConstantNode> GetConstants(HashSet<QualifiedName> visited = null, TypeMemberFilter filter = TypeMemberFilter.DefaultFlags);
    }
}
