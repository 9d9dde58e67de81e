/*
 * Holds the fixed set of PHP tools offered over MCP and resolves a requested tool name to its
 * metadata. One static list of ToolMeta entries is shared by every catalog, and each catalog
 * indexes that list by name. Lookups retry a few rewritten spellings of the name before giving up.
 * ToolMeta keeps a factory and builds the tool object lazily, once per provider, through
 * GetOrCreate. The catalog is itself an IMcpToolProvider, so it can be the key a tool is created
 * under and the route by which tools reach the workspace host and its services.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Renvilia.PHP.LanguageServer.MCP;
using Renvilia.PHP.LanguageServer.MCP.Tools.Analysis;
using Renvilia.PHP.LanguageServer.MCP.Tools.Search;

namespace Renvilia.PHP.LanguageServer.MCP.Tools;

internal class McpToolsCatalog : IMcpToolProvider
{
    /// <summary>
    /// Set once in the constructor and never null; it backs both the Host and the Services members
    /// of the provider interface.
    /// </summary>
    readonly IWorkspaceHost _host;
    /// <summary>
    /// Shared by every catalog instance, so each ToolMeta is shared across hosts too, while the
    /// tools it caches are kept per provider. Names must stay unique: building the lookup
    /// dictionary throws on a duplicate.
    /// </summary>
    public static readonly IReadOnlyList<ToolMeta> s_ToolsMeta = [
        new ToolMeta("php_find_occurences", "Finds all occurrences of a symbol in the workspace. Use it for semantic symbol search across the workspace. This tool understands PHP semantics, infers types to provide better results, and looks semantically into documentary comments and string literals.",
            isListed: true, p => new Search.FindOccurencesTool(p)){
                // Keywords are set through the object initializer because ToolMeta exposes them
                // only as a setter, not as a constructor argument.
                Keywords = ["find", "occurrences", "semantic", "symbol"]
            },
        new ToolMeta("php_search_symbol", "Searches for symbols (classes, methods, fields, functions).\r\nUse this tool to lookup a symbol by its identifier even it's known partially.\r\nResults include declaration location when available (0-based line/column), symbol kind, known documentation, and declaration snippet",
            isListed: true, p => new Search.SearchSymbolTool(p)){
                Keywords = ["search", "symbol", "semantic", "lookup"]
            },
        new ToolMeta("php_search_symbol_at", "Searches for symbols at a given position in a file.",
            isListed: true, p => new Search.SearchSymbolAtTool(p)){
                Keywords = ["search", "symbol", "position", "file"]
            },
        new ToolMeta("php_analyze_calls", "Builds the IDE Call Hierarchy tree for a method, function, or constructor.\r\nUse it to see who calls a symbol (\"direction\": \"incoming\") or what the symbol calls (\"direction\": \"outgoing\").\r\n\r\nPrefer this tool over usage search, text search, or regex search when evaluating dependencies by actual calls.\r\nIt uses IDE call hierarchy data, so it provides more precise call relationships with less noise and fewer follow-up calls than primitive searches.\r\n\r\nPass \"symbolFqn\" as a fully qualified name, for example \"\\\\strlen\".\r\nIf you only know a short name or fragment, use `php_search_symbol` first to find the target.\r\n\r\nThe result is a tree structured object. Each node includes \"uri\" and \"symbolFqn\".\r\nPass \"symbolFqn\" back to render the subtree.\r\nSymbols can come from workspace, included PHAR files, built-in PHP manual, or required Composer packages.",
            isListed: true, p => new AnalyzeCallsTool(p)){
                Keywords = ["analyze", "calls", "call hierarchy", "semantic"]
            },
        new ToolMeta("php_get_file_problems", "Returns all problems (errors, warnings, diagnostics) found in a file.",
            isListed: true, p => new GetFileProblemsTool(p)){
                Keywords = ["file", "problem", "error", "warning", "diagnostic"]
            },
        new ToolMeta("get_composer_dependencies", "Returns Composer packages installed in the project and their exact versions.\r\nReads from the already-indexed composer.lock data.\r\n\r\nUse this to determine which libraries and versions are available before generating code.",
            isListed: true, p => new Context.GetComposerDependenciesTool(p)){
                Keywords = ["composer", "dependencies", "packages"]
            },
        new ToolMeta("php_version", "Returns the PHP version of the current workspace.",
            isListed: true, p => new Context.PhpVersionTool(p)){
                Keywords = ["php", "version"]
            },
    ];
    /// <summary>
    /// Explicit interface members, so tools reach the host only through the provider interface;
    /// Services reads the host's services on every access rather than caching them.
    /// </summary>
    IWorkspaceHost IMcpToolProvider.Host => _host;
    IServiceProvider IMcpToolProvider.Services => _host.Services;

    /// <summary>
    /// Returns the whole shared list; nothing here filters entries by IsListed.
    /// </summary>
    public IEnumerable<ToolMeta> Tools => s_ToolsMeta;

    /// <summary>
    /// Tries each candidate spelling in order and stops at the first dictionary hit, so the name as
    /// given wins over rewritten forms. A null or empty name yields no candidates, so the method
    /// returns false with meta null.
    /// </summary>
    public bool TryGetTool(string name, out ToolMeta meta)
    {
        // Search metadata dictionary with all possible alias names/prefixes
        foreach (var possibleName in PossibleRealToolNames(name))
        {
            if (_dictionary.TryGetValue(possibleName, out meta!))
            {
                return true;
            }
        }

        meta = null;

        return false;
    }

    /// <summary>
    /// Example: "search-symbol" yields "search-symbol", then "search_symbol", then
    /// "php_search_symbol", and only the last matches a catalog entry; "version" yields "version",
    /// then "php_version". Because this is an iterator, the null check runs only when enumeration
    /// starts.
    /// </summary>
    static IEnumerable<string> PossibleRealToolNames(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            yield break;
        }

        yield return name;

        if (name.Contains('-'))
        {
            // LLMs sometimes translate the tool name into other formats
            yield return name.Replace('-', '_');
        }

        // The prefix test ignores case, but the dictionary lookup that consumes these names is
        // case-sensitive.
        if (name.StartsWith("php_", StringComparison.OrdinalIgnoreCase) == false)
        {
            yield return "php_" + name.Replace('-', '_');
        }
    }

    /// <summary>
    /// Built per catalog instance from the shared list, keyed by Name with the default string
    /// comparer, so a key matches only on exact, case-sensitive equality.
    /// </summary>
    readonly ImmutableDictionary<string, ToolMeta> _dictionary = s_ToolsMeta.ToImmutableDictionary(meta => meta.Name);

    public McpToolsCatalog(IWorkspaceHost host)
    {
        // A null host fails here at construction, rather than later when a tool first reads Host
        // or Services.
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }
}

/// <summary>
/// Describes one tool (name, description, listing flag) and caches one tool instance per provider.
/// </summary>
internal class ToolMeta
{
    public string Name { get; }
    public string Description { get; }
    public bool IsListed { get; }
    public string[] Keywords { set => _keywords = value; }

    /// <summary>
    /// Keyed on provider identity without keeping the provider alive; once a provider is collected,
    /// its cached tool can be collected with it.
    /// </summary>
    readonly ConditionalWeakTable<IMcpToolProvider, ICommonMcpTool> _instances = new();
    /// <summary>
    /// Only the public constructor assigns this, and GetOrCreate relies on it being non-null.
    /// </summary>
    CommonMcpToolFactory? _factory;

    /// <summary>
    /// Creates the tool lazily on first use for each provider. Concurrent callers may each run the
    /// factory, but the table keeps only the first stored instance per provider and every caller
    /// returns that one.
    /// </summary>
    public ICommonMcpTool GetOrCreate(IMcpToolProvider host)
    {
        return _instances.GetValue(host, h => _factory!.Invoke(h));
    }

    /// <summary>
    /// Starts empty, so an entry created without Keywords still holds a non-null array.
    /// </summary>
    string[] _keywords = [];

    private ToolMeta(string name, string description, bool isListed)
    {
        Name = name;
        Description = description;
        IsListed = isListed;
    }
    public ToolMeta(string name, string description, bool isListed, CommonMcpToolFactory factory)
        : this(name, description, isListed)
    {
        _factory = factory;
    }

    /// <summary>
    /// The argument is the provider the tool is being created for, which is also its key in
    /// _instances.
    /// </summary>
    internal delegate ICommonMcpTool CommonMcpToolFactory(IMcpToolProvider p);
}
