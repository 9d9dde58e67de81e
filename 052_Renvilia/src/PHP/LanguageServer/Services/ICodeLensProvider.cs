using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Errors;
using LangElement = Renvilia.PHP.Syntax.Ast.LangElement;
using PhpSourceUnit = Renvilia.PHP.LanguageServer.Text.PhpSourceUnit;
using Renvilia.LanguageServer.Utils;
using Range = Renvilia.LanguageServer.Protocol.Range;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.LanguageServer.Project;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Location = Renvilia.LanguageServer.Protocol.Location;

namespace Renvilia.PHP.LanguageServer.Services;

/// <summary>
/// Code lenses are collected cheaply without locations, then resolved one at a time when the editor
/// asks.
/// </summary>
internal interface ICodeLensProvider<TCodeLens>
{
    /// <summary>
    /// Collect code lens with unresolved locations and range.
    /// </summary>
    IEnumerable<TCodeLens> CollectCodeLens(IWorkspaceHost host, IFileInfo file, CancellationToken cancellationToken);

    /// <summary>
    /// Fills in a location and completes the reference search if the code lens has already been collected in unresolved state.
    /// </summary>
    /// <param name="host"></param>
    /// <param name="codeLens">A code lens object to resolve.</param>
    /// <param name="cancellationToken"></param>
    ValueTask<TCodeLens> ResolveCodeLensAsync(IWorkspaceHost host, TCodeLens codeLens, CancellationToken cancellationToken);

    /// <summary>
    /// Returns whether code lens service is currently enabled.
    /// </summary>
    bool IsEnabled { get; }
}
