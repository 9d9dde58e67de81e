using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense.Parser.Fragments;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
#nullable enable

namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// Creates and keeps a list of parsed mixed HTML and PHP code in text buffer fragments.
    /// </summary>
    /// <remarks>
    /// If any fragment of the text buffer changes, only that fragment is parsed again, instead of the whole file.
    /// </remarks>
    internal sealed class FragmentsProvider : FragmentsList
    {
        /// <summary>
        /// Gets the <see cref="FragmentsProvider"/> for the given text buffer. The buffer has to be a subclass of <see cref="TextBuffer"/>.
        /// </summary>
        public static FragmentsList GetFragments(ITextBuffer buffer)
        {
            // The provider is created lazily and stored in the buffer's property bag, so every
            // caller for the same buffer shares one fragment list built over that buffer's token
            // list.
            ExceptionUtils.ThrowIfNull(buffer);

            if (!buffer.Properties.TryGetProperty(typeof(FragmentsProvider), out FragmentsProvider? provider))
            {
                buffer.Properties[typeof(FragmentsProvider)] = provider = new FragmentsProvider(TokensProvider.GetTokens(buffer));
            }

            return provider;
        }

        private FragmentsProvider(TokensBuffer tokens)
            : base(tokens)
        {

        }

    }
}
