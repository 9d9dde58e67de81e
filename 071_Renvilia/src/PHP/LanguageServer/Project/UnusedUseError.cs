using Renvilia.PHP.ControlFlow.Analysis.Errors;
using System.Resources;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Unused use declaration.
    /// </summary>
    sealed class UnusedUseError : ErrorInfo
    {
        /// <summary>
        /// Gets the error error code (the only thing our diagnostic has to identify the error).
        /// </summary>
        public const int ErrorId = 7001;

        /// <summary>
        /// Info severity reported as semantic; the ID must stay fixed because diagnostics are
        /// matched on it.
        /// </summary>
        private UnusedUseError()
            : base(ErrorId, nameof(UnusedUseError), ErrorSeverity.Info, ErrorGroup.None)
        {
        }

        /// <summary>
        /// Error belongs to our application and so Nodes need to use different Resource Manager.
        /// </summary>
        protected override ResourceManager FormatStringResourceManager => Resources.LanguageServerResources.ResourceManager;

        /// <summary>
        /// Instance of <see cref="ErrorInfo"/>.
        /// </summary>
        public static readonly ErrorInfo Instance = new UnusedUseError(); 
    }
}
