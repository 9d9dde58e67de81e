using System;
using System.Threading;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Text;
using Renvilia.PHP.LSP.Text;
using Renvilia.Utils.FileSystem;

using PhpTextDocument = Renvilia.PHP.LanguageServer.Text.PhpTextDocument;

namespace Renvilia.PHP.LanguageServer;

/// <summary>
/// Tracks which editor features are used.
/// </summary>
[Flags]
internal enum FeatureUsageFlags
{
    /// <summary>
    /// Indicates that inlay hints were requested.
    /// </summary>
    InlayHints = 1,

    /// <summary>
    /// Indicates that code lens were requested.
    /// </summary>
    CodeLens = 2,
}

/// <summary>
/// Shared state and services for one language server workspace, passed to request handlers and
/// services.
/// </summary>
internal interface IWorkspaceHost : IMessageWriterProvider
{
    /// <summary>
    /// The root of the project of the workspace, not null.
    /// </summary>
    WorkspaceProject RootProject { get; }

    /// <summary>
    /// Collection of all open documents in the editor with their contents.
    /// </summary>
    TextDocumentCollection OpenedDocuments { get; }

    /// <summary>
    /// Server options.
    /// </summary>
    ServerOptions Options { get; }

    /// <summary>
    /// Contains files that matches Exclude option.
    /// </summary>
    IReadOnlyExcludeCollection SearchExclude { get; }

    /// <summary>
    /// Contains settings about PHPDoc snippets.
    /// </summary>
    IPHPDocSetting PHPDocSetting { get; }

    /// <summary>
    /// Returns the environment object useful for various decisions. Refresh it with every request.
    /// </summary>
    PhpEnvironment Environment { get; }

    /// <summary>
    /// Resolve a projectContainer by a uri.
    /// </summary>
    /// <param name="uri"></param>
    /// <returns>An IProjectContainer or null.</returns>
    WorkspaceProject ResolveProjectContainer(ClientUri uri);

    /// <summary>
    /// Gets the code summary from the code summary provider.
    /// </summary>
    /// <param name="fqn">Fully qualified name.</param>
    /// <param name="extension">PHPDoc extension.</param>
    /// <param name="summary">Summary.</param>
    /// <returns>Code summary.</returns>
    bool TryGetCodeSummary(string fqn, string extension, out string summary);

    /// <summary>
    /// Cancelation token of the processing code, not null.
    /// Async operations should pass it to all blocking calls (await, etc.).
    /// </summary>
    CancellationToken/*!*/ CancellationToken { get; }

    /// <summary>
    /// Gets the configured service provider.
    /// </summary>
    IServiceProvider Services { get; }

    /// <summary>
    /// Flags recording which optional editor features the client has requested.
    /// </summary>
    FeatureUsageFlags FeatureUsage { get; }
}
