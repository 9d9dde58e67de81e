/*
 * Offers one completion from the first helper that succeeds, in a fixed order: a class name, then
 * a namespace, then a parameter name for the variable being typed. Each helper reads the token
 * buffer around the caret, and the first success adds a single item and ends the request.
 */
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Language.Intellisense;
using PHP.VisualStudio.Language.Editor.ComposeLens;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Language.IntelliSense.ComposeLens
{
    [Export(typeof(IComposeContentProvider))]
    class OtherContentProvider : IComposeContentProvider
    {
        public Task<bool> TryComposeAsync(IComposeContext context, List<ComposeItem> result, System.Threading.CancellationToken cancellation)
        {
            if (context.Flags.EnableStandard())
            {
                // maybe it is within a namespace statement, no other contexts can follow, just provide a namespace:
                if (ComposeClassNameCompletion.TryCompose(context.TokensBuffer, context.NextTokenIndex, context.PathOrUri, out string composed))
                {
                    result.Add(new ComposeItem(composed, 75, null));
                    return Task.FromResult(true);
                }

                // The project directory is passed only when the project is a folder; otherwise
                // null is passed.
                if (ComposeNamespaceCompletion.TryCompose(context.TokensBuffer, context.NextTokenIndex, context.PathOrUri, (context.Project as IProjectFolder)?.ProjectDir, out composed))
                {
                    result.Add(new ComposeItem(composed, 75, null));
                    return Task.FromResult(true);
                }

                // maybe it is parameter name
                var index = context.NextTokenIndex - 1; // token just before index
                var token = context.TokensBuffer[index];
                // Only the part beyond the typed text is added: for the token text "$us" and the
                // composed name "$user", the item is "er". A composed name that does not start
                // with the typed text, ignoring case, is dropped.
                if (token.Token == Renvilia.PHP.Syntax.Tokens.T_DOLLAR || token.Token == Renvilia.PHP.Syntax.Tokens.T_VARIABLE)
                {
                    var name = context.TokensBuffer.GetText(token.Span);
                    if (ComposeParameterNameCompletion.TryCompose(context.TokensBuffer, index, out composed) && composed.StartsWith(name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result.Add(new ComposeItem(composed.Substring(name.Length), 75, null));
                        return Task.FromResult(true);
                    }
                }
            }

            return Task.FromResult(false);
        }
    }
}
