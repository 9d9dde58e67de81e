/*
 * Turns display tokens into classification spans laid end to end over a snapshot, starting at
 * offset 0, so each span begins where the previous token's text ended.
 */
#nullable enable

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text.Classification;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Editor
{
    internal static class WpfTokenExtension
    {
        public static IList<ClassificationSpan> ToClassificationSpans(this WpfToken[] tokens, ITextSnapshot snapshot)
        {
            var classifications = new ClassificationSpan[tokens.Length];
            // Running offset; e.g. tokens "echo", " ", "$x" give spans 0–4, 4–5 and 5–7, and a
            // token with no classification falls back to plain text.
            int index = 0;
            var txtClassification = EditorParts.ClassificationTypeRegistryService.GetClassificationType(PredefinedClassificationTypeNames.Text);
            for (int i = 0; i < tokens.Length; i++)
            {
                classifications[i] = new ClassificationSpan(
                    span: new SnapshotSpan(snapshot, index, tokens[i].Text.Length),
                    classification: tokens[i].Classification ?? txtClassification);

                index += tokens[i].Text.Length;
            }

            return classifications;
        }
    }
}
