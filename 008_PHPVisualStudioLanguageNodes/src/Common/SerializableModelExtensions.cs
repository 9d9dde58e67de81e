/*
 * Converts project nodes and flags into the serializable model used by the renderer. The helpers
 * map member attribute flags in both directions. They build localized text while skipping
 * inherited-doc markers, and collect template argument, interface and mixin names as string
 * arrays. They compute project-relative uris with a line fragment and prefix the uris stored in a
 * model. The parameter builders read the signature first and then overlay PHPDoc summaries and
 * types.
 */
using System;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;

namespace PHP.VisualStudio.Language.Nodes.Common
{
	/// <summary>
	/// Extensions for converting our nodes to model accepted by VSC renderer.
	/// </summary>
	public static class SerializableModelExtensions
	{
		#region PHPDoc

		/// <summary>
		/// Each flag is mapped on its own, so combinations survive. Public has no flag, so a plain
		/// public member maps to None.
		/// </summary>
		public static PhpMemberAttributes AsPhpMemberAttributes(this MemberAttributes attrs)
		{
			var result = PhpMemberAttributes.None;

			if ((attrs & MemberAttributes.Private) != 0) result |= PhpMemberAttributes.Private;
			if ((attrs & MemberAttributes.Protected) != 0) result |= PhpMemberAttributes.Protected;
			if ((attrs & MemberAttributes.Final) != 0) result |= PhpMemberAttributes.Final;
			if ((attrs & MemberAttributes.Abstract) != 0) result |= PhpMemberAttributes.Abstract;
			if ((attrs & MemberAttributes.Static) != 0) result |= PhpMemberAttributes.Static;
			if ((attrs & MemberAttributes.ReadOnly) != 0) result |= PhpMemberAttributes.ReadOnly;
			if ((attrs & MemberAttributes.Interface) != 0) result |= PhpMemberAttributes.Interface;
			if ((attrs & MemberAttributes.Trait) != 0) result |= PhpMemberAttributes.Trait;
			if ((attrs & MemberAttributes.Enum) != 0) result |= PhpMemberAttributes.Enum;

			return result;
		}

		/// <summary>
		/// The else-if chain keeps at most one of interface, trait or enum, checked in that order.
		/// The visibility switch adds only Private or Protected, and Public adds nothing.
		/// </summary>
		public static MemberAttributes AsMemberAttributes(this PhpMemberAttributes attributes)
		{
			var result = (MemberAttributes)0;

			if (attributes.IsInterface())
			{
				result |= MemberAttributes.Interface;
			}
			else if (attributes.IsTrait())
			{
				result |= MemberAttributes.Trait;
			}
			else if (attributes.IsEnum())
			{
				result |= MemberAttributes.Enum;
			}

			switch (attributes.Visibility())
			{
				case PhpMemberAttributes.Private: result |= MemberAttributes.Private; break;
				case PhpMemberAttributes.Protected: result |= MemberAttributes.Protected; break;
			}

			if (attributes.IsReadOnly()) { result |= MemberAttributes.ReadOnly; }
			if (attributes.IsStatic()) { result |= MemberAttributes.Static; }
			if (attributes.IsAbstract()) { result |= MemberAttributes.Abstract; }
			if (attributes.IsFinal()) { result |= MemberAttributes.Final; }

			return result;
		}

		public static LocalizedString AsLocalizedString(this string text, string languageId = "en")
		{
			if (!string.IsNullOrWhiteSpace(text))
			{
				text = text.Trim();

				if (text != "{@inheritDoc}")
				{
					var english = new LocalizedString();
					english.Add(languageId, text);

					return english;
				}
			}

			return null;
		}

		/// <summary>
		/// Only template type arguments are collected. The result is null when there are no
		/// arguments, but it can be an empty array when none of them are templates. ToArray copies
		/// the names before the pooled list goes back to the pool at the end of the using block.
		/// </summary>
		public static string[] GetTypeArgumentsName(this ITableWithTypeArguments node)
		{
			var targs = node?.TypeArguments;
			if (targs != null && targs.Length != 0)
			{
				using (ListPool<string>.Scoped(out var names))
				{
					for (int i = 0; i < targs.Length; i++)
					{
						var tref = targs[i];
						if (tref.IsTemplateTypeArgument)
						{
							names.Add(tref.Name.Value);
						}
					}

					return names.ToArray();
				}
			}

			return null;
		}

		public static string[] GetTypeInterfacesName(this ITableType node, ILangElement element)
		{
			var implements = node.Implements;
			if (implements != null && implements.Length != 0)
			{
				// One entry per implemented interface, in declaration order.
				var interfaceNames = new string[implements.Length];

				for (int i = 0; i < interfaceNames.Length; i++)
				{
					// fully qualify name if possible
					interfaceNames[i] = implements[i].ReduceTypeSpec(element);
				}

				return interfaceNames;
			}

			return null;
		}

		/// <summary>
		/// Returns null for a null node or when no mixins are found. It returns an empty array when
		/// every mixin is synthesized.
		/// </summary>
		public static string[] GetTypeMixinsName(this IClassWithMixins node, IProject project)
		{
			if (node != null)
			{
				using (ListPool<MixinClassRefNode>.Scoped(out var mixins))
				{
					node.CollectMixins(mixins, ClassRefGraph.Get(project.Tables));

					if (mixins.Count > 0)
					{
						var result = new ValueList<string>(mixins.Count);

						for (int i = 0; i < mixins.Count; i++)
						{
							var mixin = mixins[i];
							if (mixin.MixinFlags.IsSynthesized())
								continue;

							var name = mixin.ClassRefNode.QualifiedName.ToString();

							// Bound type arguments are appended as a comma-separated list, for
							// example Foo with int and string becomes "Foo<int,string>".
							if (mixin.ClassRefNode is BoundClassRefNode bcr && bcr.BoundTypeArguments.Length != 0)
							{
								var typectx = bcr.TypeRefContext;
								var typeargs = bcr.BoundTypeArguments;

								name += "<";
								for (int j = 0; j < typeargs.Length; j++)
								{
									if (j > 0) name += ",";
									name += typectx.ToString(typeargs[j]);
								}
								name += ">";
							}

							result.Add(name);
						}

						return result.ToArray();
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Gets relative uri if the node is a part of a file within the project; otherwise <c>null</c>.
		/// </summary>
		public static string GetRelativeUri(this PHP.VisualStudio.Language.Nodes.Ast.BaseAstNode node)
		{
			var home = node.Project?.ProjectDir;
			// The path check ignores case. Files outside the project directory, or a project with
			// no directory, give null.
			if (!string.IsNullOrEmpty(home) && PathUtils.IsSubPath(home.AsSpan(), node.FileName.AsSpan(), out var relative, StringComparison.InvariantCultureIgnoreCase))
			{
				var line = node.GlobalCode.ContainingSourceUnit.GetLineFromPosition(node.Span.Start);
				// The result has the form "relative/path.php#line", with the line taken from the
				// span start.
				return $"{relative.ToString()}#{line}";
			}

			return null;
		}

		/// <summary>
		/// Rewrites the uris of functions, types and constants in place. A null model or an empty
		/// prefix leaves everything unchanged.
		/// </summary>
		public static void PrefixModelUri(this Content model, string prefix)
		{
			if (model == null || string.IsNullOrEmpty(prefix))
			{
				return;
			}

			if (model.Functions != null)
			{
				for (int i = 0; i < model.Functions.Count; i++)
				{
					PrefixModelUri(model.Functions[i], prefix);
				}
			}

			if (model.Types != null)
			{
				for (int i = 0; i < model.Types.Count; i++)
				{
					PrefixModelUri(model.Types[i], prefix);
				}
			}

			if (model.Constants != null)
			{
				for (int i = 0; i < model.Constants.Count; i++)
				{
					PrefixModelUri(model.Constants[i], prefix);
				}
			}
		}
		static void PrefixModelUri(Member member, string prefix)
		{
			// Uris that start with '#' are fragments within the current document, so they are left
			// alone. For example, prefix "pkg" turns "src/a.php#3" into "pkg/src/a.php#3".
			if (member != null &&
				!string.IsNullOrEmpty(member.Uri) &&
				member.Uri[0] != '#' &&
				!string.IsNullOrEmpty(prefix))
			{
				member.Uri = prefix + "/" + member.Uri;
			}
		}

		public static FunctionParameter[] GetFunctionParametersModel(this FormalParam[] ps)
		{
			// The loop is bounded by the count from GetParamsCount, not by the array length. Null
			// entries leave their slot null in the result.
			var count = SemanticUtils.GetParamsCount(ps);
			if (count > 0)
			{
				var result = new FunctionParameter[count];

				for (int i = 0; i < count; i++)
				{
					var p = ps[i];
					if (p is null) continue;

					var phint = p.TypeHint?.ToString();
					var pinit = AstHelpers.ToString(p.InitValue);

					result[i] = new FunctionParameter
					{
						Name = p.Name.Name.Value,
						Summary = null,
						TypeHint = phint,
						InitialValue = pinit == "array()" ? "[]" : pinit, // NOTE: shortcut
						IsVariadic = p.IsVariadic,
						IsByRef = p.PassedByRef,
					};
				}

				return result;
			}

			return null;
		}

		/// <summary>
		/// Gets array of function parameters where
		/// <c>Name</c>, <c>IsByRef</c>, <c>IsVariadic</c>, <c>InitialValue</c>,
		/// <c>Type</c> and <c>Summary</c> members are set.
		/// </summary>
		public static FunctionParameter[] GetFunctionParametersModel(this BaseFunctionNode node)
		{
			// Parameters are built from the signature and then enriched from the doc block. Tags
			// are matched by both position and name.
			var signature = node.GetSignature();

			if (signature.FormalParams != null)
			{
				var result = signature.FormalParams.GetFunctionParametersModel();
				// A signature with no counted parameters returns null here, before the doc block
				// is read.
				if (result is null)
					return result;

				var doc = node.PHPDocBlock;
				if (doc != null)
				{
					for (int i = 0; i < result.Length; i++)
					{
						var p = result[i];
						if (p is null) continue;

						var pdoc = doc.GetParamTag(i, new VariableName(p.Name));
						if (pdoc != null)
						{
							p.Summary = pdoc.Description.AsLocalizedString();

							if (!string.IsNullOrEmpty(pdoc.TypeName) &&
								pdoc.TypeName != PHPDoc.MixedTypeName)
							{
								p.Type = node.TranslatePHPDocTypeNames(pdoc.TypeName);
							}
						}

						// NOTE: shortcut
						if (p.Type == p.TypeHint)
						{
							// Clearing Type when it equals the hint avoids showing the same type
							// twice. This happens only when a doc block exists.
							p.Type = null;
						}
					}
				}

				return result;
			}

			return null;
		}

		#endregion
	}
}
