/*
 * Attaches a display text to an AST node through the node's property bag, keyed by the AstNodeText
 * type, and returns the node so calls can be chained.
 */
using System;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.CodeSense.Parser
{
    /// <summary>
    /// Stores the AST node human readable name.
    /// </summary>
    static class AstNodeText
    {
        public static T SetText<T>(this T node, string text) where T : AstNode
        {
            // A null text removes the stored entry instead of storing null.
            if (text != null)
                node.Properties.SetProperty(typeof(AstNodeText), text);
            else
                node.Properties.RemoveProperty(typeof(AstNodeText));

            return node;
        }

        public static T SetText<T>(this T node, Func<T, string> gettext) where T : AstNode
        {
            return node.SetText(gettext(node));
        }

        public static string GetText(this AstNode node)
        {
            return node.Properties.GetProperty(typeof(AstNodeText)) as string;
        }
    }
}
