/*
 * Abstract base for extract refactorings. A derived class supplies Info and the span of the
 * selected elements, and the action counts as applicable whenever that span is valid. Title is
 * built from Info.Id, and the real edits come from the abstract Apply that returns several
 * replacements.
 */
using System;
using System.Collections.Generic;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Extract
{
	internal abstract class ExtractCodeAction :
		IExtractCodeAction
	{
		public abstract CodeActionInfo Info { get; }

		public string Title => StringExtension.ToUpperFirstChar(StringExtension.AdjustIdentifier(null, Info.Id, StringExtension.NamingConvention.UpperFirstChar));

		protected virtual Span ElementsSpan { get; }
		public Span AppliableSpan => ElementsSpan;

		public virtual string Placeholder => "__new_func_name__";

		public virtual string DefaultValue => "foo";

		public bool IsAppliable(TokensBuffer tokens, int position)
		{
			return ElementsSpan.IsValid;
		}

		public abstract IEnumerable<TextReplacement> Apply(TokensBuffer tokens, int position);

		/// <summary>
		/// A caller using the single-replacement ICodeAction interface gets
		/// TextReplacement.Invalid. Edits come only from the abstract Apply.
		/// </summary>
		TextReplacement ICodeAction.Apply(TokensBuffer tokens, int position)
		{
			return TextReplacement.Invalid;
		}
	}
}
