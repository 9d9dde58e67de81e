/*
 * Wraps a syntax element that declares a constant and resolves its name, initializer and doc
 * comment. It handles both global const declarations and define() calls.
 */
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;

namespace PHP.VisualStudio.Language.Ast
{
    public struct ConstantDeclarationInfo
    {
        /// <summary>
        /// One of <see cref="Renvilia.PHP.Syntax.Ast.GlobalConstantDecl"/>, <see cref="Renvilia.PHP.Syntax.Ast.ConstantDecl"/> or <see cref="Renvilia.PHP.Syntax.Ast.DirectFcnCall"/>.
        /// </summary>
        public LangElement Element { get; }

        public bool TryResolveConstant(out QualifiedNameRef name, out Expression value, out IDocBlock phpdoc)
        {
            if (Element is GlobalConstantDecl GCD)
            {
                name = GCD.GetQualifiedName();
                value = GCD.Initializer;
                // If the declaration has no doc block of its own, the doc block of its containing
                // element is used instead.
                phpdoc = GCD.PHPDoc ?? GCD.ContainingElement.GetPHPDoc();
                return true;
            }
            else if (Element.IsDefineCall(out name, out value))
            {
                phpdoc = Element.GetPHPDoc() ?? Element.ContainingElement.GetPHPDoc();
                // The value may already be set even when no name was resolved, and in that case
                // the method returns false.
                return name.HasValue;
            }

            // out *
            name = QualifiedNameRef.Invalid;
            value = null;
            phpdoc = null;
            return false;
        }

        /// <summary>
        /// Gets a declaration info.
        /// </summary>
        /// <param name="element">Element. Cannot be <c>null</c>.</param>
        /// <returns>Initialized constant declaration.</returns>
        public static ConstantDeclarationInfo Create(LangElement element)
        {
            return new ConstantDeclarationInfo(element);
        }

        /// <summary>
        /// Instances come only from Create, which rejects a null element.
        /// </summary>
        ConstantDeclarationInfo(LangElement element)
        {
            Element = element ?? throw new ArgumentNullException(nameof(element));
        }
    }
}
