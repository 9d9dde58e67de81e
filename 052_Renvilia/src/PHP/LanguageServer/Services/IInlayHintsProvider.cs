using System;
using System.Threading;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.FileSystem;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Text;
using Renvilia.Utils.FileSystem;
using Renvilia.VisualStudio.Features;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Services;
/// <summary>
/// Contract for computing inlay hints over one parsed file. The caller supplies the viewport as a
/// text span, the requested protocol range, a text projection that relates the source snapshot to
/// the content snapshot, and a token for cancellation. The result is an array of hints.
/// </summary>
internal interface IInlayHintsProvider
{
    InlayHint[] GetInlayHints(IFileInfo file, Renvilia.PHP.Text.Span viewport, ITextProjection textProjection, Range range, CancellationToken cancellationToken);
}
