/*
 * Finds the syntax element that starts closest to a position at or after it. Every visited element
 * whose start is at or past the position and earlier than the best so far becomes the new result.
 * Type, function and method declarations that end before the position are not descended into.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;

namespace Renvilia.PHP.CodeSense.Parser.Visitors
{
	internal sealed class FindStmtAfterVisitor : TreeVisitor
	{
		readonly int _pos;
		public FindStmtAfterVisitor(int pos)
		{
			_pos = pos;
		}

		#region Result

		public ILangElement Element
		{
			get { return _element; }
		}
		ILangElement _element = null;

		#endregion

		/// <summary>
		/// Starts at int.MaxValue so the first qualifying element always wins. Because the check is
		/// strict, a tie keeps the element visited first.
		/// </summary>
		int _elementAt = int.MaxValue;
		public override void VisitElement(ILangElement element)
		{
			int elementPos = element.Span.Start;
			if (elementPos >= _pos && elementPos < _elementAt)
			{
				_element = element;
				_elementAt = elementPos;
			}

			base.VisitElement(element);
		}

		public override void VisitTypeDecl(TypeDecl x)
		{
			if (x.Span.End < _pos)
			{
				return;
			}
			base.VisitTypeDecl(x);
		}

		public override void VisitFunctionDecl(FunctionDecl x)
		{
			if (x.Span.End < _pos)
			{
				return;
			}
			base.VisitFunctionDecl(x);
		}

		public override void VisitMethodDecl(MethodDecl x)
		{
			if (x.Span.End < _pos)
			{
				return;
			}
			base.VisitMethodDecl(x);
		}
	}
}
