/*
 * Converts model prediction tokens into a snippet: tokens flagged as unknown literals become
 * editable placeholders and are counted, while all other tokens are copied as text.
 */
using Renvilia.IntelliPhp.CodeGeneration;
using Renvilia.Text.Snippets;
using System;

namespace Renvilia.VisualStudio.IntelliPhp.Helpers
{
    static class PredictionTokensExtension
    {
        public static SnippetDefinition AsSnippet(this IPredictionTokens prediction, out int placeholders)
        {

            if (prediction == null)
            {
                throw new ArgumentNullException(nameof(prediction));
            }

            // The count lets the caller choose between a TextMate snippet, when above zero, and
            // plain text.
            placeholders = 0;

            using var builder = new SnippetBuilder();
            for (var i = 0; i < prediction.Count; i++)
            {
                var token = prediction[i];
                var text = token.Text;

                // this is simple solution which adds placeholders around quotes

                if (token.UnknownLiteral)
                {
                    placeholders++;

                    // some tokens contains space, we don't want tab stops to start at whitespaces
                    if (text.Length > 0 && text[0] == ' ')
                    {
                        builder.Add(" ");
                        text = text.Substring(1);
                    }

                    // Example: "'abc'" yields ', an empty placeholder, then ', dropping abc; "foo"
                    // becomes a placeholder whose default text is foo. Only the first character is
                    // checked, and the same quote is emitted as the closing one.
                    var quote = GetQuote(text);
                    if (quote != null)
                    {
                        builder.Add(quote.Value.ToString());
                        builder.AddPlaceholder();
                        builder.Add(quote.Value.ToString());
                    }
                    else
                    {
                        builder.AddPlaceholder(text);
                    }
                }
                else
                {
                    builder.Add(text);
                }
            }

            return builder.Build();
        }

        /// <summary>
        /// Returns the first character when it is a single or double quote, and null for empty text
        /// or any other first character.
        /// </summary>
        static char? GetQuote(string text)
        {
            if (text.Length > 0)
            {
                char c = text[0];
                if (c == '\'' || c == '"')
                {
                    return c;
                }
            }

            return null;
        }
    }
}
