using Renvilia.LanguageServer;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;

namespace Renvilia.PHP.LanguageServer.Utils
{
    /// <summary>
    /// Define custom client capabilities types.
    /// </summary>
    public static class CustomClientCapabilities
    {
        /// <summary>
        /// Custom client feature: IntelliSense trigger suggestion.
        /// </summary>
        public static ClientFeature triggerSuggestion => "renvilia/triggerSuggestion";

        /// <summary>
        /// Custom client notification: PHP Intellisense Loading Status.
        /// </summary>
        public static ClientFeature loadStatus => "renvilia/loadStatus";

        /// <summary>
        /// Custom client request: Apply ExtractMethod Workspace Edit.
        /// </summary>
        public static ClientFeature applyExtractMethod => "workspace/applyExtractMethod";

        /// <summary>
        /// Custom client request: Show License Message.
        /// </summary>
        public static ClientFeature showLicenseMessage => "renvilia/showLicenseMessage";

        /// <summary>
        /// Custom client request: Apply Snippet Edit.
        /// </summary>
        public static ClientFeature applySnippet => "workspace/applySnippet";

        /// <summary>
        /// Custom client request: Peek Locations.
        /// </summary>
        public static ClientFeature peekLocations => "renvilia/peekLocations";

        /// <summary>
        /// Custom client notification: Activate editor window.
        /// </summary>
        public static ClientFeature activatewindow => "phptools.activatewindow";

        /// <summary>
        /// Custom client feature: Implement overrides.
        /// </summary>
        public static ClientFeature implementOverrides => "phptools.implementOverrides";

        /// <summary>
        /// Custom client notification: Hide given diagnostic from the editor ${Range}.
        /// </summary>
        public static ClientFeature hideDiagnostic => "phptools.hideDiagnostic";

        /// <summary>
        /// Custom client feature: PHPX Extension.
        /// </summary>
        public static ClientFeature phpx => "phpx";

        /// <summary>
        /// Custom client notification: Add type stubs from given packages and folders to the solution.
        /// </summary>
        /// <remarks>
        /// First argument is an array of <emph>PackageInfo</emph>. See <see href="https://getcomposer.org/doc/05-repositories.md#package"/> for more info.
        /// Additional arguments are a list of folder paths to look for stub files.
        /// </remarks>
        public static ClientFeature stubsAdd => "phptools.stubs.add";

        /// <summary>
        /// Checks whether <paramref name="feature"/> is enabled in the <paramref name="server"/> session.
        /// Typed alias for <see cref="ClientFeature.IsEnabled(ILanguageServer)"/>.
        /// </summary>
        public static bool Has(this CommonLanguageServer server, ClientFeature feature)
        {
            // Delegates to ClientFeature.IsEnabled for this server session.
            return feature.IsEnabled(server);
        }
    }
}
