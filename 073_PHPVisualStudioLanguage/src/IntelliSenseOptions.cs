/*
 * Exposes the package's IntelliSense settings through a Visual Studio options page that is fetched
 * lazily. GetIntelliSenseOptions casts the service provider to the package. Each read of General
 * goes through a wrapper that fetches GeneralPage from the package on first use and keeps it.
 * GeneralPage holds the settings with constructor defaults and shows its own Windows Forms page in
 * place of the default property grid. A helper turns NamespaceCompletionAction values into
 * localized display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Reflection;

using Microsoft.VisualStudio.Shell;

using PHP.VisualStudio.Language.Editor;

namespace PHP.VisualStudio.Language
{
    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = true)]
    sealed class IntelliSenseOptions
    {
        #region Fields & Properties

        public const string IntelliSensePageName = "IntelliSense";

        readonly PhalangerPackage _package;

        PageSingletonWrapper<GeneralPage> _general;

        /// <summary>
        /// GetInstance is called directly on the non-readonly struct field, so the page it caches
        /// is written back into _general; calling it on a copy of the wrapper would cache into the
        /// copy and fetch the page again on every read.
        /// </summary>
        public GeneralPage General { get { return _general.GetInstance(_package); } }

        #endregion

        #region Factory

        /// <summary>
        /// Gets the instance for the language IntelliSense.
        /// </summary>
        public static IntelliSenseOptions GetIntelliSenseOptions(IServiceProvider site)
        {
            ExceptionUtils.ThrowIfNull(site);

            // The cast throws InvalidCastException for any provider that is not a
            // PhalangerPackage, so only the package itself can serve as the site.
            return new IntelliSenseOptions((PhalangerPackage)site);
        }
        /// <summary>
        /// The constructor is private, so instances are created only through
        /// GetIntelliSenseOptions.
        /// </summary>
        IntelliSenseOptions(PhalangerPackage/*!*/ languagePackage)
        {
            if (languagePackage == null)
                throw new ArgumentNullException("languagePackage");
            _package = languagePackage;
        }

        #endregion

        #region IntelliSense Pages

        [ComVisible(true)]
        [Guid("6224EA1A-AB21-11ED-1FB7-18A118F3F62E")]
        [Obfuscation(Exclude = true)]
        public sealed class GeneralPage : DialogPage, IIntelliSenseOptions
        {
            #region Construction

            /// <summary>
            /// These values are the page's starting state; any settings DialogPage loads from
            /// storage are applied to the same properties.
            /// </summary>
            public GeneralPage()
            {
                // Default values
                CommitCharacters = "{}[]().,:;+-*/%&|^!~=<>?@#'\"\\";
                SpacebarCommits = true;
                PreselectVariables = false;
                PreselectRecentMember = true;
                // By default, names outside the current scope are completed together with a use
                // clause.
                AutoImportCompletionAction = NamespaceCompletionAction.CompleteWithUse;
            }

            #endregion

            #region DialogPage Members

            /// <summary>
            /// Supplying a window replaces DialogPage's default property grid; each read creates a
            /// new IntelliSenseOptionsPage bound to this page instance.
            /// </summary>
            protected override System.Windows.Forms.IWin32Window Window
            {
                get
                {
                    return new OptionPages.IntelliSenseOptionsPage(this);
                }
            }

            #endregion

            #region Attributes

            [DisplayName("Completion List commit characters"), Description("By typing these characters selection in completion list is commited."), Category("Completion List Selection")]
            public string CommitCharacters { get; set; }

            [DisplayName("Commited by pressing space bar"), Description("By pressing space bar selection in completion list is commited."), Category("Completion List Selection")]
            public bool SpacebarCommits { get; set; }

            [DisplayName("Pre-select variables"), Description("Variables will be pre-selected even if user typed $."), Category("IntelliSense")]
            public bool PreselectVariables { get; set; }

            [DisplayName("Pre-select recent member"), Category("IntelliSense")]
            public bool PreselectRecentMember { get; set; }

            [DisplayName("Out of scope names"), Category("IntelliSense")]
            public NamespaceCompletionAction AutoImportCompletionAction { get; set; }
            #endregion
        }

        #region Helpers

        /// <summary>
        /// Helpers over <see cref="NamespaceCompletionAction"/>.
        /// </summary>
        public static class NamespaceCompletionActionConvertor
        {
            /// <summary>
            /// Four enum values map to resource strings; any other value falls back to ToString,
            /// which gives the member name, or the digits for a value cast from an undefined
            /// integer.
            /// </summary>
            public static string GetLocalizedText(NamespaceCompletionAction value)
            {
                switch (value)
                {
                    case NamespaceCompletionAction.CompleteWithUse: return Resources.Resources.NS_CompleteWithUse;
                    case NamespaceCompletionAction.CompleteWithFullName: return Resources.Resources.NS_CompleteWithFullName;
                    case NamespaceCompletionAction.InsertNameOnly: return Resources.Resources.NS_InsertNameOnly;
                    case NamespaceCompletionAction.HideInaccessible: return Resources.Resources.NS_HideInaccessible;
                    default: return value.ToString();
                }
            }
        }

        /// <summary>Used for lazy initialization of option pages.</summary>
        struct PageSingletonWrapper<T> where T : DialogPage
        {
            /// <summary>
            /// A default-constructed wrapper starts with this field null, so the first GetInstance
            /// call always asks the package.
            /// </summary>
            T _page;

            /// <summary>
            /// The first call asks the package for the page of type T and stores it, and later
            /// calls return the stored page. If the package returns null, the next call asks again.
            /// </summary>
            public T GetInstance(PhalangerPackage package)
            {
                var p = _page;
                if (p == null) _page = p = (T)package.GetDialogPage(typeof(T));
                return p;
            }
        }

        #endregion

        #endregion
    }
}
