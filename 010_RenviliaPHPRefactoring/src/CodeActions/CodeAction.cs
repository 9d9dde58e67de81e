using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    /// <summary>
    /// A refactoring or quick fix that computes text edits for a span of the buffer.
    /// </summary>
    public interface ICodeAction
    {
        /// <summary>
        /// Gets the action title.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Specific information about this code action.
        /// </summary>
        CodeActionInfo Info { get; }

        /// <summary>
        /// Period in source code where the code acion is applicable.
        /// </summary>
        Span AppliableSpan { get; }

        /// <summary>
        /// Determines whether the code action can be applied on given tokens at given position.
        /// </summary>
        bool IsAppliable(TokensBuffer tokens, int position);

        /// <summary>
        /// Gets text modification of a single continuous block.
        /// </summary>
        TextReplacement Apply(TokensBuffer tokens, int position);
    }

    /// <summary>
    /// Multiple modifications of one file.
    /// </summary>
    public interface ICompoundCodeAction : ICodeAction
    {
        /// <summary>
        /// Returns multiple text modifications of one file.
        /// </summary>
        IEnumerable<TextReplacement> Apply(TokensBuffer tokens, int position);
    }

    /// <summary>Interface for Error Review code action, which are applied in error window</summary>
    public interface IErrorFixCodeAction : ICodeAction
    {
        /// <summary>Error on which is code action applied</summary>
        ControlFlow.Analysis.Errors.CommonError Error { get; }
    }

    /// <summary>Code action, which modifies document with placeholder that is required to complete by the user.</summary>
    public interface ICodeActionWithPlaceholder
    {
        /// <summary>Placeholder in string.</summary>
        string Placeholder { get; }

        /// <summary>Default placeholder value.</summary>
        string DefaultValue { get; }
    }

    /// <summary>
    /// Category of a code action.
    /// </summary>
    public enum CodeActionType
    {
        Unknown,
        QuickFix,
        OrganizeUses,
        Refactor,
        RefactorExtract,
        RefactorInline,
    }

    /// <summary>
    /// Resolves CodeActions for given element and its position.
    /// </summary>
    internal interface ICodeActionProvider
    {
        /// <summary>
        /// The element type this provider resolves actions for; a provider is meant to be called
        /// only with elements of this type.
        /// </summary>
        Type ElementType { get; }

        void Resolve(IList<ICodeAction> result, IProjectContainer project, ILangElement element, Span range);
    }

    /// <summary>
    /// Resolves CodeActions for given element and its position.
    /// </summary>
    interface ICodeActionProvider<TElement> : ICodeActionProvider where TElement : ILangElement
    {
        /// <summary>
        /// Resolve CodeActions available for given element and its position.
        /// </summary>
        /// <param name="result">Where to add resulting CodeActions.</param>
        /// <param name="project">Selected project context.</param>
        /// <param name="element">Source element to recognize applicable CodeActions.</param>
        /// <param name="range">Position in <paramref name="element"/> where to &quot;activate&quot; CodeActions.</param>
        void Resolve(IList<ICodeAction> result, IProjectContainer project, TElement element, Span range);
    }
}
