/*
 * Extension that passes start and length straight to the provider's GetText and returns its text.
 */
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    public static class TextProviderExtension
    {
        public static string GetText_Workaround(this ITextProvider provider, int start, int length)
        {
            return provider.GetText(start, length);
        }
    }
}
