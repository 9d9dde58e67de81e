/*
 * A token composer that takes every token and does nothing with it, exposed as a shared Instance.
 * Subclasses override the virtual ConsumeToken to act on tokens. The protected overload looks up
 * the token's text and passes it on to that overridable method.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter.Visitor
{
    public class DefaultTokenComposer : ITokenComposer
    {
        public static readonly ITokenComposer Instance = new DefaultTokenComposer();

        protected DefaultTokenComposer() { }

        protected void ConsumeToken(Tokens token, Span position)
        {
            this.ConsumeToken(token, Helpers.TokenFacts.GetTokenText(token), position);
        }

        public virtual void ConsumeToken(Tokens token, string text, Span position)
        {

        }
    }
}
