/*
 * Turns client configuration settings into server state and answers the LSP initialize request.
 * GetOptions yields descriptors that pair a setting key with a handler, and some also pass a
 * boolean. The handlers mostly rewrite bits or fields of _options; a few instead update the PHP
 * environment, the include-path project or shared singletons. Environment changes go through
 * UpdatePhpEnvironment, so the main project, the include-path project and any temporary project
 * all receive the same instance. Initialize prepares load-status reporting, code lens, stubs and
 * workspace folders, then InitializationResponse lists the capabilities the server advertises.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Renvilia.LanguageServer;
using Renvilia.PHP.CodeSense;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.Blade;
using Renvilia.PHP.CodeSense.InlayHints;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.PHP.LanguageServer.Commands;
using Renvilia.PHP.LanguageServer.MCP;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.Services;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using global::PHP.VisualStudio.Language.Nodes;
using global::PHP.VisualStudio.Language.Nodes.Builtin;
using global::PHP.VisualStudio.Language.Nodes.Composer.References;

namespace Renvilia.PHP.LanguageServer;

public partial class PhpLanguageServer : CommonLanguageServer, ITextDocumentFactory, IWorker, IPHPDocSetting
{
    /// <summary>
    /// Converts the JSON setting into a plain sequence of paths before it reaches the string
    /// overload. For example, the string "a; b;;c" is split, trimmed and filtered to ["a", "b",
    /// "c"].
    /// </summary>
    void ProcessIncludePath(JsonElement includePath)
    {
        // Null, undefined and false are all treated as "no include paths", which clears the
        // existing set.
        if (includePath.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined or JsonValueKind.False)
        {
            // Empty paths array
            ProcessIncludePath((IEnumerable<string>?)null);
        }
        else if (includePath.ValueKind == JsonValueKind.String)
        {
            // Paths are separated in a single string by semicolon characters
            ProcessIncludePath((includePath.GetString() ?? string.Empty).Split(';').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)));
        }
        else if (includePath.ValueKind == JsonValueKind.Array)
        {
            // Separate paths in the JSON array
            ProcessIncludePath(includePath.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Where(x => !string.IsNullOrEmpty(x)));
        }
        else
        {
            // A number, an object or true ends up here; the warning is the only effect and the
            // current include paths stay as they are.
            MessageWriter.WriteMessage($"Setting 'php.workspace.includePath' has an unexpected value type: '{includePath.ValueKind}'. Ignored.", MessageType.Warning);
        }
    }

    /// <summary>
    /// Entries equal to "." or "/" are dropped together with nulls, so a list holding only those
    /// entries counts as empty.
    /// </summary>
    void ProcessIncludePath(IEnumerable<string>? includePaths)
    {
        var paths = includePaths == null
            ? Array.Empty<string>()
            : includePaths.Where(x => x != null && (x != "." && x != "/")).ToArray();

        if (paths.Length == 0)
        {
            // Clearing uses the field with ?., so nothing happens if no include-path project is
            // held yet. The non-empty path below goes through the IncludePathProject property
            // instead.
            _includePathProject?.Clear();
            return;
        }

        var uris = new ClientUri[paths.Length];

        for (var i = 0; i < paths.Length; i++)
        {
            // Each string becomes a ClientUri through an implicit conversion.
            uris[i] = paths[i];
            IncludePathProject.Logger.Log(false, "Processing include path " + paths[i] + " ...");
        }

        // All folders are passed in one call, as the complete new set.
        IncludePathProject.UpdateFolders(uris);
    }

    /// <summary>
    /// Sets or clears only EnableFunctionSignature and keeps every other flag. For example,
    /// DocBlock|EnableFunctionSignature with value false becomes DocBlock.
    /// </summary>
    void ProcessCompletionShowParameters(bool value)
    {
        const CompletionFlags flag = CompletionFlags.EnableFunctionSignature;
        var flagValue = value ? flag : CompletionFlags.None;
        _options.CompletionFlags = (_options.CompletionFlags & ~flag) | flagValue;
    }

    /// <summary>
    /// Maps the setting onto the two deprecation bits. False gives none of them. Any non-string
    /// kind, including true and null, gives both. "hide" gives none, "showNormal" gives
    /// ShowDeprecated only, and "showStrikethrough" or any unrecognised string gives both. The
    /// string comparisons ignore case and surrounding whitespace.
    /// </summary>
    void ProcessCompletionShowDeprecated(JsonElement value)
    {
        const CompletionFlags flag = CompletionFlags.ShowDeprecated | CompletionFlags.StrikethroughDeprecated;
        var flagValue =
            value.ValueKind == JsonValueKind.False ? CompletionFlags.None :
                value.ValueKind != JsonValueKind.String ? flag :
                    value.GetString()?.Trim() is var strValue ?
                        string.Equals(strValue, "hide", StringComparison.OrdinalIgnoreCase) ? CompletionFlags.None :
                            string.Equals(strValue, "showNormal", StringComparison.OrdinalIgnoreCase) ? CompletionFlags.ShowDeprecated :
                                string.Equals(strValue, "showStrikethrough", StringComparison.OrdinalIgnoreCase) ? CompletionFlags.ShowDeprecated | CompletionFlags.StrikethroughDeprecated :
                                    flag
                        : flag;

        // The same mask covers both bits, so "showNormal" after "showStrikethrough" turns off the
        // strikethrough bit.
        _options.CompletionFlags = (_options.CompletionFlags & ~flag) | flagValue;
    }

    /// <summary>
    /// Matching ignores case. Any other value, null included, selects Default.
    /// </summary>
    void ProcessPhpDocColorMode(string value)
    {
        if (string.Equals(value, "simple", StringComparison.OrdinalIgnoreCase))
        {
            _options.PhpDocColorMode = PhpDocColorMode.Simple;
        }
        else if (string.Equals(value, "fallback", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "disable", StringComparison.OrdinalIgnoreCase))
        {
            // "fallback" and "disable" both select the same mode.
            _options.PhpDocColorMode = PhpDocColorMode.Disable;
        }
        else
        {
            _options.PhpDocColorMode = PhpDocColorMode.Default;
        }
    }

    /// <summary>
    /// Asks the client to refresh inlay hints only when SetInlayFeature returns true.
    /// </summary>
    private void ProcessInlayFeature(InlayHintsFeatures feature, bool enable)
    {
        if (_options.SetInlayFeature(feature, enable))
        {
            // request refresh
            this.SendInlayHintRefresh();
        }
    }

    /// <summary>
    /// An iterator, so descriptors are built as the caller enumerates them. The trailing loop adds
    /// one descriptor for each known format setting.
    /// </summary>
    protected override IEnumerable<OptionDescriptor> GetOptions()
    {
        yield return OptionDescriptor.Create("files.associations", ProcessFilesAssociationOption);
        // The exclude handler runs on the thread pool and is not awaited. The callback returns
        // before the exclusions are applied.
        yield return OptionDescriptor.Create("files.exclude", (JsonElement excludes) =>
        {
            // fire and forget
            _ = Task.Run(() => ProcessFilesExcludeOption(excludes));
        });
        yield return OptionDescriptor.Create("search.exclude", (JsonElement excludes) =>
        {
            ProcessSearchExcludeOption(excludes);
        });
        yield return OptionDescriptor.Create("outline.showNamespaces", (value) => _options.Outline_ShowNamespaces = value, true);
        yield return OptionDescriptor.Create("php.codeActions.enabled", (value) => _options.CodeActionsEnabled = value, true);
        yield return OptionDescriptor.Create("phpTools.language", ProcessLanguageOption);
        yield return OptionDescriptor.Create("phpTools.suppressPremiumFeatures", (value) => _options.SuppressPremium = value, false);
        // A missing or null value resets the interval to 1000 ms.
        yield return OptionDescriptor.Create("phpTools.heartBeatInterval", (int? value) => _periodicWorker.Interval = TimeSpan.FromMilliseconds(value ?? 1000));
        yield return OptionDescriptor.Create("php.problems.exclude", ProcessProblemsExcludeOption);
        yield return OptionDescriptor.Create("php.problems.scope", ProcessProblemsScope);
        yield return OptionDescriptor.Create("php.workspace.editorConfig", ProcessEditorConfigEnable);
        // The cast selects the JsonElement overload, because two ProcessIncludePath overloads
        // share the name.
        yield return OptionDescriptor.Create("php.workspace.includePath", (Action<JsonElement>)ProcessIncludePath);
        yield return OptionDescriptor.Create("php.stubs", ProcessStubs);
        yield return OptionDescriptor.Create("php.version", ProcessPhpVersion);
        yield return OptionDescriptor.Create("php.linkedEditing.variables", (value) => _linkedEditingVariables = value, false);
        // Builds a new environment from the current one with the parsed short-open-tag value, then
        // spreads it to every project.
        yield return OptionDescriptor.Create("php.workspace.shortOpenTag", (JsonElement value) => UpdatePhpEnvironment(_phpEnv.WithShortOpenTags(value.ToEnum())));
        // The parse ignores case. An unparsable or null value falls back to Auto.
        yield return OptionDescriptor.Create("php.navigation.referencesScope", (string value) => _options.ReferencesScope = Enum.TryParse<ReferencesScope>(value, true, out var v) ? v : ReferencesScope.Auto);
        // A failure to move the cache is reported to the client as an error and is not rethrown,
        // so the remaining settings still apply.
        yield return OptionDescriptor.Create("php.cache.location", (string value) =>
        {
            try
            {
                PhpManualCollection.Instance.SetCacheLocation(value);
            }
            catch (Exception ex)
            {
                MessageWriter.WriteMessage("Unable to change cache location; " + ex.Message, MessageType.Error);
            }
        });
        yield return OptionDescriptor.Create("php.cache.enableOnlineCache", (value) => ComposerReferencesSetup.EnableOnlineCache = value, true);
        yield return OptionDescriptor.Create("php.codeLens.enabled", (value) => ProcessCodeLensEnable(value), true);

        yield return OptionDescriptor.Create("php.completion.starredSuggestions", (value) => _options.StarredSuggestions = value, true);
        // This parse uses the overload without ignoreCase, so the value must match the enum name's
        // case. Anything else becomes Camel.
        yield return OptionDescriptor.Create("php.completion.namingConvention", (string value) => _options.NamingConvention = System.Enum.TryParse<StringExtension.NamingConvention>(value, out var convention) ? convention : StringExtension.NamingConvention.Camel);
        yield return OptionDescriptor.Create("php.completion.getterSnippet", (string value) => _options.GetterSnippet = value);
        yield return OptionDescriptor.Create("php.completion.setterSnippet", (string value) => _options.SetterSnippet = value);
        // A null value is treated as an empty string. The result replaces only the bits under
        // MaskParentheses.
        yield return OptionDescriptor.Create("php.completion.parameters", (string value) =>
        {
            var parenthesisType = ProcessCompletionParentheses(value ?? string.Empty);
            _options.CompletionFlags = (_options.CompletionFlags & ~CompletionFlags.MaskParentheses) | parenthesisType;
        });
        // The docblock and namespace-label options use the same clear-then-set pattern on a single
        // flag each.
        yield return OptionDescriptor.Create("php.completion.docblock", value =>
        {
            var value2 = value ? CompletionFlags.DocBlock : CompletionFlags.None;
            _options.CompletionFlags = (_options.CompletionFlags & ~(CompletionFlags.DocBlock)) | value2;
        }, true);
        yield return OptionDescriptor.Create("php.completion.showNamespaceLabel", value =>
        {
            var value2 = value ? CompletionFlags.ShowNamespace : CompletionFlags.None;
            _options.CompletionFlags = (_options.CompletionFlags & ~(CompletionFlags.ShowNamespace)) | value2;
        }, true);
        yield return OptionDescriptor.Create("php.completion.showParameters", ProcessCompletionShowParameters, false);
        yield return OptionDescriptor.Create("php.completion.showDeprecated", ProcessCompletionShowDeprecated);
        yield return OptionDescriptor.Create("php.completion.autoimport", ProcessAutoImport);
        yield return OptionDescriptor.Create("php.completion.autoimport-docblock", ProcessAutoImportDocBlock);

        // These format keys call the same handler methods as the php.completion autoimport keys.
        yield return OptionDescriptor.Create("php.format.autoimport", ProcessAutoImport);
        yield return OptionDescriptor.Create("php.format.autoimport-docblock", ProcessAutoImportDocBlock);
        yield return OptionDescriptor.Create("php.sortUses.caseSensitive", (value) => _options.SortUsesCaseSensitive = value, false);

        yield return OptionDescriptor.Create("php.hover.parameters", (value) => _options.HoverShowParameters = value, true);
        yield return OptionDescriptor.Create("php.hover.parametersFullName", (value) => _options.HoverFullParameterTypeName = value, false);
        yield return OptionDescriptor.Create("php.hover.fullname", (value) => _options.HoverShowFullName = value, false);
        yield return OptionDescriptor.Create("php.hover.containingClass", (value) => _options.HoverShowContainingClassName = value, true);
        yield return OptionDescriptor.Create("php.hover.documentation", (value) => _options.ShowDocumentationLink = value, true);
        yield return OptionDescriptor.Create("php.docblock.colorMode", (string mode) => ProcessPhpDocColorMode(mode));
        // Each docblock snippet is parsed with FromJson(x, false) and stored through the explicit
        // IPHPDocSetting interface members.
        yield return OptionDescriptor.Create("php.docblock.packageSnippet", (JsonElement x) => ((IPHPDocSetting)this).Package = PHPDocSnippetSetting.FromJson(x, false));
        yield return OptionDescriptor.Create("php.docblock.classSnippet", (JsonElement x) => ((IPHPDocSetting)this).Class = PHPDocSnippetSetting.FromJson(x, false));
        yield return OptionDescriptor.Create("php.docblock.propertySnippet", (JsonElement x) => ((IPHPDocSetting)this).Property = PHPDocSnippetSetting.FromJson(x, false));
        yield return OptionDescriptor.Create("php.docblock.functionSnippet", (JsonElement x) => ((IPHPDocSetting)this).Function = PHPDocSnippetSetting.FromJson(x, false));
        yield return OptionDescriptor.Create("php.docblock.variableSnippet", (JsonElement x) => ((IPHPDocSetting)this).Variable = PHPDocSnippetSetting.FromJson(x, false));
        yield return OptionDescriptor.Create("php.docblock.getterSetterSnippet", (JsonElement x) => ((IPHPDocSetting)this).GetterSetter = PHPDocSnippetSetting.FromJson(x, false));
        yield return OptionDescriptor.Create("php.inlayHints.insertOnDoubleClick", (x) => _options.InlayHintWithEdits = x, true);
        // Every inlay toggle goes through ProcessInlayFeature, so the refresh decision stays in
        // one place.
        yield return OptionDescriptor.Create("php.inlayHints.parameters.enabled", (x) => ProcessInlayFeature(InlayHintsFeatures.Parameters, x), false);
        yield return OptionDescriptor.Create("php.inlayHints.parameters.byReference", (x) => ProcessInlayFeature(InlayHintsFeatures.ByReference, x), false);
        yield return OptionDescriptor.Create("php.inlayHints.parameters.suppressNameMatchingValue", (x) => ProcessInlayFeature(InlayHintsFeatures.SuppressNameMatchingWithValue, x), false);
        yield return OptionDescriptor.Create("php.inlayHints.types.variable", (x) => ProcessInlayFeature(InlayHintsFeatures.AssignedVariables, x), false);
        yield return OptionDescriptor.Create("php.inlayHints.types.lambdaParameter", (x) => ProcessInlayFeature(InlayHintsFeatures.LambdaParameters, x), false);
        yield return OptionDescriptor.Create("php.inlayHints.types.suppressVariableFromLiteral", (x) => ProcessInlayFeature(InlayHintsFeatures.SuppressAssignmentFromLiterals, x), false);
        // true turns on both return-type features. The string "named", in any case, turns on only
        // the named one. false or any other value turns both off. The two calls can each trigger
        // their own refresh.
        yield return OptionDescriptor.Create("php.inlayHints.types.return", (JsonElement x) =>
        {
            var parsed = x.ValueKind == JsonValueKind.String && x.GetString()?.Equals("named", StringComparison.OrdinalIgnoreCase) == true;
            ProcessInlayFeature(InlayHintsFeatures.FunctionReturnTypeNamed, x.ValueKind == JsonValueKind.True || parsed);
            ProcessInlayFeature(InlayHintsFeatures.FunctionReturnTypeAnonymous, x.ValueKind == JsonValueKind.True);
        });

        // format options
        yield return OptionDescriptor.Create("php.format.codeStyle", (string codeStyle) => _options.CodeStyle = FormatSettingsExtension.ResolveCodeStyle(codeStyle));

        // standard vscode settings
        yield return OptionDescriptor.Create("files.insertFinalNewline", (bool? value) => { if (value != null) _options.BaseFormatSettings.SetSettingValue(KnownSettings.EndWithNewLine, value.Value); else _options.BaseFormatSettings.RemoveSettingValue(KnownSettings.EndWithNewLine); });
        // If TrySetNewLineString rejects the value, the NewLine setting is removed so the base
        // value no longer applies. The line above uses the same remove-on-null approach for
        // insertFinalNewline.
        yield return OptionDescriptor.Create("files.eol", (string value) => { if (!_options.BaseFormatSettings.TrySetNewLineString(value)) _options.BaseFormatSettings.RemoveSettingValue(KnownSettings.NewLine); });

        // format settings defined by KnownSettings (php.{snakeCaseName})
        // uses reflection and register options in VS with prefix: php.format.{snakeCaseName}
        foreach (var property in FormatSettingsProvider.KnownSettings.Values)
        {
            // The descriptor key comes from the setting definition, and the ! suppresses its
            // nullability.
            var fullName = property.Definition.VsCodeRuleName();
            var property_name = property.Name;

            // All generated handlers write into CustomFormatSettings under the setting's Name,
            // separate from BaseFormatSettings.
            System.Action<object?> setter = (value) => _options.CustomFormatSettings.SetSettingValue(property_name, value);

            if (property.Definition.Type == typeof(bool))
            {
                // bool settings are read as bool?, so a null value reaches SetSettingValue as
                // null.
                yield return OptionDescriptor.Create(fullName!, (bool? v) => setter(v));
            }
            else if (property.Definition.Type == typeof(int))
            {
                // int and int? definitions are both read as int?, so null passes through for
                // either.
                yield return OptionDescriptor.Create(fullName!, (int? v) => setter(v));
            }
            else if (property.Definition.Type == typeof(int?))
            {
                yield return OptionDescriptor.Create(fullName!, (int? v) => setter(v));
            }
            else if (property.Definition.Type.IsEnum)
            {
                // Enum settings arrive as strings and are converted against the definition by
                // ParseEnumOption.
                yield return OptionDescriptor.Create(fullName!, (string v) => setter(FormatSettingsExtension.ParseEnumOption(property.Definition, v)));
            }
            else
            {
                // Any other type stops a debug build. In every build no descriptor is yielded, so
                // that setting cannot be configured.
                Debug.Fail($"Unexpected format setting (non-handled): {property.Name}!");
            }
        }
    }

    /// <summary>
    /// Keeps a single PhpEnvironment instance shared by every project the server holds.
    /// </summary>
    void UpdatePhpEnvironment(PhpEnvironment newEnv)
    {
        // A null environment is rejected before any project is changed.
        if (newEnv == null) throw new ArgumentNullException(nameof(newEnv));

        // The field and the main project are updated first. The include-path project and the
        // temporary project follow only if they exist.
        _project.Environment = _phpEnv = newEnv;
        if (_includePathProject != null)
        {
            _includePathProject.Environment = _phpEnv;
        }

        if (HasTempProject(out var tempProject))
        {
            tempProject.Environment = _phpEnv;
        }
    }

    /// <summary>
    /// The PID is written to the trace first. Load-status events are forwarded only if the client
    /// declared the custom loadStatus capability.
    /// </summary>
    protected override InitializeResult Initialize(InitializeParams initParams)
    {
        this.Trace($"PID: {_options.ProcessIdentifier}");

        if (this.Has(CustomClientCapabilities.loadStatus))
        {
            _project.LoadStatusUpdate += (status) =>
            {
                this.MessageWriter.SendLoadStatus(status);
            };
        }

        if (_codeLensProvider == null)
        {
            // Code lens is enabled here only if no provider exists yet.
            ProcessCodeLensEnable(true);
        }

        // Stubs for all referenced extensions are loaded only when none are set, so stubs that are
        // already configured are kept.
        if (PhpManualCollection.Instance.Stubs.Count == 0)
        {
            PhpManualCollection.Instance.SetStubs(LibraryNodesProvider.Instance.AllReferencedExtensionsNames, false);
        }

        // determine root if given in client's capabilities:
        var rootDirectoryUri = initParams.RootUri ?? initParams.RootPath;
        if (initParams.WorkspaceFolders != null && initParams.WorkspaceFolders.Length > 0)
        {
            // set by client
            initParams.WorkspaceFolders.Foreach(_project.AddFolder);
        }
        else if (rootDirectoryUri != null)
        {
            // set by root
            _project.AddFolder(new WorkspaceFolder() { name = Path.GetFileName(rootDirectoryUri), uri = rootDirectoryUri, });
        }

        // The response is built only after folders are registered.
        return InitializationResponse(initParams);
    }

    /// <summary>
    /// SelfProfiler is advertised only when the selfProfile command is registered and the OS is
    /// Windows. MCPServerPort is null when there is no MCP server. Full-document formatting is
    /// declared false while range and on-type formatting are offered; on-type formatting fires on
    /// ';', '}' and ':'. The executable commands are a snapshot of the _commands keys at this
    /// moment, and the empty string among the code action kinds stands for the base kind.
    /// </summary>
    InitializeResult InitializationResponse(InitializeParams initParams)
    {
        return new InitializeResult
        {
            Capabilities = new ServerCapabilities
            {
                SelfProfiler = _commands.ContainsKey("renvilia:selfProfile") && Environment.OSVersion.Platform == PlatformID.Win32NT,
                MCPServerPort = _mcpServer?.Port,

                // The server provides document synchronization capabilities.
                TextDocumentSync = new TextDocumentSyncOptions()
                {
                    Change = TextDocumentSyncKind.Incremental,
                    OpenClose = true,
                },
                HoverProvider = true,
                ImplementationProvider = true,
                ReferencesProvider = true,
                DefinitionProvider = true,
                TypeDefinitionProvider = true,
                DocumentSymbolProvider = true,
                WorkspaceSymbolProvider = true,
                RenameProvider = new ServerCapabilities.RenameOptions()
                {
                    PrepareProvider = true,
                },
                DocumentHighlightProvider = true,
                DocumentFormattingProvider = false,
                DocumentRangeFormattingProvider = true,
                DocumentOnTypeFormattingProvider = new DocumentOnTypeFormattingOptions()
                {
                    FirstTriggerCharacter = ';',
                    MoreTriggerCharacter = new[] { '}', ':' },
                },
                foldingRangeProvider = true,
                CompletionProvider = new CompletionOptions
                {
                    ResolveProvider = true,
                    TriggerCharacters = new[] { '>', ':', '$', '\\', '@', ' ', '\'', '/', '[', '<' },
                    CompletionItem = new CompletionItemOptions()
                    {
                        LabelDetailsSupport = true
                    }
                },
                InlineCompletionProvider = new InlineCompletionOptions(),
                codeActionProvider = new ServerCapabilities.CodeActionOptions()
                {
                    codeActionKinds = new[]
                    {
                        string.Empty, "source",
                        "source.organizeImports",
                        "source.sortImports",
                        "source.sortAndRemoveImports",
                        "quickfix",
                        "refactor",
                    },
                    resolveProvider = true
                },
                codeLensProvider = new ServerCapabilities.CodeLensOptions()
                {
                    resolveProvider = true
                },
                SignatureHelpProvider = new SignatureHelpOptions
                {
                    TriggerCharacters = new[] { '(', ',' }
                },
                SelectionRangeProvider = true,
                InlayHintProvider = new InlayHintOptions()
                {
                    ResolveProvider = true
                },
                TypeHierarchyProvider = true,
                CallHierarchyProvider = true,
                LinkedEditingRangeProvider = true,
                ExecuteCommandProvider = new ServerCapabilities.ExecuteCommandOptions()
                {
                    commands = _commands.Keys.ToArray()
                },
                SemanticTokensProvider = new SemanticTokensOptions()
                {
                    Full = true,
                    Range = true,
                    Legend = _semanticTokensProvider.Legend
                },
            }
        };
    }
}
