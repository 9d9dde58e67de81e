using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
	/// <summary>
	/// A single shared instance; the private constructor keeps it the only one.
	/// </summary>
	sealed class QualifiedNameComparer : IEqualityComparer<QualifiedName>
	{
		public bool Equals(QualifiedName x, QualifiedName y) => x.Equals(y);

		public int GetHashCode(QualifiedName obj) => obj.GetHashCode();

		QualifiedNameComparer() { }

		public static readonly QualifiedNameComparer Instance = new QualifiedNameComparer();
	}

	internal static class TraitHelpers
	{
		/// <summary>
		/// A helper to parse Trait statements.
		/// </summary>
		public static TraitsUse[] ParseTraitsUse(ITableType type, string code)
		{
			if (string.IsNullOrEmpty(code))
				return EmptyArray<TraitsUse>.Instance;

			//
			var classCode = "namespace " + type.QualifiedName.NamespacePhpName + " {" +
				string.Format("class {0}{1} {{",
				type.QualifiedName.Name,
				type.BaseClassName.HasValue ? string.Format(" extends \\{0}", type.BaseClassName.QualifiedName) : string.Empty) + code + "}}";

			//
			var sourceUnit = new CodeSourceUnit(classCode, ".php", Encoding.UTF8, Lexer.LexicalStates.ST_IN_SCRIPTING, LanguageFeatures.All);
			var errorSink = new ErrorSink();
			using (var factory = new PhpNodesFactory(sourceUnit, errorSink, LanguageFeatures.All))
			{
				try
				{
					// Parse exceptions are swallowed; whatever AST was built, even a partial one,
					// is still searched for trait uses.
					sourceUnit.Parse(factory, errorSink);
				}
				catch
				{
				}
			}

			// members
			if (sourceUnit.Ast != null)
			{
				var traits = sourceUnit.Ast.ElementsOfType<TraitsUse>().ToArray();
				// The trait uses are detached from the synthetic wrapper class so no caller walks
				// up into it.
				traits.ForEach(t => t.ContainingElement = null);

				return traits;
			}

			//
			return EmptyArray<TraitsUse>.Instance;
		}

		/// <summary>
		/// A traits member enumerator delegate.
		/// </summary>
		public readonly static TypeHelpers.TraitMembersEnumeratorDelegate<TypeHelpers.TraitMethod> s_EnumerateTraitMethods = TypeHelpers.EnumerateTraitMethods;

		/// <summary>
		/// Finds the target method from the traits used in the type.
		/// </summary>
		/// <param name="node">Node for which to find the given method.</param>
		/// <param name="visited">Collection containing the visited classes. Can be <c>null</c> reference.</param>
		/// <param name="name">Name of the method.</param>
		/// <returns>Method.</returns>
		public static ITableFunction? FindTraitMethod(this ITypeNodeWithTraits node, HashSet<QualifiedName>? visited, Name name)
		{
			var traitsUse = node.Traits;

			//
			if (traitsUse.Length != 0)
			{
				// When the caller passes no visited set, a pooled one is used and returned to the
				// pool when the scope ends. Passing the caller's set shares the cycle guard across
				// nested trait lookups.
				using (HashSetPool<QualifiedName>.Scoped(out var temp))
				{
					visited ??= temp;

					// Enumerate traituse
					for (int i = 0; i < traitsUse.Length; ++i)
					{
						// Find method in the trait table
						var method = TypeHelpers.FindTraitMethod(node.Tables, visited, node, traitsUse[i], name);
						if (method != null)
							return method;
					}
				}
			}

			//
			return null;
		}

		/// <summary>
		/// Get trait defined fields from the target class.
		/// </summary>
		/// <param name="node">Node to search in.</param>
		/// <param name="enumerator">Enumerator delegate.</param>
		/// <param name="visited">Current set of visited trait names.</param>
		/// <param name="name">Member name.</param>
		/// <param name="comparison">Names comparison type.</param>
		/// <returns></returns>
		[return: MaybeNull]
		public static T GetMemberFromTrait<T>(this ITypeNodeWithTraits node, string name, TypeHelpers.TraitMembersEnumeratorDelegate<T> enumerator, HashSet<QualifiedName>? visited, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
			where T : IHasName
		{
			var traits = node.Traits;
			if (traits.Length != 0)
			{
				var nodes = node.Tables;
				if (nodes != null)
				{
					// Enumerate traituse
					using (HashSetPool<QualifiedName>.Scoped(out var temp))
					{
						visited ??= temp;

						//
						for (int i = 0; i < traits.Length; ++i)
						{
							var members = enumerator(nodes, visited, node, traits[i]);
							foreach (var item in members)
							{
								// The default comparison ignores case. On duplicates the first
								// match across traits, in declaration order, is returned.
								if (name.Equals(item.Name, comparison))
								{
									return item;
								}
							}
						}
					}
				}
			}

			// not found
			return default;
		}

		/// <summary>
		/// Get trait members.
		/// </summary>
		/// <param name="node">Node to search in.</param>
		/// <param name="enumerator">Enumerator delegate.</param>
		/// <param name="visited">Current set of visited trait names.</param>
		/// <returns></returns>
		public static T[] GetMembersFromTraits<T>(this ITypeNodeWithTraits node, TypeHelpers.TraitMembersEnumeratorDelegate<T> enumerator, HashSet<QualifiedName>? visited)
		{
			//
			var traits = node.Traits;
			if (traits.Length == 0)
				return EmptyArray<T>.Instance;

			using (HashSetPool<QualifiedName>.Scoped(out var temp))
			{
				// The pooled set lives only for this call, so the result must not keep a reference
				// to it.
				return GetMembersFromTraitsSlow<T>(node, enumerator, visited ?? temp);
			}
		}

		static T[] GetMembersFromTraitsSlow<T>(ITypeNodeWithTraits node, TypeHelpers.TraitMembersEnumeratorDelegate<T> enumerator, HashSet<QualifiedName> visited)
		{
			var traits = node.Traits;

			if (traits.Length != 0)
			{
				var nodes = node.Tables;
				if (nodes != null)
				{
					using (ListPool<T>.Scoped(out var results))
					{
						// Enumerate traituse
						for (int i = 0; i < traits.Length; ++i)
						{
							// Members are concatenated in trait order and duplicates are kept.
							results.AddRange(enumerator(nodes, visited, node, traits[i]));
						}

						//
						return results.ToArray();
					}
				}
			}

			//
			return EmptyArray<T>.Instance;
		}

	}
}
