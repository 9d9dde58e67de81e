/*
 * A PHPDoc keyword node that may hold a code snippet, whether given directly or looked up later by
 * name, and uses that snippet to choose its F1 help link.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.CodeSnippets;
using PHP.VisualStudio.Language.Nodes.Manual;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
	internal class PhpDocKeywordNode : BasePhpDocKeywordNode
	{
		VsExpansion _snip;
		/// <summary>
		/// Looks up the PHP snippet whose shortcut matches Name only while path and shortcut are
		/// both null; a failed lookup leaves _snip empty, so the lookup runs again on the next
		/// call.
		/// </summary>
		VsExpansion EnsureSnip() { if (_snip.path == null && _snip.shortcut == null && SnippetsEnumerator.GetPhpSnippets().TryGetExpansion(this.Name, out var snip)) { _snip = snip; }; return _snip; }

		public PhpDocKeywordNode(VsExpansion snip) : this(snip.shortcut, snip.description) { _snip = snip; }
		public PhpDocKeywordNode(string name, string summary)
			: base(name, summary)
		{

		}
		public PhpDocKeywordNode(Renvilia.PHP.Nodes.IKeywordNode node)
			: this(node.Name, node.Summary)
		{
		}
		/// <summary>
		/// When GetHelpUrl returns null, the base class URL is used.
		/// </summary>
		public override string F1HelpUrl => VisualStudio.Utils.GetHelpUrl(EnsureSnip()) ?? base.F1HelpUrl;
	}
}
