/*
 * Builds the sorted completion list from declaration nodes. PrepareNodes keeps the first of any
 * nodes that its comparer treats as equal and sets the rest aside as overloads. GetDisplayText
 * then turns each kept node into one or more display strings, such as a '$' form, an alias form or
 * a form relative to the current namespace, and writes them into a shared buffer. Each string that
 * contains the typed text is paired with its node, and the pairs are sorted by lower-cased text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
	/// <summary>
	/// Mutable list of search items.
	/// </summary>
	public sealed class NodeItemList
    {
		/// <summary>
		/// Creates declaration list and prepares the both <see cref="NodeItems.Items"/> and <see cref="NodeItems.Overloads"/> collections.
		/// </summary>
		/// <param name="nodes">Declarations to fill the list with.</param>
		/// <param name="typedSoFar"></param>
		/// <param name="ctx"></param>
		/// <returns>A new instance of <see cref="NodeItems"/>.</returns>
		public static NodeItems CreateDeclarations(IEnumerable<INode> nodes, string typedSoFar, CodeSenseContext ctx)
        {
			// A leading '\' marks a fully qualified name. It is stripped for filtering, but the
			// flag is passed on so GetDisplayText can still produce the '\'-prefixed form.
			var typedSlash = !string.IsNullOrEmpty(typedSoFar) && typedSoFar[0] == '\\';
			if (typedSlash)
				typedSoFar = typedSoFar.Substring(1);

			if (typedSoFar != null)
			{
				// Only part after the '\' is relevant for filtering.
				int slash = typedSoFar.LastIndexOf('\\');
				// For example, "Foo\Ba" filters on "Ba".
				if (slash != -1)
					typedSoFar = typedSoFar.Substring(slash + 1);
			}

			var overloads = PrepareNodes(nodes, out var duplicities);

			CompareInfo ci = System.Globalization.CultureInfo.InvariantCulture.CompareInfo;

            var naming = ctx.Naming;

			// Sized for the most strings GetDisplayText writes for one node: one per alias plus
			// one namespace form, or two for a constant.
			var displayBuffer = new string[3 + ((naming.Aliases != null) ? naming.Aliases.Count : 0)];

			// The prefix ends with the separator, e.g. "App\Models\", so a prefix match and
			// Substring remove it whole.
			var current_ns = naming.CurrentNamespace.HasValue && naming.CurrentNamespace.Value.Namespaces.Length != 0
				? naming.CurrentNamespace.Value.NamespacePhpName + NameUtils.QualifiedNameSeparatorString
				: null; // <PhpName><NsSep>;

			// Each pair maps the alias name to the full name it stands for.
			var aliases = naming.Aliases != null && naming.Aliases.Count != 0 ? naming.Aliases.Select(pair =>
			{
                var alias = pair.Key; // alias
                return new KeyValuePair<string, string>(alias.Name.Value, pair.Value.ToString());
            }).ToArray() : null;

            var list = new List<NodeItem>(overloads.Count);

            // only strings
			var keys = new List<string>(overloads.Count);

			foreach (var item in overloads)
			{
				// fill buffer with display strings
				var len = GetDisplayText(item.DisplayText, item.Node, current_ns, aliases, typedSlash, displayBuffer);

				for (int i = 0; i < len; i++)
				{
					var text = displayBuffer[i];

					// filter by typedSoFar
					if (string.IsNullOrEmpty(typedSoFar) || ci.IndexOf(text, typedSoFar, CompareOptions.IgnoreCase) != -1)
					{
						// Keys are kept in step with list so that the sort below orders items
						// case-insensitively.
						keys.Add(text.ToLowerInvariant());
						list.Add(new NodeItem(text, item.Node, NodeItem.Flags.None));
					}
				}
			}

			var sortKeys = keys.ToArray();
			var items = list.ToArray();

			// sort the byName list
			Array.Sort(sortKeys, items);

			return new NodeItems
			{
				Items = items,
				Overloads = duplicities
			};
		}

		/// <summary>
		/// Creates the set of nodes (a new <see cref="HashSet{NodeItem}"/>). And adds any duplicit nodes to specified list.
		/// </summary>
		/// <param name="nodes"></param>
		/// <param name="duplicities"></param>
		/// <returns></returns>
		static HashSet<NodeItem> PrepareNodes(IEnumerable<INode> nodes, out List<INode> duplicities)
        {
			duplicities = null;

			// Add returns false for a node equal to one already kept, and that node goes to
			// duplicities, which stays null when there are none.
			var overloads = new HashSet<NodeItem>(NodeItemComparer.Ordinal);
            foreach (var item in nodes)
			{
                if (!overloads.Add(new NodeItem(item.Name, item, NodeItem.Flags.None)))
				{
					if (duplicities == null) duplicities = new List<INode>();
					duplicities.Add(item);
				}
			}
			return overloads;
        }

		static int GetDisplayText(string nodeName, INode node, string currentNs, KeyValuePair<string, string>[] aliases, bool nsSeparatorTyped, string[] resultbuffer)
		{
			int resultCount = 0;
			var kind = node.Kind;

			if ((kind & NodeKind.TypeMember) == 0)
			{
				if ((kind & (NodeKind.Variable | NodeKind.GlobalVariableUse | NodeKind.LocalVariable)) != 0)
				{
					resultbuffer[resultCount++] = ('$' + nodeName);
				}
				else if ((kind & (NodeKind.ConstantUse | NodeKind.GlobalConstantUse | NodeKind.Constant)) != 0)
				{
					resultbuffer[resultCount++] = (nodeName);

					// The TRUE, FALSE and NULL constants are also offered in lower case.
					if ((kind & NodeKind.Constant) != 0 && nodeName[0] != '_' && (nodeName == "TRUE" || nodeName == "FALSE" || nodeName == "NULL"))
					{
						resultbuffer[resultCount++] = (nodeName.ToLowerInvariant());
					}
				}
				else if ((kind & (NodeKind.GlobalFunctionCall | NodeKind.FunctionReference | NodeKind.Class)) != 0)
				{
					// check all available namespace aliases
					if (aliases != null)
					{
						foreach (var pair in aliases)
						{
							string alias = null;

							// A function reference equal to an alias target is offered as the
							// alias itself. Otherwise, a name under the aliased namespace gets the
							// alias substituted: alias "M" for "App\Models" turns
							// "App\Models\User" into "M\User". The '\' check stops "App\ModelsX"
							// from matching.
							if (kind == NodeKind.FunctionReference && nodeName.EqualsOrdinalIgnoreCase(pair.Value))
							{
								alias = pair.Key;
							}
							else if (nodeName.StartsWith(pair.Value, StringComparison.OrdinalIgnoreCase) &&
									nodeName.Length > pair.Value.Length &&
									nodeName[pair.Value.Length] == '\\')
							{
								alias = pair.Key + nodeName.Substring(pair.Value.Length);
							}

							if (alias != null)
							{
								resultbuffer[resultCount++] = (alias);
							}
						}
					}

					if (currentNs != null)
					{
						// Names inside the current namespace are offered relative to it: with
						// "App\Models\", "App\Models\User" becomes "User".
						if (nodeName.StartsWith(currentNs, StringComparison.CurrentCultureIgnoreCase))
						{
							resultbuffer[resultCount++] = (nodeName.Substring(currentNs.Length));
						}
						else if (nodeName.IndexOf('\\') >= 0 || nsSeparatorTyped || (kind & (NodeKind.GlobalFunctionCall | NodeKind.Class)) == 0)
						{
							resultbuffer[resultCount++] = (NameUtils.QualifiedNameSeparatorString + nodeName);
						}
						else
						{
							resultbuffer[resultCount++] = (nodeName);
						}
					}
					else
					{
						resultbuffer[resultCount++] = (nodeName);
					}
				}
				else if ((kind & NodeKind.FunctionParameter) != 0)
				{
					// Inside a namespace, parameters are shown with a leading separator.
					if (currentNs != null)
					{
						nodeName = NameUtils.QualifiedNameSeparatorString + nodeName;
					}
					resultbuffer[resultCount++] = (nodeName);
				}
			}
			else if (kind == NodeKind.FieldDecl && node is ITableTypeMember ytm && ytm.MemberAttributes.IsStatic())
			{
				// fields should be prefixed with '$'
				resultbuffer[resultCount++] = ("$" + nodeName);
			}
			else
			{
				resultbuffer[resultCount++] = (nodeName);
			}

			// Only the first resultCount slots are valid; later slots may hold stale strings from
			// earlier nodes.
			return resultCount;
		}
	}
}
