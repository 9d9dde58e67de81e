using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// A node that carries custom properties.
    /// </summary>
    public interface IAstNode
    {
        /// <summary>Custom properties of the node.</summary>
        IPropertyCollection Properties { get; }
    }

    /// <summary>
    /// A syntax element with a position in the source code.
    /// </summary>
    public interface ILangElement : IAstNode, ITreeNode
    {
        /// <summary>Element's span in the source code.</summary>
        Span Span { get; }

        /// <summary>The element containing this one, <c>null</c> for the root.</summary>
        ILangElement ContainingElement { get; set; }

        /// <summary>Calls the visitor's method for this element's kind.</summary>
        void VisitMe(TreeVisitor visitor);
    }

    /// <summary>An expression.</summary>
    public interface IExpression : ILangElement
    {
        /// <summary>Kind of the expression.</summary>
        Operations Operation { get; }
    }

    /// <summary>A statement.</summary>
    public interface IStatement : ILangElement
    {
    }

    /// <summary>A block of statements.</summary>
    public interface IBlockStatement : IStatement
    {
        /// <summary>The statements.</summary>
        IList<Statement> Statements { get; }
    }

    /// <summary>A function, method or closure.</summary>
    public interface IFunctionDeclaration : ILangElement
    {
        /// <summary>Parameters.</summary>
        Signature Signature { get; }

        /// <summary>Return type, or <c>null</c>.</summary>
        TypeRef ReturnType { get; }

        /// <summary>The body, <c>null</c> for abstract methods and arrow functions.</summary>
        IBlockStatement Body { get; }
    }

    /// <summary>A function or method, which has a name.</summary>
    public interface INamedFunctionDeclaration : IFunctionDeclaration
    {
        /// <summary>The name as written.</summary>
        NameRef Name { get; }
    }

    /// <summary>A closure or arrow function.</summary>
    public interface ILambdaExpression : IFunctionDeclaration, IExpression
    {
        /// <summary>Whether declared <c>static</c>.</summary>
        bool IsStatic { get; }
    }

    /// <summary>
    /// Base of nodes with a set of custom properties.
    /// </summary>
    public abstract class AstNode : PropertyCollectionClass, IAstNode
    {
        /// <summary>Custom properties of the node.</summary>
        public IPropertyCollection Properties => this;
    }

    /// <summary>
    /// Base class of all syntax tree elements.
    /// </summary>
    public abstract class LangElement : AstNode, ILangElement
    {
        protected LangElement(Span span)
        {
            this.Span = span;
        }

        /// <summary>Element's span in the source code.</summary>
        public Span Span { get; set; }

        /// <summary>The element containing this one, <c>null</c> for the root.</summary>
        public ILangElement ContainingElement { get; set; }

        /// <summary>Calls the visitor's method for this element's kind.</summary>
        public abstract void VisitMe(TreeVisitor visitor);

        /// <summary>The type declaration containing this element, the element itself when it is a type; <c>null</c> outside types.</summary>
        public TypeDecl ContainingType => this.LookupContainingElement<TypeDecl>();

        /// <summary>The source unit of the tree containing this element, <c>null</c> outside a tree.</summary>
        public virtual SourceUnit ContainingSourceUnit
        {
            get
            {
                for (var e = ContainingElement; e != null; e = e.ContainingElement)
                {
                    if (e is LangElement element)
                    {
                        return element.ContainingSourceUnit;
                    }
                }

                return null;
            }
        }
    }

    /// <summary>
    /// Reads and writes the PHPDoc block of a node, kept in its properties.
    /// </summary>
    public static class PHPDocHelpers
    {
        /// <summary>PHPDoc block of the node, or <c>null</c>.</summary>
        public static IDocBlock GetPHPDoc(this IAstNode node) => node?.Properties.GetProperty(typeof(IDocBlock)) as IDocBlock;

        /// <summary>The entries of the PHPDoc block that are <typeparamref name="T"/>, none for <c>null</c>.</summary>
        public static DocBlockEntriesEnumerator<T> OfType<T>(this IDocBlock phpdoc) => new DocBlockEntriesEnumerator<T>(phpdoc?.Entries);

        /// <summary>Sets or removes (<c>null</c>) the PHPDoc block of the node.</summary>
        public static void SetPHPDoc(this IAstNode node, IDocBlock phpdoc)
        {
            if (phpdoc != null)
            {
                node.Properties.SetProperty(typeof(IDocBlock), phpdoc);
                if (node is ILangElement element)
                {
                    phpdoc.ContainingElement = element;
                }
            }
            else
            {
                node.Properties.RemoveProperty(typeof(IDocBlock));
            }
        }
    }
}
