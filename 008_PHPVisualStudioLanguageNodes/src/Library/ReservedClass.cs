/*
 * Keyword nodes for the reserved class names self, static and parent, each bound to the type
 * declaration it appears in. Names come from the shared syntax names and all three help links
 * point to the same basic OOP manual page. The summaries of self and parent fill a resource text
 * with the current or base class name, while static keeps the resource lookup by keyword name.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using PHP.VisualStudio.Language.Nodes.Manual;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Reserved class <c>self</c>.
    /// </summary>
    public sealed class SelfNode : KeywordNode, IReservedClassNode, INodeWithHelp
    {
        #region ReservedClassNode

        public TypeDecl TypeContext { get; }

        public ReservedTypeRef.ReservedType ReservedType => ReservedTypeRef.ReservedType.self;

        #endregion

        #region ctor

        public SelfNode(TypeDecl type)
            : base(null)
        {
            this.TypeContext = type;
        }

        #endregion

        #region Keyword

        public override string Name => Renvilia.PHP.Syntax.Name.SelfClassName.ToString();

        /// <summary>
        /// string.Format always returns a string, so a summary naming the enclosing class is always
        /// reported.
        /// </summary>
        public override bool TryGetSummary(out string summary) => (summary = string.Format(Resources.PhpManual.oop5_keyword_self, TypeContext.Name)) != null;

        public override string F1HelpUrl => Manual.PhpManualDocRefProvider.GetHelpUrlInternal("language", "oop5.basic");

        #endregion
    }


    /// <summary>
    /// Keeps the inherited summary lookup, so its text comes from the 'php_keyword_' resource for
    /// its name.
    /// </summary>
    public sealed class StaticNode : KeywordNode, IReservedClassNode, INodeWithHelp
    {
        #region ReservedClassNode

        public TypeDecl TypeContext { get; }

        public ReservedTypeRef.ReservedType ReservedType => ReservedTypeRef.ReservedType.@static;

        #endregion

        #region ctor

        public StaticNode(TypeDecl type)
            : base(null)
        {
            this.TypeContext = type;
        }

        #endregion

        #region Keyword

        public override string Name => Renvilia.PHP.Syntax.Name.StaticClassName.ToString();

        public override string F1HelpUrl => PhpManualDocRefProvider.GetHelpUrlInternal("language", "oop5.basic");

        #endregion
    }

    public sealed class ParentNode : KeywordNode, IReservedClassNode, INodeWithHelp
    {
        #region ReservedClassNode

        public TypeDecl TypeContext { get; }

        public ReservedTypeRef.ReservedType ReservedType => ReservedTypeRef.ReservedType.parent;

        #endregion

        #region ctor

        public ParentNode(TypeDecl type)
            : base(null)
        {
            this.TypeContext = type;
        }

        #endregion

        #region Keyword

        public override string Name => Renvilia.PHP.Syntax.Name.ParentClassName.ToString();

        /// <summary>
        /// Without a base class no summary is reported.
        /// </summary>
        public override bool TryGetSummary(out string summary) => (summary = TypeContext.BaseClass != null ? string.Format(Resources.PhpManual.oop5_keyword_parent, TypeContext.BaseClass.ClassName.ToString()) : null) != null;

        public override string F1HelpUrl => PhpManualDocRefProvider.GetHelpUrlInternal("language", "oop5.basic");

        #endregion
    }
}
