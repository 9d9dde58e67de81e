extern alias refactoring;

using Renvilia.LanguageServer.Helpers;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.InlayHints;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer;
using Renvilia.PHP.LanguageServer.CommandLine;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.Syntax;
using System;
using System.Globalization;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Resources;
using System.IO;
using System.Linq;
using System.Threading;
using Renvilia.PHP.Refactoring.CodeActions;

namespace Renvilia.PHP.LanguageServer;

public class ServerOptions
{
    bool _isDebug;
    bool _isWasm;

    public bool IsDebug { set => _isDebug = value; }

    public LspLogger? LspLogger { get; set; }

    public bool IsWasm => _isWasm;

    public int? MCP_Server_Port { get; set; }
    public bool MCP_Server_Enabled { get; set; } = false;

    public int? MaxDegreeOfParallelism { get; set; }

    public bool HoverFullParameterTypeName { get; set; }

    public bool HoverShowFullName { get; set; }

    public global::PHP.VisualStudio.Language.Nodes.StringExtension.NamingConvention NamingConvention { get; set; }

    public ReferencesScope ReferencesScope { get; set; }

    /// <summary>
    /// Derived from CompletionFlags, so it is set by adding or removing that flag.
    /// </summary>
    internal bool GenerateDocBlock => CompletionFlags.HasFlag(CompletionFlags.GenerateDocBlock);

    public PhpDocColorMode PhpDocColorMode { get; set; }

    public bool SortUsesCaseSensitive { get; set; } = false;

    /// <summary>
    /// These three ordering flags are always on; case sensitivity and grouping are added only from
    /// the other options.
    /// </summary>
    public SortUsesFlags SortUsesFlags
    {
        get
        {
            var flags =
                SortUsesFlags.AutoImportCandidatesFirst |
                SortUsesFlags.BuiltinTypesLast |
                SortUsesFlags.ResolutionFirst;

            if (SortUsesCaseSensitive)
            {
                flags |= SortUsesFlags.SortCaseSensitive;
            }

            // Grouping follows only the general AutoImport mode, not AutoImportDocBlock.
            if (this.AutoImport == AutoImportOption.AutoImportAndCreateGroups)
            {
                flags |= SortUsesFlags.CreateGrouping;
            }

            return flags;
        }
    }

    public bool SuppressPremium { get; set; } = false;

    public bool UnderlineHints
    {
        // Requires code actions, no premium suppression and a VS Code client; any other IDE gets
        // false.
        get => this.CodeActionsEnabled && !SuppressPremium && ClientIde == ClientIDE.VSCode;
    }

    public bool EnableComposerNodes { get; set; } = true;

    public int DiagnosticsBatchSize => _diagnosticsBatchSize;

    public ClientIDE ClientIde { get; set; }

    /// <summary>
    /// The default culture captured at startup before any language override.
    /// </summary>
    private readonly CultureInfo _defaultUiCulture;

    /// <summary>The current (possibly overridden) UI culture.</summary>
    private CultureInfo _uiCulture;

    /// <summary>
    /// Resolves the culture to use for server-side localization
    /// based on the VS Code language ID passed explicitly.
    /// </summary>
    private CultureInfo ResolveCulture(string? vsCodeLanguageId)
    {
        // "en" and an empty id map to the startup culture rather than to an English culture, so an
        // English client keeps the process's original UI culture.
        if (string.IsNullOrEmpty(vsCodeLanguageId)
            || vsCodeLanguageId == "en")
        {
            return _defaultUiCulture;
        }

        CultureInfo? ci = null;
        try
        {
            ci = new CultureInfo(vsCodeLanguageId);
        }
        catch (System.Exception)
        {
            // ignore, we reset to the neutral language...
        }

        // An id that CultureInfo rejects falls back to the startup culture instead of failing.
        return ci ?? _defaultUiCulture;
    }

    public void SetLanguageId(string? languageId)
    {
        // Only the first two characters go to the library nodes, so "pt-br" becomes "pt" there,
        // while the culture and the manual get the full id.
        var isoCode = string.IsNullOrEmpty(languageId) || languageId.Length < 2
            ? null : languageId.Substring(0, 2);
        LibraryNodesProvider.Instance.CurrentLanguageId = isoCode;

        // The manual culture and the cached UI culture are set together so that later
        // EnsureUICulture calls restore the same value.
        _uiCulture = PhpManual.Culture = ResolveCulture(languageId);
        EnsureUICulture();
 
        PhpManualCollection.Instance.OnLanguageChanged(languageId);
    }

    /// <summary>
    /// Ensures that <see cref="Thread.CurrentUICulture"/> matches the current language setting.
    /// </summary>
    public void EnsureUICulture()
    {
        // This sets the culture only on the calling thread; other threads must call it themselves.
        System.Threading.Thread.CurrentThread.CurrentUICulture = _uiCulture;
    }

    /// <summary>
    /// Where the requests are coming from. Can be an empty string.
    /// </summary>
    public string ProcessIdentifier { get; set; } = "";

    /// <summary>
    /// Returns the same instance for chaining; it does not make a copy.
    /// </summary>
    public ServerOptions WithId(string id)
    {
        this.ProcessIdentifier = id;
        return this;
    }

    internal IFormatSettings BaseFormatSettings { get; } = new FormatSettings();

    /// <summary>
    /// Specifies where to take the editor configuration settings from.
    /// </summary>
    internal EditorConfigMode EditorConfigMode { get; set; } = EditorConfigMode.Force;

    /// <summary>
    /// Fallback code style to be used when there are no editor configuration settings.
    /// </summary>
    internal CodeStyle CodeStyle { get; set; } = CodeStyle.PSR2;

    /// <summary>
    /// User configured settings to be used when there are no editor configuration settings.
    /// </summary>
    internal IFormatSettings CustomFormatSettings { get; } = new FormatSettings();

    public AutoImportOption AutoImport { get; set; } = AutoImportOption.AutoImport;
    public AutoImportOption AutoImportDocBlock { get; set; } = AutoImportOption.FQN;

    /// <summary>Indicates whether to show arguments in "method or function signature" view.</summary>
    public bool HoverShowParameters { get; set; } = true;

    /// <summary>
    /// If property or class constant's information contains owning class name.
    /// </summary>
    public bool HoverShowContainingClassName { get; set; } = true;

    /// <summary>
    /// If class property information and methods contain a documentation link.
    /// </summary>
    public bool ShowDocumentationLink { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to show all namespace declarations and actual file structure using namespaces, or only classes directly.
    /// </summary>
    public bool Outline_ShowNamespaces { get; set; } = true;

    /// <summary>
    /// Gets or sets inlay hint features that are enabled by the client.
    /// </summary>
    public InlayHintsFeatures InlayHintsFeatures { get; set; } =
        InlayHintsFeatures.ParameterReferenceHints |
        InlayHintsFeatures.ParameterTypeHints |
        InlayHintsFeatures.ReturnTypeHints |
        InlayHintsFeatures.TypedConstants |
        InlayHintsFeatures.LocalRefs |
        InlayHintsFeatures.LocalTypes;

    /// <summary>
    /// Gets or sets a value indicating whether the client is capable of applying the edit.
    /// </summary>
    public bool InlayHintWithEdits { get; set; } = true;

    public bool StarredSuggestions { get; set; } = true;

    /// <summary>
    /// Custom Getter generation code snippet.
    /// </summary>
    public string GetterSnippet { get; set; } = "return {PROPERTY};";

    /// <summary>
    /// Custom Setter generation code snippet.
    /// </summary>
    public string SetterSnippet { get; set; } = "{PROPERTY} = ${NAME};\nreturn {THIS};";

    /// <summary>
    /// Any extra flags that should be passed to completion context.
    /// </summary>
    internal CompletionFlags CompletionFlags { get; set; } = CompletionFlags.Default;

    /// <summary>
    /// Whether to enable native code actions (Refactors, QuickFixes, etc.).
    /// </summary>
    public bool CodeActionsEnabled { get; set; } = true;

    private int _diagnosticsBatchSize = 512;

    public ServerOptions()
    {
        // The thread's culture at construction becomes the fallback for every language id that is
        // unknown or English.
        this._defaultUiCulture = this._uiCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
    }

    /// <summary>
    /// If <see cref="NodeUsage.ClassDocComment"/> is used and separate option is configured, <see cref="ResolveAutoImport(NodeUsage)"/>
    /// will return the configured option. Otherwise return the standard auto import mode.
    /// </summary>
    public AutoImportOption ResolveAutoImport(NodeUsage mode) =>
        (mode == NodeUsage.ClassDocComment && AutoImportDocBlock != AutoImportOption.Undefined)
            ? AutoImportDocBlock
            : AutoImport;

    /// <summary>
    /// Resolves client received configuration string to the auto import mode. For backwards compatibily, the values are boolean or numeric constants.
    /// </summary>
    public static AutoImportOption ResolveAutoImport(string? config)
    {
        // Matching ignores case. Null, empty or unrecognised values all yield AutoImport, and so
        // does "true" or "1", which are not listed.
        if (!string.IsNullOrEmpty(config))
        {
            switch (config.ToLowerInvariant())
            {
                case "fqn":
                    return AutoImportOption.FQN;

                case "no": case "false": case "0": case "none": case "disable":
                    return AutoImportOption.NoImport;

                case "auto-import": case "import":
                    return AutoImportOption.AutoImport;

                case "auto-import-grouped": case "import-grouped":
                    return AutoImportOption.AutoImportAndCreateGroups;

                case "default": case "undefined":
                    return AutoImportOption.Undefined;

                default:
                    break;
            }
        }

        // AutoImport:
        return AutoImportOption.AutoImport;
    }

    /// <summary>
    /// Sets inlay feature enabled state for current session/configuration.
    /// </summary>
    public bool SetInlayFeature(InlayHintsFeatures feature, bool state)
    {
        // Returns whether the flag set actually changed, so re-setting a state it already has
        // returns false.
        var original = this.InlayHintsFeatures;
        if (state)
        {
            this.InlayHintsFeatures |= feature;
        }
        else
        {
            this.InlayHintsFeatures &= ~feature;
        }

        return original != this.InlayHintsFeatures;
    }

    #region CommandLine

    private static Parser<ServerOptions> CreateCommandLineParser() => new(new[]
    {
        new Parameter<ServerOptions>("vscode", (o, value) => o.ClientIde = ClientIDE.VSCode, "Enables specific VSCode IDE hacks."),
        new Parameter<ServerOptions>("ide", (o, value) => o.ClientIde = Enum.Parse<ClientIDE>(value), "Enables specific IDE hacks."),

        new Parameter<ServerOptions>("debug", "d", (o, value) => o.IsDebug = bool.TryParse(value, out var b) ? b : value == null, "Not used."),
        new Parameter<ServerOptions>("version", "v", (o) => { Console.WriteLine(typeof(ServerOptions).Assembly.ToString()); Environment.Exit(0); }, "Prints application version information."),

        new Parameter<ServerOptions>("composerNodes", (o, value) => o.EnableComposerNodes = bool.Parse(value), "Enable or disable composer nodes caching. Default is True."),

        new Parameter<ServerOptions>("parallelism", (o, value) => o.MaxDegreeOfParallelism = int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture), "Number of threads used for indexing and analysis. Default is the number of CPU cores * 2."),

        new Parameter<ServerOptions>("lsp-log", (o, value) =>
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // FileMode.Create truncates an existing log, and FileShare.Read lets others
                    // read it while the server is writing.
                    var file = new FileStream(value, FileMode.Create, FileAccess.Write, FileShare.Read);
                    o.LspLogger = new LspLogger(bytes =>
                    {
                        // The lock serialises writes from concurrent callers so records are not
                        // interleaved; each record ends with a newline and is flushed to disk.
                        lock (file)
                        {
                            try
                            {
                                file.Write(bytes);
                                file.WriteByte((byte)'\n');
                                file.Flush(true);
                            }
                            catch (UnauthorizedAccessException) { throw; }
                            catch { /* log is optional; Stdout handle may become unavailable on client shutdown */ }
                        }
                    });
                }
            }
            , "Output path to the language server protocol log."),

        new Parameter<ServerOptions>(
            "mcp",
            (o) => o.MCP_Server_Enabled = true,
            "If specified, this language server process will also act as a Model Context Protocol Server. The server will listen on 127.0.0.1 at random available port if not specified with --mcp-server-port. The actual port number will be returned by the language server initialize response."),

        new Parameter<ServerOptions>(
            "mcp-server-port",
            (o, v) => o.MCP_Server_Port = int.Parse(v),
            "Specifies the port number the MCP server will listen on. Otherwise a random available port will be used.")
    });

    public static ServerOptions ParseFromArguments(string[] a)
    {
        var options = new ServerOptions();
        // Options are applied in argument order onto a new instance, so a later switch overwrites
        // an earlier one that sets the same property.
        CreateCommandLineParser().Run(options, a);
        return options;
    }

    #endregion
}
