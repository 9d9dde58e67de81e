/*
 * Builds PHP format settings in layers: a PSR-2 base, then indentation and line-ending values,
 * then the groups of the global reformatter options. FromEditorOptions takes the indentation and
 * new-line values from one file's editor options. It then lets a convention context from the
 * project's IConventionProvider override the result. FromGlobalOptions takes those values from the
 * global settings and stops after the reformatter groups.
 */
using System.Linq;

using PHP.VisualStudio.Language;

using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Formatter.Settings;

using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
	/// <summary>
	/// Formatting options.
	/// </summary>
	internal static class PhpFormattingOptions
	{
		static ReformatterOptions ReformatterOptions => ReformatterOptions.GetReformatterOptions();
		/// <summary>
		/// Re-evaluated on every access, so each call starts from a new PSR2 style set over a null
		/// parent.
		/// </summary>
		static IFormatSettings BaseSettings => ((IFormatSettings)null).With(CodeStyle.PSR2);

		public static IFormatSettings CreateGlobal(ReformatterOptions vsoptions, IFormatSettings parent)
        {
            // The five groups are layered in this order, each With applied to the previous result.
            return parent
                .With(vsoptions.Conversions.Settings)
                .With(vsoptions.Wrapping.Settings)
                .With(vsoptions.NewLines.Settings)
                .With(vsoptions.Spacing.Settings)
                .With(vsoptions.Indentation.Settings);
        }

        /// <summary>
        /// Loads insert spaces and tab size options from editor for current file.
        /// </summary>
        public static IFormatSettings FromEditorOptions(IEditorOptions editorOptions, IFileInfo file)
		{
			ExceptionUtils.ThrowIfNull(editorOptions);

			var result = new FormatSettings(BaseSettings, false);
			result.Add(KnownSettings.InsertSpaces, editorOptions.IsConvertTabsToSpacesEnabled());
			result.Add(KnownSettings.IndentSize, editorOptions.GetIndentSize());
			result.Add(KnownSettings.TabSize, editorOptions.GetTabSize());

			// When the line-endings advanced option yields a value it sets NewLine; the editor's
			// newline string is then also passed on.
			if (AdvancedOptions.DocumentLineEndingSettingHelper.TryGetNewLineOption(OptionsService.GetOptions().AdvancedOptions.LineEndings, out var newLineOption))
			{
				result.SetSettingValue(KnownSettings.NewLine, newLineOption);
			}
			// No fixed string is passed when the editor is set to replicate newline characters.
			result.TrySetNewLineString(editorOptions.GetReplicateNewLineCharacter() ? null : editorOptions.GetNewLineCharacter());
			result.SetSettingValue(KnownSettings.EndWithNewLine, editorOptions.GetInsertFinalNewLine());

			IFormatSettings finalSettings = CreateGlobal(ReformatterOptions, result);

			// Only files of a ProjectContainer project can get convention settings; a missing
			// service or an empty context leaves the settings unchanged.
			if (file != null && file.Project is Nodes.Project.Containers.ProjectContainer p)
			{
				var service = p.GetService<Renvilia.Utils.EditorConfig.IConventionProvider>();
				var context = service?.GetContext(file.FileName);
				if (context != null && !context.IsEmpty)
				{
					// The context is used twice: the current settings are wrapped together with
					// it, and then it is layered over the result with With.
					finalSettings = new IntelliJFormatSettings(context, finalSettings);
					finalSettings = finalSettings.With(context);
				}
			}

			return finalSettings;
		}

		/// <summary>
		/// Loads insert spaces and tab size options from VS settings.
		/// </summary>
		public static IFormatSettings FromGlobalOptions()
		{
			ReformatterOptions.TryGetGlobalVSSettings(out var insertSpaces, out var indentSize, out var tabSize);

			var result = new FormatSettings(BaseSettings, false);
			result.Add(KnownSettings.InsertSpaces, insertSpaces);
			result.Add(KnownSettings.IndentSize, indentSize);
			result.Add(KnownSettings.TabSize, tabSize);

			if (AdvancedOptions.DocumentLineEndingSettingHelper.TryGetNewLineOption(OptionsService.GetOptions().AdvancedOptions.LineEndings, out var newLineOption))
			{
				result.SetSettingValue(KnownSettings.NewLine, newLineOption);
			}

			// Unlike FromEditorOptions, no newline string, final-newline value or project
			// conventions are added here.
			return CreateGlobal(ReformatterOptions, result);
		}
	}
}
