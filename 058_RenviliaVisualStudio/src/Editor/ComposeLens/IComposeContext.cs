using Renvilia.IntelliPhp.Context;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    /// <summary>
    /// The place in the editor that compose items are asked for: the code around the caret and the
    /// features the options turn on.
    /// </summary>
    public interface IComposeContext : IIntelliPhpSessionContext
    {
        ComposeContextFeatures Flags { get; }

        TokensBuffer TokensBuffer { get; }

        /// <summary>
        /// Index in <see cref="TokensBuffer"/> of the token after the caret.
        /// </summary>
        int NextTokenIndex { get; }

        IProject Project { get; }

        ILangElement GetCurrentSyntaxElement();
    }
}
