/*
 * Provides the object that a web-page host initializes through `Init` and then asks for the
 * factory of the contained PHP language. The factory is created on the first request and reused
 * until `Close` clears it. The other `IVsIntellisenseProject` members either accept the call with
 * S_OK and do nothing, or return E_NOTIMPL or S_FALSE with empty out values.
 * `ProvideIntellisenseProviderAttribute` writes a registry key under `IntellisenseProviders`
 * holding the provider's class GUID and its language strings when the package is registered. It
 * removes that same key when the package is unregistered.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// The IntelliSense project of PHP code embedded in web pages: the host asks it for the factory of the
    /// contained PHP language (<see cref="PhpContainedLanguageFactory"/>). PHP needs no compiler, code model or references.
    /// </summary>
    [ComVisible(true)]
    [Guid("1cae884a-24cb-4aae-84a4-8c9dabfcc937")]
    public sealed class PhpIntellisenseProvider : IVsIntellisenseProject
    {
        /// <summary>
        /// Set by Init and cleared by Close; no member shown here reads it.
        /// </summary>
        IVsIntellisenseProjectHost _host;
        /// <summary>
        /// Created lazily by GetContainedLanguageFactory and dropped by Close, so a request after
        /// Close builds a new factory.
        /// </summary>
        PhpContainedLanguageFactory _factory;

        public int Init(IVsIntellisenseProjectHost pHost)
        {
            _host = pHost;
            return VSConstants.S_OK;
        }

        public int Close()
        {
            _host = null;
            _factory = null;
            return VSConstants.S_OK;
        }

        public int GetContainedLanguageFactory(out IVsContainedLanguageFactory ppContainedLanguageFactory)
        {
            // Repeated calls return the same instance; the factory is given this provider.
            ppContainedLanguageFactory = _factory ??= new PhpContainedLanguageFactory(this);
            return VSConstants.S_OK;
        }

        // the files are parsed by the project's own code model
        public int AddFile(string bstrAbsPath, uint itemid) => VSConstants.S_OK;

        /// <summary>
        /// Like AddFile, file changes are accepted without any work.
        /// </summary>
        public int RemoveFile(string bstrAbsPath, uint itemid) => VSConstants.S_OK;

        public int RenameFile(string bstrAbsPath, string bstrNewAbsPath, uint itemid) => VSConstants.S_OK;

        /// <summary>PHP files are not compiled: S_FALSE.</summary>
        public int IsCompilableFile(string bstrFileName) => VSConstants.S_FALSE;

        /// <summary>
        /// Nothing is compiled, so no compiler reference exists; the out value is null with
        /// E_NOTIMPL.
        /// </summary>
        public int GetCompilerReference(out object ppCompilerReference)
        {
            ppCompilerReference = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetFileCodeModel(object pProj, object pProjectItem, out object ppCodeModel)
        {
            ppCodeModel = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetProjectCodeModel(object pProj, out object ppCodeModel)
        {
            ppCodeModel = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// There are no compiler options to refresh.
        /// </summary>
        public int RefreshCompilerOptions() => VSConstants.S_OK;

        public int GetCodeDomProviderName(out string pbstrProvider)
        {
            pbstrProvider = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// 0 means the project does not require the web file; the query itself succeeds with S_OK.
        /// </summary>
        public int IsWebFileRequiredByProject(out int pbReq)
        {
            pbReq = 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reference changes are accepted and ignored, because PHP has no assembly references.
        /// </summary>
        public int AddAssemblyReference(string bstrAbsPath) => VSConstants.S_OK;

        public int RemoveAssemblyReference(string bstrAbsPath) => VSConstants.S_OK;

        public int AddP2PReference(object pUnk) => VSConstants.S_OK;

        public int RemoveP2PReference(object pUnk) => VSConstants.S_OK;

        /// <summary>
        /// No engine runs, so stopping, starting and waiting return S_OK at once.
        /// </summary>
        public int StopIntellisenseEngine() => VSConstants.S_OK;

        public int StartIntellisenseEngine() => VSConstants.S_OK;

        /// <summary>Project references are not supported: S_FALSE.</summary>
        public int IsSupportedP2PReference(object pUnk) => VSConstants.S_FALSE;

        public int WaitForIntellisenseReady() => VSConstants.S_OK;

        /// <summary>
        /// No external error reporter is offered; the caller gets null with E_NOTIMPL.
        /// </summary>
        public int GetExternalErrorReporter(out IVsReportExternalErrors ppErrorReporter)
        {
            ppErrorReporter = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// No notifications are posted, so suspending and resuming have nothing to do.
        /// </summary>
        public int SuspendPostedNotifications() => VSConstants.S_OK;

        public int ResumePostedNotifications() => VSConstants.S_OK;
    }

    /// <summary>
    /// Registers an IntelliSense provider of a language embedded in web pages under <c>IntellisenseProviders\&lt;name&gt;</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideIntellisenseProviderAttribute : RegistrationAttribute
    {
        /// <summary>
        /// Parent key, under the registration root, of every provider registered this way.
        /// </summary>
        const string ProvidersKey = "IntellisenseProviders";

        /// <summary>
        /// provider and providerName must not be null because they give the GUID and the key name;
        /// the other strings may be null and are written as empty values.
        /// </summary>
        public ProvideIntellisenseProviderAttribute(Type provider, string providerName, string addItemLanguageName, string defaultExtension, string shortLanguageName, string templateFolderName)
        {
            Provider = provider ?? throw new ArgumentNullException(nameof(provider));
            ProviderName = providerName ?? throw new ArgumentNullException(nameof(providerName));
            AddItemLanguageName = addItemLanguageName;
            DefaultExtension = defaultExtension;
            ShortLanguageName = shortLanguageName;
            TemplateFolderName = templateFolderName;
        }

        /// <summary>The COM class of the provider (an <see cref="IVsIntellisenseProject"/>).</summary>
        public Type Provider { get; }

        public string ProviderName { get; }

        /// <summary>The language name shown in the Add New Item dialog.</summary>
        public string AddItemLanguageName { get; }

        public string DefaultExtension { get; }

        /// <summary>Short names of the language, separated by <c>;</c>.</summary>
        public string ShortLanguageName { get; }

        public string TemplateFolderName { get; }

        /// <summary>
        /// For a ProviderName of "PHP" the key is "IntellisenseProviders\PHP".
        /// </summary>
        string KeyName => string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", ProvidersKey, ProviderName);

        public override void Register(RegistrationContext context)
        {
            using (var key = context.CreateKey(KeyName))
            {
                // The unnamed default value holds the class GUID in braces ("B" format), for
                // example "{1cae884a-24cb-4aae-84a4-8c9dabfcc937}" for PhpIntellisenseProvider.
                key.SetValue(string.Empty, Provider.GUID.ToString("B"));
                // A null string is written as an empty value, so every named value exists under
                // the key.
                key.SetValue("AddItemLanguageName", AddItemLanguageName ?? string.Empty);
                key.SetValue("DefaultExtension", DefaultExtension ?? string.Empty);
                key.SetValue("ShortLanguageName", ShortLanguageName ?? string.Empty);
                key.SetValue("TemplateFolderName", TemplateFolderName ?? string.Empty);
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            // Removes the same key that Register created, with all its values.
            context.RemoveKey(KeyName);
        }
    }
}
