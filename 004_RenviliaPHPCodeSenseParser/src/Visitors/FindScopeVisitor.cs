/*
 * Walks a source unit's syntax tree to find the routine, type, property and naming context that
 * enclose a text position. FindScope first visits the global code, which sets the global routine
 * and the unit's naming as fallbacks. Nested declarations then replace these values only when
 * their span, or for types and routines their doc block, contains the position. Afterwards,
 * AddExtraAliases folds any extra aliases stored on the GlobalCode into a fresh naming context. It
 * must run after the visit because it builds on the naming the visit chose.
 */
using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Ast.DocBlock;

namespace Renvilia.PHP.CodeSense.Parser.Visitors
{
	internal sealed class FindScopeVisitor : TreeVisitor
	{
		/// <summary>
		/// The offset being located; each override compares it with declaration spans.
		/// </summary>
		private readonly int _pos;
		private IRoutine _routine;
		private TypeDecl _type;
		private NamingContext _naming;

		/// <summary>
		/// Output routine node.
		/// </summary>
		public IRoutine Routine { get { return _routine; } }

		/// <summary>
		/// Output type node.
		/// </summary>
		public TypeDecl TypeDecl { get { return _type; } }

		public NamingContext Naming { get { return _naming; } }

		public PropertyDecl Property { get; private set; }

		public static FindScopeVisitor FindScope(GlobalCode code, int position)
		{
			var visitor = new FindScopeVisitor(position);

			visitor.VisitGlobalCode(code);
			visitor.AddExtraAliases(code);

			return visitor;
		}

		private FindScopeVisitor(int position)
		{
			_pos = position;
		}

		void AddExtraAliases(GlobalCode code)
		{
			// Proceeds only when the code carries a non-empty ExtraNamingAlias array and a naming
			// context was found.
			if (code.TryGetProperty(out ParserFactory.ExtraNamingAlias[] extraAliases)
				&& extraAliases != null
				&& extraAliases.Length != 0
				&& this.Naming != null)
			{
				// The new context keeps the current namespace. The extra aliases are added first
				// and the existing aliases after them.
				var naming = new NamingContext(this.Naming.CurrentNamespace);
				foreach (var e in extraAliases)
				{
					switch (e.Kind)
					{
						case AliasKind.Type: naming.AddAlias(e.Alias, e.QualifiedName); break;
						case AliasKind.Function: naming.AddFunctionAlias(e.Alias, e.QualifiedName); break;
						case AliasKind.Constant: naming.AddConstantAlias(e.Alias, e.QualifiedName); break;
					}
				}

				// add previous aliases moving extra aliases up:
				if (this.Naming.Aliases != null)
				{
					foreach (var alias in this.Naming.Aliases)
					{
						switch (alias.Key.Kind)
						{
							case AliasKind.Type: naming.AddAlias(alias.Key.Name, alias.Value); break;
							case AliasKind.Function: naming.AddFunctionAlias(alias.Key.Name, alias.Value); break;
							case AliasKind.Constant: naming.AddConstantAlias(alias.Key.Name, alias.Value); break;
						}
					}
				}

				// The visited naming object is left unchanged; only this visitor's reference
				// points to the merged copy.
				this._naming = naming;
			}
		}

		public override void VisitGlobalCode(GlobalCode x)
		{
			// The global routine is the fallback result when the position lies in no function,
			// method, hook or lambda.
			_routine = RoutineFactory.CreateRoutine(x);
			_naming = x.ContainingSourceUnit.Naming;

			base.VisitGlobalCode(x);
		}

		public override void VisitNamespaceDecl(NamespaceDecl x)
		{
			var span = x.Span;

			if (x.IsSimpleSyntax && x.Body != null)
			{
				// With the simple "namespace X;" syntax, the declarations follow the statement, so
				// the body span is combined in.
				span = Span.Combine(span, x.Body.Span);
			}

			if (_pos < span.Start)
			{
				return;
			}

			// Simple-syntax namespaces skip the end check, so a later one starting before the
			// position overrides an earlier one.
			if (!x.IsSimpleSyntax && _pos > span.End)
			{
				return;
			}


			_naming = x.Naming;

			base.VisitNamespaceDecl(x);
		}

		public override void VisitMethodDecl(MethodDecl x)
		{
			var span = x.Span;
			if (span.Contains(_pos))
			{
				_routine = RoutineFactory.CreateRoutine(x);
				base.VisitMethodDecl(x);
			}
			else
			{
				// A position inside the doc comment still selects the method, but its body is not
				// visited.
				IDocBlock doc = x.PHPDoc;
				if (doc != null)
				{
					span = doc.Span;

					if (span.Contains(_pos))
						_routine = RoutineFactory.CreateRoutine(x);
				}
			}
		}

		public override void VisitPropertyDecl(PropertyDecl x)
		{
			if (x.Span.Contains(_pos))
			{
				// The property is recorded when its span contains the position. Its children are
				// skipped only when the position lies in its doc block.
				this.Property = x;
			}

			var doc = x.PHPDoc;
			if (doc == null || !doc.Span.Contains(_pos))
			{
				base.VisitPropertyDecl(x);
			}
		}

		public override void VisitPropertyHookDecl(PropertyHookDecl x)
		{
			// A hook counts as the routine only when the position is inside its body.
			if (x.Body != null && x.Body.Span.Contains(_pos))
			{
                _routine = RoutineFactory.CreateRoutine(x);
                base.VisitPropertyHookDecl(x);
            }
        }

        public override void VisitTypeDecl(TypeDecl x)
		{
			var span = x.Span;
			if (span.Contains(_pos))
			{
				_type = x;
				base.VisitTypeDecl(x);
			}
			else
			{
				IDocBlock doc = x.PHPDoc;
				if (doc != null)
				{
					span = doc.Span;

					if (span.Contains(_pos))
						_type = x;
				}
			}
		}

		public override void VisitFunctionDecl(FunctionDecl x)
		{
			var span = x.Span;
			if (span.Contains(_pos))
			{
				_routine = RoutineFactory.CreateRoutine(x);
				base.VisitFunctionDecl(x);
			}
			else
			{
				IDocBlock doc = x.PHPDoc;
				if (doc != null)
				{
					span = doc.Span;

					if (span.Contains(_pos))
						_routine = RoutineFactory.CreateRoutine(x);
				}
			}
		}

		public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
		{
			if (x.Span.Contains(_pos))
			{
				// The current routine is passed in as the enclosing one, so nested closures chain
				// to their outer routine.
				_routine = RoutineFactory.CreateRoutine(x, _routine);
				base.VisitLambdaFunctionExpr(x);
			}
		}
	}
}
