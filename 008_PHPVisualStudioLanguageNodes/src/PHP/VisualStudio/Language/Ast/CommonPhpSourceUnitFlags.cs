using System;
using System.Collections.Immutable;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Properties of source unit that can be accessed without a need for AST.
    /// Allows fast evalution of properties that aren't dependent on the order of files.
    /// They are computed during lexicographical and syntax analysis.
    /// </summary>
    [Flags]
    public enum CommonPhpSourceUnitFlags : byte
    {
        /// <summary>
        /// Whether the source file has declare(strict_types=1);
        /// </summary>
        HasStrictTypes = 0b0000_0001,

        /// <summary>
        /// Whether the source file has only a partial AST available.
        /// This is the case if any error appears in the source file.
        /// </summary>
        HasIncompleteAst = 0b0000_0010,

        /// <summary>
        /// Whether the source code has any syntax error.
        /// Irrelevant to the <see cref="CommonPhpSourceUnitFlags.HasIncompleteAst"/>
        /// since we can still have a valid AST although
        /// there are syntax errors in the source file.
        /// </summary>
        HasSyntaxErrors = 0b0000_0100,

        // Names the language server (052) uses for the flags above.
        None = 0,
        StrictTypes = HasStrictTypes,
        IncompleteAstFlag = HasIncompleteAst,
    }
}
