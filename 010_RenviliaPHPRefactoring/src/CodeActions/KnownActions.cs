using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    /// <summary>
    /// Options for sorting use statements.
    /// </summary>
    [Flags]
    public enum SortUsesFlags
    {
        #region Sort Directives

        /// <summary>
        /// Sort the use statements alphabetically.
        /// </summary>
        Alphabetic = 0x0001,

        /// <summary>
        /// Sort the use statements by length.
        /// </summary>
        ByLength = 0x0002,

        /// <summary>
        /// Sort the use statements alphabetically and case sensitive.
        /// </summary>
        CaseSensitive = 0x0004,

        #endregion

        #region Configuration

        /// <summary>
        /// Remove the unused use statements.
        /// </summary>
        RemoveUnused = 0x0008,

        /// <summary>
        /// Insert a new line between multiple namespaces.
        /// </summary>
        NewLineBetweenSections = 0x0010,

        /// <summary>
        /// Create Group for each namespace.
        /// </summary>
        CreateGroups = 0x0020,

        #endregion

        // categories
        /// <summary>
        /// Combination of <see cref="Alphabetic"/> and <see cref="ByLength"/>.
        /// </summary>
        IsSort = Alphabetic | ByLength,

        /// <summary>
        /// Combination of <see cref="NewLineBetweenSections"/> and <see cref="Alphabetic"/>.
        /// </summary>
        Default = 0x0010 | Alphabetic,

        /// <summary>
        /// Same value as <see cref="NewLineBetweenSections"/>.
        /// </summary>
        DefaultRemoveUnused = 0x0010
    }

    /// <summary>
    /// Can be set to replace only the selected expression or every matching expression in scope.
    /// </summary>
    public interface IExtractConstantCodeAction : IExtractCodeAction, ICompoundCodeAction, ICodeActionWithPlaceholder
    {
        /// <summary>
        /// This CodeAction will replace also similar expressions and not only the selected one.
        /// </summary>
        /// <returns></returns>
        IExtractConstantCodeAction WithReplaceAllInScope();

        /// <summary>
        /// This CodeAction will replace only current expression and no other similiar
        /// </summary>
        /// <returns></returns>
        IExtractConstantCodeAction WithReplaceOnlyExpression();
    }
}
