/*
 * Builds the PHP NavigateTo provider and the display objects the NavigateTo UI asks for when
 * showing a result. NavigateToItemProvider creates each NavigateToItem with the matched node as
 * its Tag and this factory's shared display factory. CreateItemDisplay wraps that Tag in a
 * NavigateToItemDisplay. The display computes its name, icon, project, file, line and summary from
 * the node on each request; only the icon is cached. Project and file details come from the
 * original node behind any alias chain, while the name, summary and navigation use the node
 * itself.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.InteropServices;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Microsoft.VisualStudio.Language.NavigateTo.Interfaces;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Resources;

namespace PHP.VisualStudio.Language.Navigation.NavigateTo
{
    public sealed class NavigateToItemProviderFactory
    {
        /// <summary>
        /// <see cref="NavigateToItemDisplayFactoryImpl"/> singleton.
        /// </summary>
        internal static INavigateToItemDisplayFactory NavigateToItemDisplayFactory { get { return NavigateToItemDisplayFactoryImpl.Singleton; } }

        /// <summary>
        /// The service provider is not used; each call returns true with a new provider, which
        /// starts with its own cancellation source.
        /// </summary>
        public static bool TryCreateNavigateToItemProvider(IServiceProvider serviceProvider, out INavigateToItemProvider navigateToItemProvider)
        {
            navigateToItemProvider = new NavigateToItemProvider();
            return true;
        }

        /// <summary>
        /// <see cref="INavigateToItemDisplayFactory"/> implementation that creates displays for PHP nodes.
        /// </summary>
        private sealed class NavigateToItemDisplayFactoryImpl : INavigateToItemDisplayFactory
        {
            /// <summary>
            /// One shared instance serves every item, since all per-item state lives in the display
            /// objects it creates.
            /// </summary>
            public static INavigateToItemDisplayFactory Singleton = new NavigateToItemDisplayFactoryImpl();

            /// <summary>
            /// The Tag must be an INodeWithSpan: another type fails the cast, and a null Tag
            /// reaches the constructor, which throws ArgumentNullException.
            /// </summary>
            public INavigateToItemDisplay CreateItemDisplay(NavigateToItem item) => new NavigateToItemDisplay((INodeWithSpan)item.Tag);

            private sealed class NavigateToItemDisplay : INavigateToItemDisplay2
            {
                /// <summary>
                /// Filled lazily by Glyph; it stays null after a failed attempt, so the next Glyph
                /// access tries again.
                /// </summary>
                private Icon _icon;

                /// <summary>
                /// Frees the native icon handle made by Bitmap.GetHicon, which the managed Icon
                /// wrapper does not release on its own.
                /// </summary>
                [DllImport("user32.dll")]
                private static extern bool DestroyIcon(IntPtr hIcon);

                /// <summary>
                /// The node which this display represents.
                /// </summary>
                public INodeWithSpan Node { get; }

                /// <summary>
                /// The node which this display represents or the original node if it is aliased.
                /// </summary>
                public INodeWithSpan OriginalNode
                {
                    get
                    {
                        INode node = Node;
                        // Follows aliases until a non-aliased node is reached, so an alias of an
                        // alias of X yields X; the result is null if that node has no span.
                        while (node is IAliasedNode aliased)
                            node = aliased.Original;
                        return node as INodeWithSpan;
                    }
                }

                public string ProjectName
                {
                    get
                    {
                        var node = OriginalNode;
                        // AST nodes report their project's name and library nodes their library's
                        // name; any other node gives null, which is then formatted as an empty
                        // value.
                        if (node is BaseAstNode ast)
                            return ast.Project.ProjectName;
                        if (node is BaseLibraryNode libNode)
                            return libNode.LibraryNode?.Name;
                        return null;
                    }
                }

                public string FileName
                {
                    get
                    {
                        if (OriginalNode is BaseAstNode ast)
                            return ast.FileName;
                        return null;
                    }
                }

                public NavigateToItemDisplay(INodeWithSpan node)
                {
                    Node = node ?? throw new ArgumentNullException(nameof(node));
                    _icon = null;
                }

                public string AdditionalInformation
                {
                    get
                    {
                        // Class members also show their containing type, so members with the same
                        // name in different types can be told apart.
                        if (Node is ITableTypeMember member)
                            return string.Format(Resources.Resources.NavigateToAdditionalInfoClassMember, member.MemberOf, ProjectName);
                        return string.Format(Resources.Resources.NavigateToAdditionalInfo, ProjectName);
                    }
                }

                public string Description => Node.Summary;

                public ReadOnlyCollection<DescriptionItem> DescriptionItems
                {
                    get
                    {
                        var nodeSpan = Node.NodeSpan;
                        var items = new System.Collections.Generic.List<DescriptionItem>(4);

                        // Pseudo-code spans have no real source position, so such nodes get an
                        // empty details list.
                        if (!nodeSpan.IsPseudoCode())
                        {
                            items.Add(CreateDescriptionItem(Resources.Resources.NavigateToProjectCategory, ProjectName));

                            if (FileName != null)
                                items.Add(CreateDescriptionItem(Resources.Resources.NavigateToFileCategory, FileName));

                            ShortPosition primaryPos = NavigationHelpers.PrimaryPos(nodeSpan);

                            // A line of zero or less is treated as having no usable position and
                            // is left out.
                            if (primaryPos.Line > 0)
                                items.Add(CreateDescriptionItem(Resources.Resources.NavigateToLineCategory, primaryPos.Line.ToString()));

                            var summary = Node.Summary;
                            if (!string.IsNullOrWhiteSpace(summary))
                                items.Add(CreateDescriptionItem(Resources.Resources.NavigateToSummaryCategory, summary));
                        }

                        return new ReadOnlyCollection<DescriptionItem>(items);
                    }
                }

                /// <summary>
                /// The category label is rendered bold and the value plain, each as a single run.
                /// </summary>
                private static DescriptionItem CreateDescriptionItem(string category, string details)
                    => new DescriptionItem(CreateDescriptionRun(category, bold: true), CreateDescriptionRun(details, bold: false));

                private static ReadOnlyCollection<DescriptionRun> CreateDescriptionRun(string label, bool bold)
                    => new ReadOnlyCollection<DescriptionRun>(new[] { new DescriptionRun(label, bold) });

                public Icon Glyph
                {
                    get
                    {
                        // The icon is built only on first use, because it needs a bitmap lookup
                        // and native handle work.
                        if (_icon == null)
                        {
                            try
                            {
                                // Get the number of the correct glyph
                                var glyph = GlyphFactory.GetGlyph(Node);

                                // Get the image corresponding to the glyph from the GlyphFactory
                                if (GlyphFactory.GetImageList().Images[glyph] is System.Drawing.Bitmap image)
                                {
                                    // Create the icon from the bitmap
                                    var hIcon = image.GetHicon();
                                    // The Icon from FromHandle does not own hIcon, so it is cloned
                                    // into an independent icon first; the finally block then frees
                                    // the handle even if cloning throws.
                                    try
                                    {
                                        using (var temp = Icon.FromHandle(hIcon))
                                            _icon = (Icon)temp.Clone();
                                    }
                                    finally
                                    {
                                        DestroyIcon(hIcon);
                                    }
                                }
                            }
                            catch
                            {
                                // No icon if something fails
                            }
                        }

                        return _icon;
                    }
                }

                public string Name
                {
                    get
                    {
                        // Masking drops other flag bits before comparing, so a variable that
                        // carries extra flags still matches NodeKind.Variable and gets the PHP "$"
                        // prefix; for example, node name foo displays as $foo.
                        switch (Node.Kind & (NodeKind.MaskSymbolKind | NodeKind.Local))
                        {
                            case NodeKind.Variable:
                                return "$" + ((IHasName)Node).Name;

                            default:
                                return ((IHasName)Node).Name;
                        }
                    }
                }

                public void NavigateTo()
                {
                    // The call runs through GuardedOperations.Call rather than directly and opens
                    // the node's span in the editor.
                    Renvilia.VisualStudio.Shell.GuardedOperations.Call(this, () => NavigationHelpers.NavigateTo(Node.NodeSpan, false));
                }

                public int GetProvisionalViewingStatus()
                {
                    return 3;
                }

                public void PreviewItem()
                {
                    // Preview goes to the node's definition through GoToDef rather than
                    // NavigateTo.
                    Renvilia.VisualStudio.Shell.GuardedOperations.Call(this, () => NavigationHelpers.GoToDef(Node.NodeSpan));
                }
            }
        }
    }
}
