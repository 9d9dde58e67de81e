using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// A token composer that allows for source code to be returned.
    /// </summary>
    public interface IFormattingComposer : ITokenComposer
    {
        /// <summary>
        /// Returns the text composed from the tokens consumed so far.
        /// </summary>
        string GetSourceCode();

        int SourceCodeLength { get; }

        Span SourceCodeSpan { get; }
    }
}
