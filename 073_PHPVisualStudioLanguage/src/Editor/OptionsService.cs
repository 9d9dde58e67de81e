using System;
using System.Collections.Generic;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Editor
{
	/// <summary>
	/// Handles language preferences events and service old school interfaces.
	/// </summary>
	internal class OptionsService : IOptionsService, IDisposable, IVsTextManagerEvents2, IVsTextManagerEvents4
	{
		/// <summary>
		/// Editor environmen options.
		/// </summary>
		/// <seealso cref="EditorParts.EditorOptionsFactoryService"/>
		readonly IEditorOptions _options;

		#region Initialization

		/// <summary>
		/// Create new instance of <see cref="OptionsService"/>.
		/// </summary>
		/// <param name="site">Service provider. Cannot be <c>null</c>.</param>
		public OptionsService(IServiceProvider site)
		{
			ExceptionUtils.ThrowIfNull(site);
			_site = site;

			// Word wrap and overwrite mode are left to each view, so View_OptionChanged never
			// copies them from the shared options onto a view.
			_ignoredOptions.UnionWith(new string[] { DefaultTextViewOptions.WordWrapStyleId.Name, DefaultTextViewOptions.OverwriteModeId.Name });

            // query for language preferences object cached in _prefs2 and _prefs3
            _prefs2 = ShellUtils.GetLanguagePreferences(_site, typeof(PHPProjectionLanguageInfo).GUID);
            _prefs3 = ShellUtils.GetLanguagePreferences3(_site, typeof(PHPProjectionLanguageInfo).GUID);

            // The shared options object must hold the language preferences before OptionChanged is
            // hooked, so filling it here does not fan out to views; none are registered yet
            // anyway.
            _options = EditorParts.EditorOptionsFactoryService.CreateOptions();
			AdoptLanguageOptions(_options);

			_options.OptionChanged += PhpOptions_OptionChanged;

			RegisterEvents();
		}

		/// <summary>
		/// Dispatch editor option change to all views registered.
		/// </summary>
		private void PhpOptions_OptionChanged(object sender, EditorOptionChangedEventArgs e)
		{
			// Only options defined on the shared object or its parents are pushed to views; any
			// other option change is ignored.
			if (((IEditorOptions)sender).IsOptionDefined(e.OptionId, true))
			{
				lock (_views)
				{
					// Marks the option being pushed so the per-view handler in RegisterView skips
					// the change it would otherwise echo back for that view.
					_pendingOptionId = e.OptionId;
					_views.ForEach(v => View_OptionChanged(v, e.OptionId));
					_pendingOptionId = null;
				}
			}
		}

		/// <summary>
		/// Extract options from language preferences.
		/// </summary>
		private void AdoptLanguageOptions(IEditorOptions options)
		{
			// The preference values are unsigned; they are cast to int because the editor tab and
			// indent options are int-typed.
			options.SetOptionValue(DefaultOptions.TabSizeOptionId, (int)_prefs2.uTabSize);
			options.SetOptionValue(DefaultOptions.IndentSizeOptionId, (int)_prefs2.uIndentSize);
			// fInsertTabs set means keep tabs, so zero maps to converting tabs to spaces.
			options.SetOptionValue(DefaultOptions.ConvertTabsToSpacesOptionId, _prefs2.fInsertTabs == 0);
			options.SetOptionValue(DefaultOptions.ReplicateNewLineCharacterOptionId, true);

			options.SetOptionValue(DefaultTextViewHostOptions.LineNumberMarginId, _prefs2.fLineNumbers != 0);

			// Built as flags: word wrap alone gives WordWrap, adding glyphs gives WordWrap |
			// VisibleGlyphs, and neither gives 0 (no wrapping).
			WordWrapStyles wordWrapStyle = 0;
			if (_prefs2.fWordWrap > 0)
				wordWrapStyle |= WordWrapStyles.WordWrap;
			if (_prefs2.fWordWrapGlyphs > 0)
				wordWrapStyle |= WordWrapStyles.VisibleGlyphs;

			options.SetOptionValue(DefaultTextViewOptions.WordWrapStyleId, wordWrapStyle);

			options.SetOptionValue(DefaultTextViewOptions.CutOrCopyBlankLineIfNoSelectionId, _prefs2.fCutCopyBlanks != 0);
			options.SetOptionValue(DefaultTextViewHostOptions.ShowEnhancedScrollBarOptionId, _prefs3.fUseMapMode != 0);
			options.SetOptionValue(DefaultTextViewHostOptions.ShowPreviewOptionId, false);

			options.SetOptionValue(DefaultTextViewOptions.BraceCompletionEnabledOptionId, _prefs3.fBraceCompletion != 0);
		}

		#endregion

		#region IOptionsService

		/// <summary>
		/// Caches the first non-null service found; a null result is reported but not cached, so
		/// the next call looks the service up again.
		/// </summary>
		public static IOptionsService GetOptions()
		{
			var service = _lazyinstance;
            if (service == null)
            {
                _lazyinstance = service = Services.GetService<IOptionsService>();
                if (service == null)
                {
                    TrackHelpers.TrackException(new ArgumentNullException("IOptionsService is null", "options"));
                }
            }
			return service;
		}

		#endregion

		#region Options Monitoring

		/// <summary>
		/// Monitor options changes so we can respond to them immediately.
		/// </summary>
		private void RegisterEvents()
		{
			if (_textevents2 == null)
			{
				// Each event interface is advised only once; a text manager that does not
				// implement the interface leaves its cookie null, and the next call tries again.
				if (_site.GetService(typeof(SVsTextManager)) is IVsTextManager2 txtman2)
                    _textevents2 = new ConnectionPointCookie(txtman2, this, typeof(IVsTextManagerEvents2));
			}

			if (_textevents4 == null)
			{
                if (_site.GetService(typeof(SVsTextManager)) is IVsTextManager4 txtman4)
                    _textevents4 = new ConnectionPointCookie(txtman4, this, typeof(IVsTextManagerEvents4));
			}
		}

		/// <summary>
		/// Release monitoring of preferences changes.
		/// </summary>
		private void UnregisterEvents()
		{
			if (_textevents2 != null)
			{
				_textevents2.Dispose();
				_textevents2 = null;
			}

			if (_textevents4 != null)
			{
				_textevents4.Dispose();
				_textevents4 = null;
			}
		}

		#endregion

		#region Views Monitoring

		/// <summary>
		/// Track options per view.
		/// </summary>
		public void RegisterView(ITextView view)
		{
			ExceptionUtils.ThrowIfNull(view);

			lock (_views)
			{
				// A view that is already closed, or already registered, gets no second set of
				// handlers, so each view is adopted and hooked only once.
				if (view.IsClosed || !_views.Add(view))
					return;
			}

			// Runs outside the lock; the view is already in _views, so a shared option change may
			// reach it before its own values are adopted.
			AdoptLanguageOptions(view.Options);
			// Any change made on a view is overridden by the shared value, so per-view edits of
			// synced options do not last.
			view.Options.OptionChanged += (sender, args) => { if (args.OptionId != _pendingOptionId) View_OptionChanged(view, args.OptionId); };

			view.Closed += View_Closed;
		}

		private void View_Closed(object sender, EventArgs e)
		{
			var view = (ITextView)sender;

			lock (_views)
			{
				_views.Remove(view);
			}
		}

		private void View_OptionChanged(ITextView view, string optionId)
		{
			// since editor option service cannot direct storage locations changes
			// make sure that value of 'options' service and 'language preferences' service is synchronised

			if (!_options.IsOptionDefined(optionId, true) || _ignoredOptions.Contains(optionId))
				return; // editor option is handled somewhere else

			var vsprefsvalue = _options.GetOptionValue(optionId);
			// Compares with reference equality on boxed values, so equal value types still count
			// as different and get set again.
			if (vsprefsvalue != view.Options.GetOptionValue(optionId))
				view.Options.SetOptionValue(optionId, vsprefsvalue);
		}

		#endregion

		#region IOptionService

		/// <summary>
		/// Indentation size.
		/// </summary>
		public int IndentSize => (int)_prefs2.uIndentSize;

		/// <summary>
		/// Indentation style.
		/// </summary>
		public vsIndentStyle IndentStyle => _prefs2.IndentStyle;

		/// <summary>
		/// TAB size.
		/// </summary>
		public int TabSize => (int)_prefs2.uTabSize;

		/// <summary>
		/// Whether TAB should be converted to the <see cref="IndentSize"/>.
		/// </summary>
		public bool ConvertTabsToSpaces => _prefs2.fInsertTabs == 0;

		/// <summary>
		/// Whether to show parameter information tooltips.
		/// </summary>
		public bool ParameterInformation => _prefs2.fAutoListParams != 0;

		/// <summary>
		/// Whether to show navigation bar with top.
		/// </summary>
		public bool ShowNavigationBar => _prefs2.fDropdownBar != 0;

        /// <summary>
        /// Lazily loaded from the site on first use and kept for the life of the service.
        /// </summary>
        private AdvancedOptions AdvancedPreferences => (advancedPreferences == null
            ? advancedPreferences = PHP.VisualStudio.Language.AdvancedOptions.GetAdvancedOptions(_site)
            : advancedPreferences);

        /// <summary>
        /// Gets advanced option values associated with .
        /// </summary>
        public IAdvancedOptions AdvancedOptions => this.AdvancedPreferences.General;

        /// <summary>
        /// Gets inlay hints option values.
        /// </summary>
        public IInlayHintsOptions InlayHintsOptions => AdvancedPreferences.InlayHints;

        /// <summary>
		/// Gets IntelliPHP option values.
		/// </summary>
		public IIntelliPHPOptions IntelliPHPOptions => this.AdvancedPreferences.IntelliPHP;

        /// <summary>
        /// Gets IntelliSense option values.
        /// </summary>
        public IIntelliSenseOptions IntelliSenseOptions => (intelliSensePreferences
            ?? (intelliSensePreferences = PHP.VisualStudio.Language.IntelliSenseOptions.GetIntelliSenseOptions(_site))).General;

        /// <summary>
        /// Gets auto-formatting options.
        /// </summary>
        public IFormatterOptions FormatterOptions => (formatterPreferences
            ?? (formatterPreferences = ReformatterOptions.GetReformatterOptions())).General;

		#endregion

		#region IVsTextManagerEvents

		public int OnRegisterMarkerType(int iMarkerType)
		{
			return VSConstants.S_OK;
		}

		public int OnRegisterView(IVsTextView pView)
		{
			return VSConstants.S_OK;
		}

		public int OnReplaceAllInFilesBegin()
		{
			return VSConstants.S_OK;
		}

		public int OnReplaceAllInFilesEnd()
		{
			return VSConstants.S_OK;
		}

		public int OnUnregisterView(IVsTextView pView)
		{
			return VSConstants.S_OK;
		}

		public int OnUserPreferencesChanged2(VIEWPREFERENCES2[] pViewPrefs, FRAMEPREFERENCES2[] pFramePrefs, LANGPREFERENCES2[] pLangPrefs, FONTCOLORPREFERENCES2[] pColorPrefs)
		{
			// Only the first entry is checked, and only when it carries this language's GUID;
			// preferences for other languages are ignored.
			if (pLangPrefs != null && pLangPrefs.Length > 0 && pLangPrefs[0].guidLang == typeof(PHPProjectionLanguageInfo).GUID)
			{
				// has been changed by VS

				_prefs2 = pLangPrefs[0];
				// Re-adopting into the shared options raises OptionChanged, which pushes the new
				// values to every registered view.
				AdoptLanguageOptions(_options);
			}

			return VSConstants.S_OK;
		}

		public int OnUserPreferencesChanged4(VIEWPREFERENCES3[] pViewPrefs, LANGPREFERENCES3[] pLangPrefs, FONTCOLORPREFERENCES2[] pColorPrefs)
		{
			if (pLangPrefs != null && pLangPrefs.Length > 0 && pLangPrefs[0].guidLang == typeof(PHPProjectionLanguageInfo).GUID)
			{
				// has been changed by VS

				_prefs3 = pLangPrefs[0];
				AdoptLanguageOptions(_options);
			}

			return VSConstants.S_OK;
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			UnregisterEvents();
			lock (_views)
			{
				_views.Clear();
			}
		}

		#endregion

		#region Fields

		/// <summary>
		/// Site parameter.
		/// </summary>
		private readonly IServiceProvider _site;
		/// <summary>
		/// An events exiting.
		/// </summary>
		private ConnectionPointCookie _textevents2;
		/// <summary>
		/// Language preferences.
		/// </summary>
		/// <seealso cref="IVsTextManager2.GetUserPreferences2"/>
		/// <seealso cref="IVsTextManager2.SetUserPreferences2"/>
		private LANGPREFERENCES2 _prefs2;
		/// <summary>
		/// An events exiting.
		/// </summary>
		private ConnectionPointCookie _textevents4;
		/// <summary>
		/// Language preferences.
		/// </summary>
		/// <seealso cref="IVsTextManager4.GetUserPreferences4"/>
		/// <seealso cref="IVsTextManager4.SetUserPreferences4"/>
		private LANGPREFERENCES3 _prefs3;
		/// <summary>
		/// Non-null only while a shared option change is being pushed to views under the _views
		/// lock.
		/// </summary>
		private string _pendingOptionId;

		/// <summary>
		/// Monitoring registered editor views.
		/// </summary>
		private HashSet<ITextView> _views = new HashSet<ITextView>();

		/// <summary>
		/// A list of option IDs that should be ignored for sync of VS options with MEF options.
		/// </summary>
		private HashSet<string> _ignoredOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initialized or syncronized in <see cref="GetOptions"/>.
        /// </summary>
		static IOptionsService _lazyinstance;

		#endregion

        // Tools/Options/PHP/Formatter page
        private ReformatterOptions formatterPreferences;
        
        // Tools/Options/PHP/Advanced page
        private AdvancedOptions advancedPreferences;
        private IntelliSenseOptions intelliSensePreferences;
    }
}
