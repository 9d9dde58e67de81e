using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LSP.Protocol.Renvilia;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Text;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.Utils.EditorConfig;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Renvilia.PHP.LanguageServer.Utils
{
    internal static class FormatSettingsExtension
    {
        /// <summary>
        /// Parse enum setting option.
        /// </summary>
        public static object? ParseEnumOption(this IFormatSettingDefinition setting, string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // Spaces and dashes are stripped before a case-insensitive parse, so "Align Left" or
            // "align-left" match a member named AlignLeft; an unknown value gives null.
            var option = value.Replace(" ", "").Replace("-", "");
            return System.Enum.TryParse(setting.Type, option, true, out var result) ? result : null;
        }

        /// <summary>
        /// Apply editor option over passed format settings.
        /// </summary>
        [return: NotNullIfNotNull(nameof(settings))]
        public static IFormatSettings? Apply(this IFormatSettings? settings, EditorOptions options)
        {
            // With no editor options the settings are returned unchanged; only indentation style
            // and tab size are overridden.
            if (options is not null)
            {
                settings.SetSettingValue(KnownSettings.InsertSpaces, options.InsertSpaces);
                settings.SetSettingValue(KnownSettings.TabSize, options.TabSize);
            }
            return settings;
        }

        /// <summary>
        /// Apply editor option over passed format settings.
        /// </summary>
        [return: NotNullIfNotNull(nameof(settings))]
        public static IFormatSettings? Apply(this IFormatSettings? settings, FormattingOptions options)
        {
            if (options is not null)
            {
                settings.SetSettingValue(KnownSettings.InsertSpaces, options.InsertSpaces);
                settings.SetSettingValue(KnownSettings.TabSize, options.TabSize);
            }
            return settings;
        }

        /// <summary>
        /// Resolve <see cref="CodeStyle"/> option.
        /// </summary>
        public static CodeStyle ResolveCodeStyle(string codeStyle)
        {
            // try to resolve given option, then resolve given name as preset `CodeStyle`
            if (!string.IsNullOrEmpty(codeStyle))
            {
                // Spaces and dashes are removed and '&' becomes 'a', so a name written with an
                // ampersand can still match an enum member spelled with 'a'.
                var option = codeStyle.Replace(" ", "").Replace("-", "").Replace('&', 'a');
                if (System.Enum.TryParse<CodeStyle>(option, true, out var presetValue)) return presetValue;
                // Short aliases are checked only after the full enum name fails to parse.
                if (string.Equals(option, "wp", StringComparison.OrdinalIgnoreCase)) return CodeStyle.WordPress;
                if (string.Equals(option, "psr", StringComparison.OrdinalIgnoreCase)) return CodeStyle.PSR12;
                if (string.Equals(option, "none", StringComparison.OrdinalIgnoreCase)) return CodeStyle.Off;
            }

            // Empty or unrecognised names fall back to the default style rather than failing.
            return CodeStyle.Default;
        }

        /// <summary>
        /// Resolves <see cref="SortUsesFlags"/>.
        /// </summary>
        public static SortUsesFlags ResolveSortUsesFlags(this ServerOptions options, IFormatSettings? settings, IFileInfo? fileInfo, bool resolveSortUses, bool resolveRemovalUnused)
        {
            // When neither sorting nor removal is requested, no flag is set at all, not even case
            // sensitivity.
            if (!resolveSortUses && !resolveRemovalUnused)
            {
                return SortUsesFlags.None;
            }

            // Organizing and PSR-style grouping are always included once either operation is
            // requested.
            var flags = SortUsesFlags.OrganizeWhenSortUses | SortUsesFlags.ApplyPsrStyleWhenSortUses;

            if (resolveRemovalUnused)
            {
                flags |= SortUsesFlags.RemoveUnusedUses;
            }

            // resolve case-sensitive sorting option
            if (settings != null && settings.TryGetSettingValue(KnownSettings.ImportSortingCaseSensitive.Name, out var csObj) && csObj is bool caseSensitive)
            {
                flags |= caseSensitive ? SortUsesFlags.OrdinalSortUses : SortUsesFlags.None;
            }
            else
            {
                flags |= options.SortUsesCaseSensitive ? SortUsesFlags.OrdinalSortUses : SortUsesFlags.None;
            }

            if (resolveSortUses)
            {
                // resolve import sorting option
                if (settings is not null && settings.TryGetSettingValue(KnownSettings.ImportSorting.Name, out var importSortingStyle) && importSortingStyle is UseSorting importSortingStyleValue)
                {
                    // The two ordering bits are cleared first so the chosen style replaces any
                    // earlier ordering instead of combining with it.
                    var mask = flags & ~(
                        SortUsesFlags.SortByPhpFunctionsAndConstants |
                        SortUsesFlags.SortByNamespaceLength);

                    // Any other sorting style adds no ordering bit, which leaves plain
                    // alphabetical order.
                    flags = mask | importSortingStyleValue switch
                    {
                        UseSorting.AlphabeticallyPhpFirst => SortUsesFlags.SortByPhpFunctionsAndConstants,
                        UseSorting.ByLength => SortUsesFlags.SortByNamespaceLength,
                        _ => default,
                    };
                }
            }
            else
            {
                // do not reorganize imports
                flags &= ~(SortUsesFlags.SortByPhpFunctionsAndConstants | SortUsesFlags.SortByNamespaceLength);
            }


            return flags;
        }

        /// <summary>
        /// Resolves <see cref="IFormatSettings"/> based on requested formatting options and optional fallback <paramref name="vsFormat"/> settings.
        /// </summary>
        /// <param name="options">Requested formatting options.</param>
        /// <param name="vsFormat">The fallback format settings.</param>
        /// <returns></returns>
        public static IFormatSettings? GetFormatSettings(FormattingOptions options, IFormatSettings? vsFormat = null)
        {
            // Without client options the fallback settings are returned as they are, and that may
            // be null.
            if (options is not null)
            {
                // Client tab size and indentation are layered over the fallback, and multiline
                // expressions are always aligned.
                var settings = new FormatSettings(vsFormat)
                {
                    { KnownSettings.TabSize, options.TabSize },
                    { KnownSettings.InsertSpaces, options.InsertSpaces },
                    { KnownSettings.MultilineExprsIndent, MultilineExpression.Leave },
                };

                // EndOfLine
                if (options.EndOfLine is { } eol)
                {
                    // Any other line-ending value leaves the new-line setting as inherited.
                    switch (eol)
                    {
                        case EndOfLine.LF:
                            settings.SetSettingValue(KnownSettings.NewLine, NewLineType.LF);
                            break;
                        case EndOfLine.CRLF:
                            settings.SetSettingValue(KnownSettings.NewLine, NewLineType.CRLF);
                            break;
                    }
                }

                // BlankLineAtEnd
                if (options.InsertFinalNewline is { } insertFinalNewline)
                {
                    settings.SetSettingValue(KnownSettings.EndWithNewLine, insertFinalNewline);
                }

                return settings;
            }

            return vsFormat;
        }

        /// <summary>
        /// Resolves <see cref="IFormatSettings"/> based on requested formatting options and the dynamic <see cref="FormatSettings"/>.
        /// </summary>
        /// <param name="options">Server PHP options.</param>
        /// <param name="formattingOptions">Formatting options.</param>
        /// <param name="fileInfo">Optional.</param>
        public static IFormatSettings? GetFormatSettings(this ServerOptions options, FormattingOptions formattingOptions, IFileInfo? fileInfo)
        {
            // Layers are composed from lowest to highest priority, with each later With overriding
            // the ones before it.
            IFormatSettings? settings = null;

            // get code style, containing settings from UI, settings file, or from finding various all *.phpcs files
            var codeStyle = options.CodeStyle;

            // get file conventions from the .editorconfig up to the root
            IConventionContext? conventions;
            // Editor config files are only read when the mode is not Off and the file belongs to a
            // workspace project.
            if (options.EditorConfigMode != EditorConfigMode.Off && fileInfo is not null && fileInfo.Project is WorkspaceProject project)
            {
                conventions = project.GetCodeConventions(fileInfo.Ast.ContainingSourceUnit, true);
            }
            else
            {
                conventions = null;
            }

            // .editorconfig settings, as specified by the user
            if (conventions is not null && !conventions.IsEmpty)
            {
                // In the On modes, editor config sits below the code style and custom settings, so
                // those can override it.
                switch (options.EditorConfigMode)
                {
                    case EditorConfigMode.On:
                        settings = settings.With(conventions);
                        break;

                    case EditorConfigMode.On_IntelliJ:
                        // IntelliJ-specific keys are mapped first, then the plain conventions are
                        // applied on top of them.
                        settings = settings
                            .With(new IntelliJFormatSettings(conventions, settings))
                            .With(conventions);
                        break;
                }

                // continue
            }

            // compose Code Style settings
            settings = settings.With(codeStyle);

            // custom settings from format settings file
            settings = settings.With(options.CustomFormatSettings);

            // .editorconfig settings, as forced by user
            if (conventions is not null && !conventions.IsEmpty)
            {
                // In the Force modes, editor config is applied after the code style and custom
                // settings, so it overrides them.
                switch (options.EditorConfigMode)
                {
                    case EditorConfigMode.Force:
                        settings = settings.With(conventions);
                        break;

                    case EditorConfigMode.Force_Intellij:
                        settings = settings
                            .With(new IntelliJFormatSettings(conventions, settings)) // For IntelliJ
                            .With(conventions); // Once again after IntelliJ
                        break;
                }

                // continue
            }

            // apply format settings from the client
            settings = settings.With(GetFormatSettings(formattingOptions, options.BaseFormatSettings));

            // Language features are taken from the file's project when it is a workspace project;
            // otherwise the default language features are used.
            return new FormatSettings(settings, false, fileInfo?.Project is WorkspaceProject workspaceProject ? workspaceProject.LanguageFeatures : default(Renvilia.PHP.Syntax.LanguageFeatures?));
        }
    }
}
