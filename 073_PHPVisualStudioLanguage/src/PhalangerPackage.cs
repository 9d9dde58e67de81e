/*
 * Registers the PHP language package with Visual Studio and hands out its services when they are
 * asked for. The attributes tell the shell about the language service, the .php extension, the
 * snippets, the option pages and the tool window. The constructor adds one callback per service
 * type to the package container, so nothing is built until first requested, and CreateService then
 * picks what to build by type. SolutionHierarchy, IPharFileService and ILanguageClientManager all
 * resolve through SolutionHierarchy.GetInstance. Asynchronous initialization first clears the font
 * and color caches when the registry check fails, then runs the base initialization; the static
 * Instance set in the constructor is how ReformatterOptions reaches the package.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Formatter;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Navigation;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.OptionPages;
using PHP.VisualStudio.Language.Refactoring.RegexToolWindow;
using Task = System.Threading.Tasks.Task;

namespace PHP.VisualStudio.Language
{
    // Registration metadata read by the shell. The second ProvideService entry, the language
    // service, the .php extension mapping and the option pages use the GUID or name that
    // PHPProjectionLanguageInfo carries, so changing one means changing them together;
    // RegisterSnippets uses the Phalanger service GUID instead.
    [
    PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true),
    DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\16.0Exp"),
    ProvideService("16b0638d-251a-4705-98d2-5251112c4139", ServiceName = "Phalanger", IsCacheable = true, IsFreeThreaded = true),
    ProvideService("16b0638d-251a-4705-98d2-5251112c4140", ServiceName = "PHPProjection", IsCacheable = true, IsFreeThreaded = true),
    ProvideService("8925166e-a743-a9e2-9224-dde206545104"),//navigation
    ProvideService("357BAB70-F2D1-4DAA-8781-F0EA91085F11"),//PhpLibrary
    ProvideService("357BAB70-F2D1-4DAA-8781-F0EA91085A22"),//CommentTokens
    ProvideService("357BAB70-F2D2-4DAA-8781-F0EA91085A32"), //IdleHandler
    ProvideService("5822C745-4EFB-4C5E-B9B6-135B22986E7E"),//IOptionService
    ProvideService("39550919-4562-41EE-91F3-3F414FED1992"), //SolutionHierarchy
    ProvideService("FD862530-09D5-48C7-AC0C-35B4040DB77B"), //LanguageClientMananger
    ProvideService("C4518189-A771-40FE-8244-CEE9FBB24681"), //LanguageServerMananger
    ProvideService("D150C801-108E-48DE-9B2C-370F375D6FD3"), //PharFileManager
    ProvideLanguageService2("PHPProjection", ShowBraceCompletion = true), // Must match guidPHPProjectionLanguageServiceIdString from PkgCmdID.cs
    ProvideLanguageService("16b0638d-251a-4705-98d2-5251112c4140", "PHPProjection", 100, // Must match guidPHPProjectionLanguageServiceIdString from PkgCmdID.cs
        RequestStockColors = true,
        EnableCommenting = true,
        ShowSmartIndent = true,
        ShowCompletion = true,
        MatchBraces = true,
        MatchBracesAtCaret = true,
        ShowMatchingBrace = true,
        DefaultToInsertSpaces = true,
        QuickInfo = true,
        AutoOutlining = true,
        #pragma warning disable CS0618 // SingleCodeWindowOnly
        HideAdvancedMembersByDefault = false,
        #pragma warning restore CS0618 // SingleCodeWindowOnly
        EnableAdvancedMembersOption = true,
        EnableAsyncCompletion = true,
        EnableFormatSelection = true,
        ShowDropDownOptions = true
        ),
    ProvideLanguageExtension("16b0638d-251a-4705-98d2-5251112c4140", ".php"), // Must match guidPHPProjectionLanguageServiceIdString from PkgCmdID.cs
    ProvideIntellisenseProvider(typeof(PhpIntellisenseProvider), "PhalangerCodeProvider", "Phalanger", ".php", "php;phalanger", "Phalanger"),
    ProvideObject(typeof(PhpIntellisenseProvider)),
    Guid("2eea826f-071b-41b6-a133-743df69cad91"),
    RegisterSnippets("16b0638d-251a-4705-98d2-5251112c4139", false, 131, "PHP", "CodeSnippets\\SnippetsIndex.xml", "CodeSnippets\\Snippets\\", "CodeSnippets\\Snippets\\"),
    
    // Option pages (order is important)
    ProvideLanguageEditorOptionNode("PHPProjection", "PHPProjection", "#203"),
    #pragma warning disable CS0618
    ProvideLanguageEditorOptionPage(typeof(AdvancedOptions.GeneralPage), "PHPProjection", null, "Advanced", "#209"),
    #pragma warning restore CS0618
    ProvideLanguageEditorOptionPage(typeof(IntelliSenseOptions.GeneralPage), "PHPProjection", null, "IntelliSense", "#210"),
    ProvideLanguageEditorOptionPage(typeof(AdvancedOptions.InlayHintsPage), "PHPProjection", null, "InlayHints", "#212"),
    ProvideLanguageEditorOptionPage(typeof(AdvancedOptions.IntelliPHPPage), "PHPProjection", null, "IntelliPHP", "#213"),    
    ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.GeneralPage), "PHPProjection", ReformatterOptions.FormattingPageName, "General", "#204"),
    ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.IndentationPage), "PHPProjection", ReformatterOptions.FormattingPageName, "Indentation", "#205"), 
    ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.NewLinesPage), "PHPProjection", ReformatterOptions.FormattingPageName, "NewLines", "#206"),
    ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.SpacingPage), "PHPProjection", ReformatterOptions.FormattingPageName, "Spacing", "#207"),
    ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.WrappingPage), "PHPProjection", ReformatterOptions.FormattingPageName, "Wrapping", "#208"),
    ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.ConversionsPage), "PHPProjection", ReformatterOptions.FormattingPageName, "Conversions", "#214"),
    ProvideLanguageEditorOptionPage(typeof(ReformatterOptions.BlankLinesPage), "PHPProjection", ReformatterOptions.FormattingPageName, "Blank Lines", "#215"),

    // Tool window
    #pragma warning disable CS0618 // should be migrated to dockPanel attributes: https://docs.microsoft.com/en-us/previous-versions/bb164645(v=vs.140)#attributes
    // Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}" is VSConstants.StandardToolWindows.Toolbox
    ProvideToolWindow(typeof(RegexToolWindow), MultiInstances = false, Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Bottom, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")    
    #pragma warning restore CS0618
    ]
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1119:StatementMustNotUseUnnecessaryParenthesis", Justification = "Readability related")]
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1121:UseBuiltInTypeAlias", Justification = "Used as real type.")]
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1129:DoNotUseDefaultValueTypeConstructor", Justification = "Readability related")]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1600:ElementsMustBeDocumented", Justification = "Pending to do")]
    [SuppressMessage("StyleCop.CSharp.OrderingRules", "SA1204:StaticElementsMustAppearBeforeInstanceElements", Justification = "Readability related")]
    [SuppressMessage("StyleCop.CSharp.OrderingRules", "SA1201:ElementsMustAppearInTheCorrectOrder", Justification = "Readability related")]
    public sealed class PhalangerPackage : AsyncPackage
    {
        #region Font and colors fix

        /// <summary>
        /// Guids from CommonPackage.cs.
        /// </summary>
        private const string TextEditorGuidString = "{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}"; // guidPackage
        // These two GUIDs and the text editor GUID above are the font-and-color categories whose
        // cached values CheckAndFixFontAndColorCache clears together.
        private const string LanguageServiceItems1GuidString = "{E0187991-B458-4F7E-8CA9-42C9A573B56C}"; // guidLanguageServiceItems1
        private const string LanguageServiceItems2GuidString = "{E3322D66-3F09-4C6E-8C87-27D416C6ACF6}"; // guidLanguageServiceItems2

        // Clears the shell's cached fonts and colors for the editor categories when the registry
        // check reports the color information as not current, so colors are rebuilt from the
        // registrations rather than an older cache. Any exception is caught and only reported by a
        // debug assertion, so a failure here does not escape into package initialization.
        public void CheckAndFixFontAndColorCache()
        {
            try
            {
                // The check comes first, so a current cache is left alone and the cache manager
                // lookup is skipped.
                if (!IsColorInformationCurrent)
                {
                    // If the cache manager service is unavailable, the method does nothing and
                    // returns.
                    var fonts = (IVsFontAndColorCacheManager)this.GetService(typeof(SVsFontAndColorCacheManager));
                    if (fonts != null)
                    {
                        // The caches are cleared in this order in one pass; an exception on one
                        // GUID jumps to the catch and skips the rest.
                        string[] guids = { TextEditorGuidString, LanguageServiceItems1GuidString, LanguageServiceItems2GuidString };
                        foreach (var g in guids)
                        {
                            var guidPackage = new Guid(g);
                            // ClearCache takes the GUID by reference, hence the local variable
                            // built from each string.
                            fonts.ClearCache(ref guidPackage);
                        }
                    }
                }
            }
            catch 
            {
                // Debug.Fail is compiled only into debug builds, so in release builds the catch is
                // silent.
                Debug.Fail("We just failed to cache the font.");
                // It's okay with a catch all here - we have a few places where we set the option and "should" fail this is just
                // another one of them.  Unfortunately there is no way to tell if the user is in a state where a package load may
                // load this or not.
            }
        }

        #region Helpers

        // Delegates to Registry.EnsureRegistryValue with the package GUID, the ColorsChecked value
        // name and a fixed number; a false result is what makes CheckAndFixFontAndColorCache clear
        // the caches.
        private bool IsColorInformationCurrent
        {
            get
            {
                return Registry.EnsureRegistryValue("2eea826f-071b-41b6-a133-743df69cad91", "ColorsChecked", 782068);
            }
        }

        #endregion

        #endregion

        // Each AddService call registers the shared CreateService callback, so an object is built
        // only on the first request for its type. The true argument promotes the service to the
        // parent container, making it visible outside the package. Instance is assigned last,
        // after every callback is in place.
        public PhalangerPackage()
        {
            ((IServiceContainer)this).AddService(typeof(PhpLanguage), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(PHPProjectionLanguageInfo), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(PhpLibrary), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(Navigation.TableDataSource.CommentsTaskTokens), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(IIdleHandlerService), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(IOptionsService), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(SolutionHierarchy), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(Renvilia.VisualStudio.Shell.LanguageClient.ILanguageClientManager), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(Immutable.IPharFileService), new ServiceCreatorCallback(this.CreateService), true);
            ((IServiceContainer)this).AddService(typeof(FileExtensionRegistryHelper), new ServiceCreatorCallback(this.CreateService), true);

            Instance = this;
        }

        // Only the constructor assigns this; it stays null until the shell constructs the package,
        // and ReformatterOptions depends on it being set.
        internal static PhalangerPackage Instance
        {
            get;
            private set;
        }

        // Called by the container on the first request for a registered type; comparing
        // serviceType picks what to build, and a type with no branch yields null. PhpLanguage and
        // PHPProjectionLanguageInfo get new objects, and FileExtensionRegistryHelper,
        // IdleHandlerService and OptionsService receive the package. CommentsTaskTokens comes from
        // its own GetOrCreateService.
        private object CreateService(IServiceContainer container, Type serviceType)
        {
            object service = null;

            if (typeof(PhpLanguage) == serviceType)
            {
                service = new PhpLanguage();
            }
            else if (typeof(PHPProjectionLanguageInfo) == serviceType)
            {
                service = new PHPProjectionLanguageInfo();
            }
            else if (typeof(PhpLibrary) == serviceType)
            {
                var lib = new PhpLibrary(this);
                // RegisterLibrary runs before the object is returned, so callers receive a library
                // that has already been registered.
                lib.RegisterLibrary();
                service = lib;
            }
            else if (typeof(IIdleHandlerService) == serviceType)
            {
                service = new IdleHandlerService(this);
            }
            else if (typeof(IOptionsService) == serviceType)
            {
                service = new OptionsService(this);
            }
            else if (typeof(Navigation.TableDataSource.CommentsTaskTokens) == serviceType)
            {
                service = Navigation.TableDataSource.CommentsTaskTokens.GetOrCreateService();
            }
            else if (typeof(FileExtensionRegistryHelper) == serviceType)
            {
                service = new FileExtensionRegistryHelper(this);
            }
            else if (typeof(SolutionHierarchy) == serviceType ||
                     typeof(Immutable.IPharFileService) == serviceType)
            {
                // SolutionHierarchy and IPharFileService both resolve to the same hierarchy
                // object.
                service = this.GetOrCreateSolutionHierarchy();
            }
            else if (typeof(Renvilia.VisualStudio.Shell.LanguageClient.ILanguageClientManager) == serviceType)
            {
                // The language client manager is not built separately; it is the LanguageClient
                // property of the hierarchy, read after GetOrCreateSolutionHierarchy has called
                // Initialize.
                service = this.GetOrCreateSolutionHierarchy().LanguageClient;
            }

            return service;
        }

        // Returns the instance from SolutionHierarchy.GetInstance after calling Initialize on it.
        // Initialize runs on every call through this method, which happens for each of the three
        // service types that map here. A null instance becomes an InvalidOperationException that
        // propagates out of the service request.
        SolutionHierarchy GetOrCreateSolutionHierarchy()
        {
            var solution = SolutionHierarchy.GetInstance();
            if (solution == null)
            {
                throw new InvalidOperationException();
            }

            solution.Initialize();
            return solution;
        }

        // The cache check runs before base.InitializeAsync, and its result is not awaited because
        // the method is synchronous.
        protected override Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            CheckAndFixFontAndColorCache();

            return base.InitializeAsync(cancellationToken, progress);
        }

        // Exposes the protected dialog page lookup to internal callers so ReformatterOptions can
        // fetch its option pages by type.
        internal DialogPage GetDialogPage(Type dialogPageType) => base.GetDialogPage(dialogPageType);
    }
}
