/*
 * Builds the content of editor quick-info tooltips for PHP symbols and analysis errors as
 * sequences of WpfToken, then returns them either as one plain string or as a WPF ToolTipControl.
 * GetQuickInfoContentAsync is the entry point. It picks a BuildQuickInfo overload by node kind to
 * produce the signature line, and BuildDescription produces the documentation part from the
 * platform message, the doc block summary and the return summary. ConstructTypeName prints type
 * masks by recursing into type arguments, callable signatures and array element types, then sorts
 * and de-duplicates the parts through WpfTokenGroup. Each request creates one TypeRefContext and
 * passes it to every type-printing call, and WPF objects are built only after switching to the
 * main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Globalization;
using Renvilia.VisualStudio;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Editor;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Text;
using Span = Microsoft.VisualStudio.Text.Span;

namespace PHP.VisualStudio.Language.IntelliSense.QuickInfo
{
	/// <summary>
	/// Has no fields, so each call works only from the node and the contexts passed in.
	/// </summary>
	internal static class QuickInfoContentHelper
	{
		/// <summary>
		/// Describes where the type should be placed.
		/// Before the name, after the name, or not printed at all.
		/// </summary>
		public enum TypePlacement
		{
			/// <summary>
			/// Not printed. There isn't any type.
			/// </summary>
			None,

			/// <summary>
			/// Type<br/>
			/// full name type;
			/// </summary>
			Before,

			/// <summary>
			/// : Type
			/// </summary>
			After,
		}

		/// <summary>
		/// For example, 2 gives " (+ 2 other definition(s))". The function, type and constant
		/// quick-info builders append it when the count is positive.
		/// </summary>
		private static WpfToken OverloadsCountToken(int overloadsCount)
			=> new WpfToken(" (+ " + overloadsCount.ToString() + " other definition(s))");

		/// <summary>
		/// Constructs a token containing return type of a function or property. Or an empty sequence if no return type.
		/// </summary>
		/// <param name="node">Node to be inspected, can be <see cref="IFunctionNode"/> or <see cref="IVariableNode"/>.</param>
		/// <param name="tctx">Current type context.</param>
		/// <param name="naming">Current file naming context.</param>
		/// <param name="binding">Current types binding.</param>
		/// <param name="placement">Indicates where should be the type placed.</param>
		public static IEnumerable<WpfToken> ConstructReturnType(INode node, TypeRefContext tctx, NamingContext naming, ICallSiteContext binding, TypePlacement placement)
		{
			// The separator tokens are added around the type according to placement: ": " in front
			// for After, and a trailing space for Before.
			var tokens = new List<WpfToken>();

			// The ": " prefix is added before the node kind is known. The empty-array return below
			// drops it for nodes that are neither functions nor variables.
			if (placement == TypePlacement.After)
			{
				tokens.Add(new WpfToken(": "));
			}

			//
			if (node is IFunctionNode routine)
			{
				// The checks run in a fixed order. A routine returning static prints the static
				// keyword even if it may also never return. Otherwise the never type wins over the
				// computed return type.
				var no_return = routine.NoReturnFlags;
				if (routine.ReturnsStatic)
				{
					tokens.Add(new WpfToken(Renvilia.PHP.Syntax.Name.StaticClassName.Value, WpfTokenType.Keyword));
				}
				else if (no_return.MayNeverReturn())
				{
					tokens.Add(new WpfToken(PHPDoc.NeverTypeName, WpfTokenType.Keyword));
				}
				else
				{
					// The analysis context starts as default and is passed by reference. Its
					// filled state is not read afterwards here.
					var analysis = default(Renvilia.PHP.Nodes.TypeRef.AnalysisContext);
					TypeRefMask returnType = routine.GetReturnType(tctx, binding, ref analysis);
					tokens.AddRange(ConstructTypeName(tctx, returnType, naming));
				}
			}
			else if (node is IVariableNode variable)
			{
				// Variables and properties print their expected type through the same type printer
				// as function return types.
				tokens.AddRange(ConstructTypeName(tctx, variable.GetExpectedType(tctx, binding, false), naming));
			}
			else
			{
				// Any other node kind yields no tokens at all, not even the ": " already collected
				// above.
				return Array.Empty<WpfToken>();
			}

			// The trailing space separates the type from the name that follows, as in "int $x".
			if (placement == TypePlacement.Before)
			{
				tokens.Add(new WpfToken(" "));
			}

			return tokens;
		}

		/// <summary>
		/// Extract a WPF token from a <see cref="ITypeRef"/>, careful with positions if using this multiple times.
		/// </summary>
		private static WpfToken TypeRefAsWpfToken(ITypeRef t, NamingContext naming)
		{
			// Primitive and lambda types print their qualified name and carry no type symbol,
			// unlike the class-like results below.
			if (t.IsPrimitiveType || t.IsLambda)
			{
				return new WpfToken(t.QualifiedName.ToString(), WpfTokenType.TypeName);
			}
			else
			{
				if (t.IsAnonymousType())
				{
					// Anonymous types are displayed under the generic object name but keep their
					// own qualified name as the attached symbol.
					var value = Renvilia.PHP.Syntax.QualifiedName.Object.ToString();
					return new WpfToken(value, WpfTokenType.TypeName).WithTypeSymbol(t.QualifiedName);
				}
				// Template arguments are printed by their name as is, with no namespace shortening
				// and no symbol.
				if (t.IsTemplateArgument)
				{
					return new WpfToken(t.QualifiedName.ToString(), WpfTokenType.TypeName);
				}

				return QualifiedNameAsWpfToken(t.QualifiedName, naming);
			}
		}

		/// <summary>
		/// First tries the name as it can be written through the file's use aliases. That short
		/// form is kept only if it has at most one namespace segment: A\B is accepted, A\B\C is
		/// not. When the helper says the name must be fully qualified, a leading backslash is
		/// added.
		/// </summary>
		private static WpfToken QualifiedNameAsWpfToken(QualifiedName qname, NamingContext naming)
		{
			// short qualified name:
			if (Renvilia.PHP.ControlFlow.NameUtils.TryGetShortName(qname, naming, AliasKind.Type, out var shortname, out var enforcefq) && shortname.Namespaces.Length < 2)
			{
				// The shortened text is what the user sees; the full qualified name stays attached
				// as the type symbol.
				return new WpfToken((enforcefq ? "\\" : string.Empty) + shortname.ToString(), WpfTokenType.TypeName).WithTypeSymbol(qname);
			}

			// original full name:
			return new WpfToken(qname.Name.Value, WpfTokenType.TypeName).WithTypeSymbol(qname);
		}

		/// <summary>
		/// Constructs a token containing a type of a variable or parameter.
		/// </summary>
		/// <param name="tctx">Current type context.</param>
		/// <param name="tmask">Type to be printed.</param>
		/// <param name="naming">Current file naming context.</param>
		/// <returns>Tokens containing a mixed combination of <see cref="WpfTokenType.TypeName"/> and <see cref="WpfTokenType.Text"/>.</returns>
		public static IEnumerable<WpfToken> ConstructTypeName(TypeRefContext tctx, TypeRefMask tmask, NamingContext naming)
		{
			// Each entry is one type alternative. A plain WpfToken converts implicitly into a
			// single-token group whose sort key is its text.
			var tokens = new List<WpfTokenGroup>();

			// constant types:
			if (tmask.IsVoid) tokens.Add(new WpfToken(Renvilia.PHP.Syntax.QualifiedName.Void.ToString(), WpfTokenType.Keyword));    // void
			else if (tmask.IsAnyType) tokens.Add(new WpfToken(PHPDoc.MixedTypeName, WpfTokenType.TypeName));    // mixed

			// direct types
			var arrElementTypeMask = (TypeRefMask)0u;
			// Array types are not printed inside the loop. Their element masks are OR-ed together
			// and printed once after the loop. For example, int[] and string[] become
			// array<int|string>. An array with mixed elements only sets hasArrayMixed.
			bool hasArrayType = false;
			bool hasArrayMixed = false;
			foreach (var t in tctx.GetTypes(tmask))
			{
				if (t.IsArray)
				{
					var elemtype = t.ElementType;
					if (elemtype.IsAnyType)
					{
						hasArrayMixed = true;
					}
					else
					{
						arrElementTypeMask |= elemtype;
					}
					hasArrayType = true;
				}
				else
				{
					// handle lambda Callable<T, T, ...>
					var typeargs = t.TypeArguments;
					// A type with arguments prints as Name<A, B>, with each argument printed
					// recursively. The group's sort key is only the base name, so two instances of
					// one generic type with different arguments share a key and only the first
					// survives the de-duplication below.
					if (typeargs.Length > 0)
					{
						var typeref_Token = TypeRefAsWpfToken(t, naming);

						var groupTokens = new ValueList<WpfToken>();
						groupTokens.Add(typeref_Token);
						groupTokens.Add(new WpfToken("<"));
						for (int i = 0; i < typeargs.Length; i++)
						{
							if (i > 0) groupTokens.Add(new WpfToken(", "));
							groupTokens.AddRange(ConstructTypeName(tctx, typeargs[i], naming));
						}
						groupTokens.Add(new WpfToken(">"));

						tokens.Add(new WpfTokenGroup(typeref_Token.Text, groupTokens));
					}
					else if (t.IsLambda && t is ICallableTypeRef lambda)
					{
						// Callable<(T,T) : T>

						var typeref_Token = new WpfToken(Renvilia.PHP.Syntax.QualifiedName.Callable.ToString(), WpfTokenType.Keyword);

						// A callable with no parameters and a mixed return type is printed as the
						// bare keyword.
						if (lambda.ParamsCount == 0 && lambda.LambdaReturnType.IsAnyType)
						{
							// Callable
							tokens.Add(new WpfTokenGroup(typeref_Token));
						}
						else
						{
							// Callable((T,T,T):T)

							var groupTokens = new ValueList<WpfToken>();


							// Otherwise the whole signature is wrapped in parentheses: two int
							// parameters returning string give "(Callable(int,int):string)". Here
							// parameters are separated by "," with no space, unlike the ", " used
							// for generic arguments.
							groupTokens.Add(new WpfToken("("));

							groupTokens.Add(typeref_Token);   // Callable

							groupTokens.Add(new WpfToken("("));   // Callable (
							for (int i = 0, count = lambda.ParamsCount; i < count; i++)
							{
								if (i != 0) groupTokens.Add(new WpfToken(","));
								groupTokens.AddRange(ConstructTypeName(tctx, lambda.GetParameterType(i), naming));
							}
							groupTokens.Add(new WpfToken(")"));   // Callable (T, T, T)

							groupTokens.Add(new WpfToken(":"));
							groupTokens.AddRange(ConstructTypeName(tctx, t.LambdaReturnType, naming));

							groupTokens.Add(new WpfToken(")"));   // Callable (T, T, T) : T
							tokens.Add(new WpfTokenGroup(typeref_Token.Text, groupTokens));
						}
					}
					else if (t is IStringLikeTypeRef stringliketype)
					{
						// ternary operator prints out specific string value types

						var typename = new WpfToken(stringliketype.SpecialName, WpfTokenType.Keyword);
						// A string-like type whose argument is void or any prints only its special
						// name. Otherwise the argument is appended in angle brackets.
						var arg = stringliketype.TypeArgument;

						if (arg.IsVoidOrAnyType)
						{
							tokens.Add(new WpfTokenGroup(typename));
						}
						else
						{
							// e.g. ?? ternary operator resulting in typical `file-string|null` value:
							var groupTokens = new ValueList<WpfToken>();
							groupTokens.Add(typename);
							groupTokens.Add(new WpfToken("<"));
							groupTokens.AddRange(ConstructTypeName(tctx, stringliketype.TypeArgument, naming));
							groupTokens.Add(new WpfToken(">"));
							tokens.Add(new WpfTokenGroup(typename.Text, groupTokens));
						}
					}
					else
					{
						// only qualified name:
						tokens.Add(TypeRefAsWpfToken(t, naming));
					}
				}
			}

			// array elements:
			if (hasArrayType)
			{
				// When the combined element mask is any or void, the arrays print as the plain
				// array keyword.
				if (!arrElementTypeMask.IsAnyType && !arrElementTypeMask.IsVoid)
				{
					// Exactly one element type, and no array with mixed elements, gives the short
					// form such as int[]. The group is keyed by the array type name, so it sorts
					// as an array and not as its element type.
					if (arrElementTypeMask.IsSingleType && !hasArrayMixed) // T[]
					{
						var groupTokens = new ValueList<WpfToken>(ConstructTypeName(tctx, arrElementTypeMask, naming));
						groupTokens.Add(new WpfToken("[]"));
						tokens.Add(new WpfTokenGroup(PHPDoc.ArrayTypeName, groupTokens));
					}
					else
					{
						// Several element types, or a mix of typed and mixed arrays, give the
						// generic form. For example, int[] plus an array of mixed gives
						// array<int|mixed>.
						var groupTokens = new ValueList<WpfToken>();

						groupTokens.Add(new WpfToken(PHPDoc.ArrayTypeName, WpfTokenType.Keyword));
						groupTokens.Add(new WpfToken("<"));
						groupTokens.AddRange(ConstructTypeName(tctx, arrElementTypeMask, naming));
						if (hasArrayMixed)
						{
							groupTokens.Add(new WpfToken(PHPDoc.TypeNamesSeparatorString));
							groupTokens.Add(new WpfToken(PHPDoc.MixedTypeName, WpfTokenType.Keyword));
						}
						groupTokens.Add(new WpfToken(">"));

						tokens.Add(new WpfTokenGroup(PHPDoc.ArrayTypeName, groupTokens));
					}
				}
				else
				{
					// plain array
					tokens.Add(new WpfToken(PHPDoc.ArrayTypeName, WpfTokenType.Keyword));
				}
			}

			// (slightly) order type groups
			tokens.Sort();

			// glue tokens with "|" and remove duplicities:
			var result = new List<WpfToken>(tokens.Count * 2);
			// After sorting, groups with equal keys are adjacent, so comparing each one only with
			// the previous key removes duplicates. The separator goes before every kept group
			// except the first. For example, groups null, int and string come out as
			// "int|string|null".
			string lastkey = string.Empty;
			foreach (var t in tokens)
			{
				if (t.SortKey == lastkey)
				{
					// skip duplicity
					continue;
				}

				if (result.Count != 0) result.Add(new WpfToken(PHPDoc.TypeNamesSeparatorString));
				result.AddRange(t.Tokens);

				lastkey = t.SortKey;
			}

			return result;
		}

		/// <summary>
		/// Constructs quick info tokens for function or method.
		/// </summary>
		public static IEnumerable<WpfToken> BuildQuickInfo(IFunctionNode node, TypeRefContext tctx, NamingContext naming, ICallSiteContext binding, int overloadsCount, out PhpSignature.PhpFunctionParameter[] pinfos)
		{
			// Produces a signature such as Class::name($a [, $b = 1]): T, plus one parameter info
			// per parameter for signature help.
			var tokens = new List<WpfToken>();

			// all the function/method fields have the same structure
			if (node is IMethodNode methodNode)
			{
				// {Method->Class::}??? (+ other definitions)
				tokens.Add(QualifiedNameAsWpfToken(methodNode.MemberOf, naming));
				// Methods are prefixed with their declaring class name, shortened through the
				// naming context.
				tokens.Add(new WpfToken("::", WpfTokenType.Text));
			}

			//{Class::}Method??? (+ other definitions)
			tokens.Add(new WpfToken(node.Name, WpfTokenType.Name));

			// ( T1 x0, T2 x1 , T3 &x2, ...)
			tokens.Add(new WpfToken("("));
			// Each parameter with a default raises the counter, and while it is nonzero every
			// parameter opens a bracket. For f($a, $b = 1, $c = 2) the output is "($a [, $b = 1 [,
			// $c = 2]])", with both brackets closed after the loop.
			int loptional = 0; // counts out opened optional parameters
			int plen = node.ParamsCount;
			// The array has exactly ParamsCount entries, filled in parameter order. It is assigned
			// before the loop, so it is set even when there are no parameters.
			pinfos = new PhpSignature.PhpFunctionParameter[plen];
			for (int i = 0; i < plen; i++)
			{
				var paramname = node.GetParameterName(i);
				var paramdefault = node.GetParameterInitValue(i);
				// A parameter type that is any or void is not printed, so untyped parameters show
				// only their name.
				var paramtype = node.GetExpectedParamType(tctx, i, binding);

				if (paramdefault != null) loptional++; // opens optional arguments braces

				if (loptional != 0) tokens.Add(new WpfToken(i == 0 ? "[" : " ["));    // opens optional parameter "["

				if (i != 0) tokens.Add(new WpfToken(", "));   // args separator

				// [type] $var
				if (!paramtype.IsAnyType && !paramtype.IsVoid)
				{
					tokens.AddRange(ConstructTypeName(tctx, paramtype, naming));
					tokens.Add(new WpfToken(" "));
				}

				// char offset
				int soffset = tokens.Sum(t => t.Text.Length);

				//
				if (i == plen - 1)
				{
					// [type] ...$var
					if (node.IsParamVariadic(i) || paramname == "...") tokens.Add(new WpfToken("... "));
				}

				// [type] [...]&$var
				if (node.IsParamByRef(i)) tokens.Add(new WpfToken("&"));
				// The soffset and eoffset around this name are character positions in the
				// concatenated signature text, computed by summing all token text lengths so far.
				// The parameter locus therefore starts after the type and covers "... ", "&", the
				// name and any "= value".
				tokens.Add(new WpfToken("$" + paramname, WpfTokenType.VariableName));

				// [type] [...]&$var [= value]
				if (!string.IsNullOrWhiteSpace(paramdefault))
				{
					tokens.Add(new WpfToken(" = "));
					tokens.Add(new WpfToken(paramdefault, WpfTokenType.Code));
				}

				// char offset
				int eoffset = tokens.Sum(t => t.Text.Length);

				// pinfo
				pinfos[i] = new PhpSignature.PhpFunctionParameter()
				{
					Name = "$" + node.GetParameterName(i),
					Documentation = node.GetParameterSummary(i),
					Locus = new Span(soffset, eoffset - soffset),
					PrettyPrintedLocus = new Span(soffset, eoffset - soffset),
					TypeHint = tctx.ToString(paramtype, true, false, false, TypeRefContext.NullTypeSyntax.None, naming),
				};
			}

			while (loptional-- > 0) tokens.Add(new WpfToken("]"));    // closes optional parameters "]"

			// ): [Type]
			tokens.Add(new WpfToken(")"));
			// The return type follows the closing parenthesis with a ": " prefix, or adds nothing
			// for routines whose return type cannot be built.
			tokens.AddRange(ConstructReturnType(node, tctx, naming, binding, TypePlacement.After));

			// ... (+ other overloads)
			if (overloadsCount > 0)
			{
				tokens.Add(OverloadsCountToken(overloadsCount));
			}
			return tokens;
		}

		/// <summary>
		/// Constructs quick info tokens for type.
		/// </summary>
		static IEnumerable<WpfToken> BuildQuickInfo(ITypeNode node, NamingContext naming, ICallSiteContext binding, int overloadsCount = 0)
		{
			// resolve alias if it belongs to the naming context
			if (node is IAliasedNode alias && alias.Original is ITypeNode original)
			{
				// Aliases are replaced by the type they stand for, so the keyword, name and bases
				// shown are those of the original type.
				node = original;
			}

			//
			var tdecl = (node as INodeWithElement)?.Element as TypeDecl;

			// The abstract modifier is printed only for classes. Types that are not a class,
			// interface, trait or enum get no keyword.
			if (node.IsClass)
			{
				if (node.IsAbstract) yield return new WpfToken("abstract ", WpfTokenType.Keyword);
				yield return new WpfToken("class ", WpfTokenType.Keyword);
			}
			else if (node.IsInterface)
			{
				yield return new WpfToken("interface ", WpfTokenType.Keyword);
			}
			else if (node.IsTrait)
			{
				yield return new WpfToken("trait ", WpfTokenType.Keyword);
			}
			else if (node.IsEnum)
			{
				yield return new WpfToken("enum ", WpfTokenType.Keyword);
			}

			yield return new WpfToken(node.Name, WpfTokenType.Name).WithTypeSymbol(node.QualifiedName);

			// type declaration <T1, T2>
			if (node.TypeArguments.Length != 0)
			{
				// Only template parameters are listed, and type alias definitions are skipped. If
				// every argument is an alias definition, no angle brackets are printed.
				var argnames = new List<WpfToken>();
				foreach (var t in node.TypeArguments)
				{
					if (!t.IsTypeAliasDefinition) // we only print template parameters
					{
						if (argnames.Count != 0) argnames.Add(new WpfToken(", "));
						else argnames.Add(new WpfToken("<"));

						argnames.Add(new WpfToken(t.Name.Value, WpfTokenType.Text));
					}
				}
				if (argnames.Count != 0)
				{
					argnames.Add(new WpfToken(">"));
				}
				foreach (var y in argnames)
				{
					yield return y;
				}
			}

			// enum : string
			if (node.IsEnum && tdecl != null)
			{
				// The backing type of an enum follows its name, as in ": string". It needs the
				// syntax declaration, so it is skipped when tdecl is null.
				var backingtype = tdecl.GetEnumBackingType();
				if (backingtype != null)
				{
					yield return new WpfToken(": ", WpfTokenType.Keyword);
					yield return new WpfToken($"{backingtype}", WpfTokenType.Keyword);
				}
			}

			// extends Type
			if (node.BaseClassName.HasValue)
			{
				yield return new WpfToken(" extends ", WpfTokenType.Keyword);
				yield return QualifiedNameAsWpfToken(node.BaseClassName.QualifiedName, naming);
			}

			// implements Type
			var implements = node.Implements;
			// Interfaces list their parent interfaces after "extends", while other types list them
			// after "implements".
			if (implements.Length != 0)
			{
				// interface extends ...
				// concrete class implements ...
				yield return new WpfToken(node.IsInterface ? " extends " : " implements ", WpfTokenType.Keyword);

				for (int i = 0; i < implements.Length; i++)
				{
					if (i != 0) yield return new WpfToken(", ", WpfTokenType.Text);

					var qname = implements[i].QualifiedName;
					yield return QualifiedNameAsWpfToken(qname, naming);
				}
			}

			// + overloads:
			if (overloadsCount > 0)
			{
				yield return OverloadsCountToken(overloadsCount);
			}

			// bound service:
			if (node is ITableTypeWithFacade facade && facade.TryGetFacadeAccessor(out var serviceName, out var serviceClass))
			{
				// The facade line starts on a new line. If the service name parses to the same
				// qualified name as the service class, only the class is shown. Otherwise the
				// quoted service name is shown, followed by ": Class" when a class is known.
				yield return new WpfToken("\n");
				yield return new WpfToken("(Facade to ");
				if (Renvilia.PHP.Syntax.QualifiedName.Parse(serviceName, true) == serviceClass)
				{
					yield return QualifiedNameAsWpfToken(serviceClass, naming);
				}
				else
				{
					yield return new WpfToken("'" + serviceName + "'", WpfTokenType.Code);

					if (!SyntaxFacts.IsEmpty(serviceClass))
					{
						yield return new WpfToken(" : ");
						yield return QualifiedNameAsWpfToken(serviceClass, naming);
					}
				}
				yield return new WpfToken(")");
			}
		}

		/// <summary>
		/// Constructs quick info tokens for variable or property.
		/// </summary>
		private static IEnumerable<WpfToken> BuildQuickInfo(IVariableNode variable, TypeRefContext tctx, NamingContext naming, ICallSiteContext binding)
		{
			// member is null for local variables and parameters. In that case no readonly keyword
			// and no Class:: prefix are emitted.
			var member = variable as ITableTypeMember;
			var var_keyword = variable.VariableKeyword;
			if (var_keyword != null)
			{
				// The output has the shape "(keyword) readonly Type Class::$name", where each part
				// is optional.
				yield return new WpfToken("(" + var_keyword + ") ", WpfTokenType.Text); // e.g. (link-string|null)
			}
			if (member != null && member.MemberAttributes.IsReadOnly())
			{
				yield return new WpfToken("readonly ", WpfTokenType.Keyword);
			}

			// [T0...]
			foreach (var x in ConstructReturnType(variable, tctx, naming, binding, TypePlacement.Before))
			{
				yield return x;
			}

			// Class::
			if (member != null)
			{
				yield return QualifiedNameAsWpfToken(member.MemberOf, naming);
				yield return new WpfToken("::", WpfTokenType.Text);
			}

			// Enum cases print their name without the dollar sign.
			if (variable is IEnumCaseNode)
			{
				// enum case
				yield return new WpfToken(variable.Name, WpfTokenType.Name);
			}
			else
			{
				// $variable
				yield return new WpfToken("$" + variable.Name, WpfTokenType.Name);
			}
		}

		/// <summary>
		/// Builds quick info tokens for a specified symbol node.
		/// </summary>
		public static IEnumerable<WpfToken> BuildQuickInfo(INode node, string expressionValue, TypeRefContext tctx, NamingContext naming, ICallSiteContext binding, int overloadsCount)
		{
			// A null node yields nothing. The async caller then returns null because the token
			// list is empty.
			if (node == null)
			{
				yield break;
			}

			// check
			if (node is IFunctionNode function)
			{
				// [ProjectName\]Function([argtype arg @var, argtype arg2 [var2], bool &$b]) @var : [T0...]
				foreach (var x in BuildQuickInfo(function, tctx, naming, binding, overloadsCount, out _))
				{
					// The parameter infos are not needed for a tooltip, so they are discarded.
					yield return x;
				}
			}
			else if (node is ITypeNode type)
			{
				// [ProjectName\]KnownType
				foreach (var x in BuildQuickInfo(type, naming, binding, overloadsCount))
				{
					yield return x;
				}
			}
			else if (node is IVariableNode variable)
			{
				// [ProjectName\]KnownClass::$property @var : [T0...]
				foreach (var x in BuildQuickInfo(variable, tctx, naming, binding))
				{
					yield return x;
				}

				// value:
				if (expressionValue == null && variable is IEnumCaseNode)  // [ expression|value ]
				{
					// An enum case node handled here with no value from the caller shows its
					// initial value after " = ".
					expressionValue = variable.InitialValue;
				}
			}
			else if (node is IConstantNode constant)
			{
				// declared in class:
				var member = node as ITableTypeMember;
				if (member != null)
				{
					// Only private and protected visibility is printed, and final is printed only
					// together with one of them. A public final constant shows neither keyword.
					if ((member.MemberAttributes & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected)) != 0)
					{
						yield return new WpfToken((member.MemberAttributes & PhpMemberAttributes.Private) != 0 ? "private" : "protected", WpfTokenType.Keyword);
						yield return new WpfToken(" ");
						if ((member.MemberAttributes & PhpMemberAttributes.Final) != 0)
						{
							yield return new WpfToken("final", WpfTokenType.Keyword);
							yield return new WpfToken(" ");
						}
					}
				}

				if (node is IEnumCaseNode)
				{
					// enum case
					yield return new WpfToken("case ", WpfTokenType.Keyword);
				}
				else
				{
					// const
					yield return new WpfToken("const ", WpfTokenType.Keyword);

					// const type
					var consttype = constant.GetType(tctx, binding);
					if (!consttype.IsAnyType && !consttype.IsVoid)
					{
						foreach (var encoded in ConstructTypeName(tctx, consttype, naming))
						{
							yield return encoded;
						}
						yield return new WpfToken(" ");
					}
				}

				if (member != null)
				{
					// class
					yield return QualifiedNameAsWpfToken(member.MemberOf, naming);
					yield return new WpfToken("::");
				}

				// Class constants use the Name token style, while other constants use the Code
				// style.
				yield return new WpfToken(node.Name, ((node.Kind & NodeKind.ClassConstant) != 0 ? WpfTokenType.Name : WpfTokenType.Code));

				// = value
				if (expressionValue == null)
				{
					// The value comes from the first source available: the caller's
					// expressionValue, then the constant's known value, then its evaluated value
					// formatted as text.
					expressionValue = constant.KnownValue;
					if (expressionValue == null && constant.TryGetValue(out var value))
					{
						expressionValue = Language.Nodes.Ast.AstHelpers.ValueToString(value);
					}
				}
			}
			else if (node is IKeywordNode)
			{
				// documentation available?
				if (string.IsNullOrWhiteSpace(node.Summary))
				{
					// A keyword without a summary produces no tokens, so it gets no tooltip at
					// all.
					yield break;
				}

				yield return new WpfToken("keyword ", WpfTokenType.Keyword);
				yield return new WpfToken(node.Name, WpfTokenType.Name);
			}
			else
			{
				// Namespaces and labels get a keyword prefix. Any other node kind shows only its
				// name.
				switch (node.Kind)
				{
					case NodeKind.Namespace:
						yield return new WpfToken("namespace ", WpfTokenType.Keyword);
						break;
					case NodeKind.Label:
						yield return new WpfToken("label ", WpfTokenType.Keyword);
						break;
				}

				yield return new WpfToken(node.Name, WpfTokenType.Name);
			}

			// assigned value
			if (expressionValue != null)
			{
				// This applies to every branch that ended with a value, including values passed in
				// for local variables.
				yield return new WpfToken(" = ");
				yield return new WpfToken(expressionValue, WpfTokenType.Code);
			}

			// Functions and types already appended their overload count inside their own builders,
			// and variables never show one. Only constants add it here.
			if (overloadsCount > 0 && node is IConstantNode) // if is constant and there are overloads
			{
				yield return OverloadsCountToken(overloadsCount);
			}
		}


		internal static bool TryGetDeprecationMessage(INode node, IProject project, out string message)
		{
			// Returns true only when one of the four handled platform results sets a message. Any
			// other result leaves message null.
			message = null;

			if (node is INodePlatform nodeplatform && project != null && project.Environment != null)
			{
				// The platform id is passed by reference, so the check may change the local copy.
				// The project environment itself is not changed here.
				var platform = project.Environment.Id;
				switch (nodeplatform.CheckTargetPlatform(ref platform, out var since, out var documentation))
				{
					case TargetPlatformResult.DefinedInCurrentPlatform:
						// The version is formatted with invariant culture so its separators do not
						// depend on the user's locale.
						message = $"Added in PHP {FormattableString.Invariant($"{since}")}.";
						break;
					case TargetPlatformResult.VersionPlatformIsHigherThanMin:
						message = $"Not available since PHP {FormattableString.Invariant($"{since}")}.";
						break;
					case TargetPlatformResult.DeprecatedInVersion:
						message = $"Deprecated since PHP {FormattableString.Invariant($"{since}")}.";
						break;
					case TargetPlatformResult.Deprecated:
						message = "Deprecated. " + documentation;
						break;
				}
			}

			return message != null;
		}

		/// <summary>
		/// Builds a description, a documentation, from the specified <paramref name="node"/>.
		/// </summary>
		internal static IEnumerable<WpfToken> BuildDescription(INode node, NamingContext naming, IProject project)
		{
			// The parts are added in a fixed order: the platform message, then the summary, then a
			// "Returns:" section.
			var tokens = new List<WpfToken>();

			if (TryGetDeprecationMessage(node, project, out var platform_message))
			{
				AddDescriptionToken(tokens, platform_message + "\n");
			}

			//
			var docBlock = node.GetDocBlock();
			var description = docBlock.GetSummary();
			// When the doc block has no summary, two fallbacks are tried. A namespace uses a
			// summary found on its declarations in referenced projects. A constructor uses its
			// class's summary.
			if (string.IsNullOrEmpty(description))
			{
				if (node.Kind == NodeKind.Namespace)
				{
					if (node is INodeWithQualifiedName namenode)
					{
						description = ResolveNamespaceSummary(namenode.QualifiedName, project);
					}
				}

				if (node.Kind == NodeKind.Method && Renvilia.PHP.Syntax.Name.SpecialMethodNames.Construct.Equals(node.Name))
				{
					// use class description
					if ((node as BaseNode)?.Scope is ITypeNode ctorType)
					{
						description = ctorType.GetDocBlock().GetSummary();
					}
				}
			}

			if (description != null)
			{
				AddDescriptionToken(tokens, description.Trim());
			}

			var returnDocDescription = (node as IFunctionNode)?.ReturnSummary;
			if (!string.IsNullOrWhiteSpace(returnDocDescription))
			{
				// A blank line separates the return section only when earlier description tokens
				// exist.
				if (tokens.Count != 0)
				{
					tokens.Add(new WpfToken("\n\n"));
				}

				tokens.Add(new WpfToken(Resources.Resources.Returns + ":\n"));
				AddDescriptionToken(tokens, returnDocDescription.Trim());
			}

			return tokens;
		}

		private static void AddDescriptionToken(List<WpfToken> tokens, string text)
		{
			// Parses the doc text into typed pieces and maps each one to a token style. Separators
			// become bullet lines, and multiline code is placed on its own lines.
			var doctokens = DocBlockTextFactory.Create(text).Parse();

			foreach (var t in doctokens)
			{
				switch (t.Token)
				{
					case DocBlockTextTokens.Text:
						tokens.Add(new WpfToken(t.Text, WpfTokenType.Doc));
						break;

					case DocBlockTextTokens.Separator:
						tokens.Add(new WpfToken("\n- " + t.Text + "\n", WpfTokenType.Doc));
						break;

					case DocBlockTextTokens.SinglelineCode:
						tokens.Add(new WpfToken(t.Text, WpfTokenType.Code));
						break;

					case DocBlockTextTokens.MultilineCode:
						tokens.Add(new WpfToken("\n" + t.Text + "\n", WpfTokenType.Code));
						break;

					case DocBlockTextTokens.Link:
						// Text containing "::" or "->", or text that is not an absolute URI, is
						// treated as a symbol reference and handled like a see-link.
						if (t.Text.IndexOf("::", StringComparison.Ordinal) >= 0 || t.Text.IndexOf("->", StringComparison.Ordinal) >= 0 ||
							!Uri.TryCreate(t.Text, UriKind.Absolute, out _))
						{
							goto case DocBlockTextTokens.SeeLink;
						}

						tokens.Add(new WpfToken(TrimUrlPrefix(t.Text), WpfTokenType.Doc) { Link = t.Url });
						break;

					case DocBlockTextTokens.SeeLink:
						// Symbol references are encoded as links in the WpfToken symbol scheme so
						// the rendered block can resolve the target when it is clicked.
						tokens.Add(new WpfToken(TrimUrlPrefix(t.Text), WpfTokenType.Doc) { Link = WpfToken.SymbolScheme + "://#" + t.Url });
						break;

					case DocBlockTextTokens.Empty:
						break;

					default:
						tokens.Add(new WpfToken(t.Text, WpfTokenType.Doc));
						break;
				}
			}
		}

		private static string TrimUrlPrefix(string url)
		{
			foreach (var prefix in new[] { @"https://www.", @"http://www.", @"https://", @"http://" })
			{
				if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				{
					return url.Substring(prefix.Length);
				}
			}

			return url;
		}

		private static void BuildHelpLink(INode node, List<WpfToken> desc)
		{
			// Adds the F1 help link only for nodes that have a non-blank help URL, placed after a
			// blank line if the description has content.
			if (node is INodeWithHelp nodeWithHelp && desc != null)
			{
				var helpLink = nodeWithHelp.F1HelpUrl;
				if (string.IsNullOrWhiteSpace(helpLink))
				{
					return;
				}

				if (desc.Count != 0)
				{
					desc.Add(new WpfToken("\n\n"));
				}

				desc.Add(new WpfToken(TrimUrlPrefix(helpLink), WpfTokenType.Doc) { Link = helpLink });
			}
		}

		/// <summary>
		/// Implemented-by information; nothing is added to the description.
		/// </summary>
		private static void BuildImplementedByInfo(INode node, List<WpfToken> desc, IProject project)
		{
		}

		/// <summary>
		/// Resolves in PHPDoc definitions of a namespace declaration node.
		/// </summary>
		private static string ResolveNamespaceSummary(QualifiedName qname, IProject project)
		{
			// Only works when the project is a ProjectContainer; otherwise it returns null. The
			// namespace name is rebuilt with all its parts as namespaces and an empty base name,
			// so A\B becomes namespaces [A, B]. This form is compared against each namespace
			// declaration.
			if (project is Language.Nodes.Project.Containers.ProjectContainer)
			{
				var nsfqn = new QualifiedName(Renvilia.PHP.Syntax.Name.EmptyBaseName, ArrayUtils.Concat(qname.Namespaces, qname.Name), true);
				var namespaces = Language.Nodes.Helpers.NodeHelpers.EnumerateReferences((IReference)project).OfType<Language.Nodes.Project.IProjectContainer>();

				// Searches every file of each project container reached through the project's
				// references. The first declaration with a PHPDoc summary wins.
				foreach (var refproject in namespaces)
				{
					foreach (var file in refproject.Files)
					{
						var nsdecls = file.Ast.EnumerateNamespaceDecl().Where(x => x.QualifiedName.QualifiedName == nsfqn);
						foreach (var ns in nsdecls)
						{
							var ppdoc = ns.PHPDoc;
							if (ppdoc != null && ppdoc.HasSummary(out var summary))
							{
								return summary;
							}
						}
					}
				}
			}

			//
			return null;
		}

		internal static TextBlock BuildTextBlock(IProject project, IEnumerable<WpfToken> tokens, QuickInfoFeatures features, NamingContext naming = null)
		{
			// Symbols in the block are clickable only when the features include ClickableSymbols.
			return new WpfTokensBlock(project, tokens, clickable: (features & QuickInfoFeatures.ClickableSymbols) != 0, naming);
		}

		/// <summary>
		/// Descend to the node and extract quick-info content out of it. Runs on UI thread.
		/// </summary>
		public static object GetQuickInfoContent(INode node, NamingContext naming, ICallSiteContext binding, QuickInfoFeatures features, int overloadsCount = 0, IProject project = null, string expressionValue = null)
		{
			// Runs the async builder on the UI thread and blocks the caller until the result is
			// ready.
			return Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().InvokeTaskSync(() => GetQuickInfoContentAsync(node, naming, binding, features, overloadsCount, project, expressionValue));
		}

		/// <summary>
		/// Descend to the node and extract quick-info content out of it. Runs on UI thread.
		/// </summary>
		/// <param name="node">Node AST.</param>
		/// <param name="naming">Current mapping of used namespaces in the file.</param>
		/// <param name="binding"></param>
		/// <param name="features">Content type, WPF content or plain string</param>
		/// <param name="overloadsCount">+ number of declared overloads</param>
		/// <param name="project">For searching documentation.</param>
		/// <param name="expressionValue">If specified, it gets printed out as `= {expressionValue}`. Used for local variables and constants values evaluation.</param>
		/// <returns><see cref="object"/> to be displayed by tooltip.</returns>
		public static async System.Threading.Tasks.Task<object> GetQuickInfoContentAsync(INode node, NamingContext naming, ICallSiteContext binding, QuickInfoFeatures features, int overloadsCount = 0, IProject project = null, string expressionValue = null)
		{
			// Returns null when there is nothing to show, which callers take as no tooltip.
			if (node == null)
			{
				return null;
			}

			//
			var tctx = new TypeRefContext();

			// Collect tokens:
			var tokens = BuildQuickInfo(node, expressionValue, tctx, naming, binding, overloadsCount).ToList();

			//
			if (tokens.Count == 0)
			{
				// Without a signature line no tooltip is produced, even if the node has
				// documentation.
				return null;
			}

			var desc = BuildDescription(node, naming, project).ToList();

			// The plain-string format is checked first, so if both format flags are set the string
			// form is returned. The description is appended after a newline only when it is
			// non-empty.
			if ((features & QuickInfoFeatures.AsString) != 0)
			{
				string codesnippet = string.Concat(tokens.Select(x => x.Text)); // plain string, TextBuilder appends new lines at special tokens
				if (string.IsNullOrWhiteSpace(codesnippet))
				{
					return null;
				}

				string doc = string.Concat(desc.Select(x => x.Text)); // plain string "doc"
				if (!string.IsNullOrEmpty(doc))
				{
					codesnippet = codesnippet + "\n" + doc;
				}

				return codesnippet;
			}
			else if ((features & QuickInfoFeatures.AsWpf) != 0)
			{
				// The WPF path may add extra description content, but the help link is added only
				// when symbols are clickable.
				BuildImplementedByInfo(node, desc, project);

				if ((features & QuickInfoFeatures.ClickableSymbols) != 0)
				{
					BuildHelpLink(node, desc);
				}

				// The glyph is looked up before the switch to the main thread.
				var image = Language.Nodes.Helpers.GlyphFactory.ImageMoniker(node);

				// to UI thread
				await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
				// The WPF controls are created only after the switch because WPF objects belong to
				// the thread that creates them. The description block is null when there is no
				// description.
				return new ToolTipControl(image, BuildTextBlock(project, tokens, features, naming), (desc.Count != 0) ? BuildTextBlock(project, desc, features, naming) : null);
			}

			//
			return null;
		}

		/// <summary>
		/// Creates quick-info item for the error.
		/// </summary>
		public static object GetQuickInfoContent(Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError err, QuickInfoFeatures features)
		{
			var text = err.ToString();
			// The bracketed error code is shown only for errors with a non-negative id; otherwise
			// the code text is empty.
			var code = (err.ErrorInfo.Id >= 0) ? "[" + AstUtils.ErrorCode(err) + "]" : string.Empty;
			var url = AstUtils.ErrorUrl(err);

			if ((features & QuickInfoFeatures.AsString) != 0)
			{
				return code + " " + text;
			}
			else if ((features & QuickInfoFeatures.AsWpf) != 0)
			{
				var tokens = new List<WpfToken>(capacity: 8)
				{
					new WpfToken(code, WpfTokenType.Keyword),
					new WpfToken(" ")
				};

				// The error message goes through the same doc-text parser as descriptions, so code
				// spans and links in it are styled the same way.
				AddDescriptionToken(tokens, text.Trim());

				// The tooltip icon is chosen from the error severity, and there is no description
				// block.
				return new ToolTipControl(GetImage(err.ErrorInfo.Severity), BuildTextBlock(null, tokens, features), null);
			}

			return null;
		}

		/// <summary>
		/// Error and FatalError share the error icon, and Warning gets the warning icon. Every
		/// other severity gets the information icon.
		/// </summary>
		private static ImageMoniker GetImage(ErrorSeverity severity) => severity switch
		{
			ErrorSeverity.Error => KnownMonikers.StatusError,
			ErrorSeverity.FatalError => KnownMonikers.StatusError,
			ErrorSeverity.Warning => KnownMonikers.StatusWarning,
			_ => KnownMonikers.StatusInformation,
		};

		/// <summary>
		/// Group of tokens representing a single type, ordered by its sort key.
		/// </summary>
		[DebuggerDisplay("{SortKey}")]
		private struct WpfTokenGroup : IComparable<WpfTokenGroup>, IEnumerable<WpfToken>
		{
			private readonly string _sortKey;
			private ValueList<WpfToken> _tokens;

			public string SortKey => _sortKey;

			public IReadOnlyList<WpfToken> Tokens => _tokens.AsReadOnly();

			private static Renvilia.PHP.Syntax.Name NullType => Renvilia.PHP.Syntax.QualifiedName.Null.Name;

			public int CompareTo(WpfTokenGroup other)
			{
				// Keys are compared ignoring case with invariant culture. When the keys differ,
				// the null type always sorts last. For example, Foo, null and int sort as Foo,
				// int, null.
				int result = string.Compare(SortKey, other.SortKey, true, CultureInfo.InvariantCulture);
				if (result != 0)
				{
					// null goes last
					if (NullType.Equals(SortKey)) return 1;
					if (NullType.Equals(other.SortKey)) return -1;
				}

				return result;
			}

			public WpfTokenGroup(WpfToken t)
			{
				// A single-token group uses the token text as its sort key.
				_sortKey = t.Text;
				_tokens = new ValueList<WpfToken>();
				_tokens.Add(t);
			}

			public WpfTokenGroup(string sortKey, IEnumerable<WpfToken> tokens)
			{
				// Composite groups take an explicit key, usually the base type name, so that
				// generic and array forms sort and de-duplicate by that name.
				_sortKey = sortKey;
				_tokens = new ValueList<WpfToken>(tokens);
			}

			/// <summary>
			/// This conversion lets ConstructTypeName add plain tokens directly to its list of
			/// groups.
			/// </summary>
			public static implicit operator WpfTokenGroup(WpfToken t) => new WpfTokenGroup(t);

			public IEnumerator<WpfToken> GetEnumerator() => ((IEnumerable<WpfToken>)_tokens).GetEnumerator();

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		}
	}
}
