/*
 * Represents one piece of text to show in WPF, with a visual type and an optional link. The type
 * selects an editor classification, whose format-map properties supply the element's colors and
 * font style, and for code also the font family. Type names become links in the "symbol" scheme
 * unless they are empty, array or union forms, or types PHPDoc already knows.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Threading;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Features;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Editor.Braces;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// As a mutable struct, WithUrl, and WithTypeSymbol when it adds a link, change the instance
    /// they are called on and also return a copy of it.
    /// </summary>
    [DebuggerDisplay("{Text} ({Type})")]
    internal struct WpfToken : IEquatable<WpfToken>
    {
        public string Text;
        public WpfTokenType Type;

        public static string SymbolScheme => "symbol";
        /// <summary>
        /// Link target; null when the token has no link.
        /// </summary>
        public string Link;

        /// <summary>
        /// System classification type corresponding to given visual token type.
        /// </summary>
        public IClassificationType Classification
        {
            get
            {
                switch (this.Type)
                {
                    case WpfTokenType.Keyword: return PhpClassificationRegistry.Keyword;
                    case WpfTokenType.Comment: return EditorParts.ClassificationTypeRegistryService.GetClassificationType(PredefinedClassificationTypeNames.Comment);
                    case WpfTokenType.VariableName: return PhpClassificationRegistry.Variables;
                    case WpfTokenType.TypeName: return PhpClassificationRegistry.PhpType;
                    case WpfTokenType.Doc: return EditorParts.ClassificationTypeRegistryService.GetClassificationType("text");
                    case WpfTokenType.Code: return PhpClassificationRegistry.InlineCode;
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Copies foreground, background and font style from the format map's properties for the
        /// token's classification, or from the map's defaults when the type has none. Only Code
        /// tokens also take the font family, so other text keeps the element's own font.
        /// </summary>
        public void ApplyStyle(Inline element, IClassificationFormatMap formatmap)
        {
            var ct = this.Classification;
            var ctprops = ct != null ? formatmap.GetTextProperties(ct) : formatmap.DefaultTextProperties;

            element.Foreground = ctprops.ForegroundBrush;
            element.Background = ctprops.BackgroundBrush;
            element.FontStyle = ctprops.Typeface.Style;

            if (this.Type == WpfTokenType.Code)
                element.FontFamily = ctprops.Typeface.FontFamily;
        }

        public WpfToken WithUrl(string url)
        {
            this.Link = url;
            return this;
        }

        public WpfToken WithTypeSymbol(QualifiedName typename)
        {
            // The name is prefixed with a backslash before it is checked and turned into a link.
            if (string.IsNullOrEmpty(typename.Name.Value)) return this; // unspecified -> no URL

            return this.WithTypeSymbol($"\\{typename}");
        }

        public WpfToken WithTypeSymbol(string typename)
        {
            if (string.IsNullOrEmpty(typename) || typename.IndexOfAny(new[] { '[', ']', '|' }) >= 0 || PHPDoc.IsKnownType(typename))
                return this; // unspecified -> no URL

            return WithUrl($"{SymbolScheme}://#{typename}");
        }

        /// <summary>
        /// Equality ignores Link, so tokens with the same text and type are equal whatever they
        /// link to.
        /// </summary>
        bool IEquatable<WpfToken>.Equals(WpfToken other)
        {
            return other.Type == this.Type && other.Text == this.Text;
        }

        /// <summary>
        /// Link is assigned explicitly because a struct constructor must assign every field.
        /// </summary>
        public WpfToken(string text, WpfTokenType type)
        {
            this.Text = text;
            this.Type = type;
            this.Link = null;
        }

        /// <summary>
        /// Creates a plain text token.
        /// </summary>
        public WpfToken(string text)
            : this(text, WpfTokenType.Text)
        {
        }
    }
}
