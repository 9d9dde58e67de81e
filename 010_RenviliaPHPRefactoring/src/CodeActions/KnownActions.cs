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
        /// <summary>
        /// No sorting, no removal.
        /// </summary>
        None = 0,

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

        /// <summary>
        /// Sort the names in reverse order (Z to A, or longest first with <see cref="ByLength"/>); the
        /// class, function and const sections keep their order.
        /// </summary>
        Descending = 0x0040,

        /// <summary>
        /// Names of PHP itself (global names such as <c>use Exception;</c> or <c>use function strlen;</c>)
        /// sort before the namespaced ones.
        /// </summary>
        SortByPhpFunctionsAndConstants = 0x0080,

        /// <summary>
        /// Global names (PHP's own classes, functions and constants) sort after the namespaced ones.
        /// </summary>
        BuiltinTypesLast = 0x0100,

        /// <summary>
        /// Uses of the same resolved name are ordered by their alias (a use without alias first).
        /// </summary>
        ResolutionFirst = 0x0200,

        /// <summary>
        /// An inserted use goes before an existing use of the same rank (the same name under an alias)
        /// instead of being dropped as its duplicate.
        /// </summary>
        AutoImportCandidatesFirst = 0x0400,

        /// <summary>
        /// An inserted <c>use function</c> or <c>use const</c> is not merged into a group use without
        /// that prefix.
        /// </summary>
        DistinguishUsePrefixes = 0x0800,

        /// <summary>
        /// When sorting, every repeated use is dropped, not only one next to its copy.
        /// </summary>
        OrganizeWhenSortUses = 0x1000,

        /// <summary>
        /// When sorting, the class, function and const sections are separated by a blank line (PSR-12).
        /// </summary>
        ApplyPsrStyleWhenSortUses = 0x2000,

        /// <summary>
        /// Same as <see cref="Alphabetic"/>: A to Z.
        /// </summary>
        Ascending = Alphabetic,

        /// <summary>
        /// Same as <see cref="Alphabetic"/>: by the text of the names.
        /// </summary>
        SortText = Alphabetic,

        /// <summary>
        /// Same as <see cref="ByLength"/>.
        /// </summary>
        SortByNamespaceLength = ByLength,

        /// <summary>
        /// Same as <see cref="CaseSensitive"/>: names are compared ordinally.
        /// </summary>
        OrdinalSortUses = CaseSensitive,

        /// <summary>
        /// Same as <see cref="CaseSensitive"/>.
        /// </summary>
        SortCaseSensitive = CaseSensitive,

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

        /// <summary>
        /// Same as <see cref="RemoveUnused"/>.
        /// </summary>
        RemoveUnusedUses = RemoveUnused,

        /// <summary>
        /// Same as <see cref="NewLineBetweenSections"/>, the spacing of <see cref="Default"/>.
        /// </summary>
        DefaultSpacing = NewLineBetweenSections,

        /// <summary>
        /// Same as <see cref="CreateGroups"/>.
        /// </summary>
        CreateGrouping = CreateGroups,

        #endregion

        // categories
        /// <summary>
        /// Combination of <see cref="Alphabetic"/>, <see cref="ByLength"/> and <see cref="Descending"/>.
        /// </summary>
        IsSort = Alphabetic | ByLength | Descending,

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
