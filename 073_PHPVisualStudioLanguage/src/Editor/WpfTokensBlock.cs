/*
 * Renders display tokens as a wrapping WPF text block, one styled run per token, and turns tokens
 * with an absolute link into hyperlinks when the block is clickable. Clicking a symbol-scheme link
 * goes to that symbol through the go-to handler, using the project and naming context given at
 * construction. Any other link is started as a process from its URI string, and failures are
 * reported in a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using PHP.VisualStudio.Language.IntelliSense;
using PHP.VisualStudio.Language.Resources;
using PHP.VisualStudio.Language.Nodes.Project;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text.Classification;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Editor
{
    internal class WpfTokensBlock : TextBlock
    {
        #region Fields & Properties

        /// <summary>
        /// May be null; then symbol-scheme links stay plain text, though other absolute links still
        /// become hyperlinks.
        /// </summary>
        IProject Project { get; }

        NamingContext Naming { get; }

        public bool IsClickable { get; }

        /// <summary>
        /// Cap on the block's width; longer text wraps onto further lines.
        /// </summary>
        const double DefaultMaxWidth = 780.0;

        #endregion

        #region Construction

        public WpfTokensBlock(IProject project, IEnumerable<WpfToken> tokens, bool clickable, NamingContext naming)
        {
            this.Project = project;    // can be null
            this.IsClickable = clickable;
            this.Naming = naming;

            this.TextWrapping = TextWrapping.Wrap;
            this.MaxWidth = DefaultMaxWidth;
            this.Margin = new Thickness(0.0);

            this.AddTokens(tokens);
        }

        #endregion

        #region Implementation

        /// <summary>
        /// The plain-text format map is passed to each token's ApplyStyle, and every run is centred
        /// on the baseline so mixed styles line up.
        /// </summary>
        void AddTokens(IEnumerable<WpfToken> tokens)
        {
            var classificationFormatMap = EditorParts.ClassificationFormatMapService.GetClassificationFormatMap(PredefinedClassificationTypeNames.Text);

            var inlines = this.Inlines;
            foreach (var token in tokens)
            {
                Inline inline = new Run(token.Text)
                {
                    BaselineAlignment = BaselineAlignment.Center
                };

                token.ApplyStyle(inline, classificationFormatMap);

                // make token clickable if possible
                Uri navigateUri;
                // Links must parse as absolute URIs, so a relative value such as "foo.php" stays a
                // plain run. Symbol links also need a project to resolve against.
                if (this.IsClickable
                    && token.Link != null
                    && Uri.TryCreate(token.Link, UriKind.Absolute, out navigateUri)
                    && (this.Project != null || navigateUri.Scheme != WpfToken.SymbolScheme)
                    )
                {
                    // For symbol links the tooltip is the unescaped fragment with '#', spaces and
                    // tabs trimmed, e.g. "#Foo%20Bar" shows "Foo Bar"; other links show the raw
                    // link text.
                    var hyperlink = new Hyperlink(inline)
                    {
                        BaselineAlignment = BaselineAlignment.Center,
                        NavigateUri = navigateUri,
                        ToolTip = (navigateUri.Scheme == WpfToken.SymbolScheme)
                            ? Uri.UnescapeDataString(navigateUri.Fragment.Trim('#', ' ', '\t'))
                            : token.Link,
                        TargetName = "_blank",
                        IsEnabled = true,
                    };

                    hyperlink.Click += this.Hyperlink_Click;
                    hyperlink.RequestNavigate += this.Link_RequestNavigate;

                    // The hyperlink wraps the run, so it is added to the block in place of the
                    // run.
                    inline = hyperlink;
                }

                inlines.Add(inline);
            }
        }

        void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {

        }

        /// <summary>
        /// Marks the click handled inside GuardedOperations.Call, which runs the navigation logic.
        /// </summary>
        void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Hyperlink link)
            {
                GuardedOperations.Call(this, () =>
                {
                    e.Handled = true;

                    var uri = link.NavigateUri;
                    if (uri.Scheme == WpfToken.SymbolScheme)
                    {
                        if (this.Project is IProjectContainer project)
                        {
                            // use GoToDefinition to navigate to symbol
                            var symbol = HttpUtility.UrlDecode(uri.Fragment ?? string.Empty);
                            // UrlDecode also turns '+' into a space, unlike the UnescapeDataString
                            // used for the tooltip. The name is trimmed of spaces, tabs and '#'
                            // before lookup, and nothing happens if the project is not an
                            // IProjectContainer.
                            GoToHandler.HandleGotoSymbol(project, this.Naming, symbol.AsSpan().Trim(" \t#"));
                        }
                    }
                    else
                    {
                        // use external explorer to open a hyperlink
                        try
                        {
                            // Starts a process from the URI string.
                            System.Diagnostics.Process.Start(link.NavigateUri.ToString());
                        }
                        catch (Exception ex)
                        {
                            // The message shows both the URI and the error text.
                            ExceptionUtils.HandleException(ex);
                            MessageBox.Show(string.Format(PHP.VisualStudio.Language.Resources.Resources.UrlCouldNotBeOpened, link.NavigateUri.ToString(), ex.Message), "Microsoft Visual Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                });
            }
        }

        #endregion
    }
}
