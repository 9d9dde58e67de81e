using System.Diagnostics;

namespace Renvilia.PHP.Nodes.Environments.Config
{
    /// <summary>
    /// A php.ini setting that differs from what the tools recommend.
    /// </summary>
    [DebuggerDisplay("{SettingName,nq}: {CurrentValue} -> {RecommendedValue}")]
    public sealed class PHPConfigIssue
    {
        /// <summary>
        /// Kinds of issues; <see cref="IssueIndex"/> is one of them, and
        /// <see cref="PhpBaseConfigHelper.ApplyRecommendedSettings"/> takes them to fix the issues.
        /// </summary>
        public static class Indexes
        {
            public const int ExtensionDir = 0;
            public const int LogErrors = 1;
            public const int ErrorLog = 2;
            public const int SessionPath = 3;
            public const int UploadTemporaryDir = 4;
            public const int CgiForceRedirect = 5;
            public const int CgiPathinfo = 6;
            public const int FastCgiImpersonate = 7;
            public const int Timezone = 8;
            public const int MissingRequiredExtensions = 9;
            public const int XDebugZendExtension = 10;
            public const int XDebugFullPath = 11;
            public const int XDebugDllNotExistsInPHPExtDirectory = 12;
            public const int XDebugRemoteEnable = 13;
            public const int XDebugRemoteHandler = 14;
            public const int XDebugRemoteHost = 15;
            public const int XDebugRemotePort = 16;
            public const int XDebug3Mode = 17;
            public const int XDebug3ClientHost = 18;
            public const int XDebug3ClientPort = 19;
            public const int XDebug3StartWithRequest = 20;

            /// <summary>
            /// Whether the issue matters only for debugging (an Xdebug setting).
            /// </summary>
            public static bool IsXdebug(int index) => index >= XDebugZendExtension && index <= XDebug3StartWithRequest;
        }

        public string SettingName { get; }

        /// <summary>
        /// The value in php.ini, empty if the setting is missing.
        /// </summary>
        public string CurrentValue { get; }

        /// <summary>
        /// The value the fix writes, or <c>null</c> if there is none to propose.
        /// </summary>
        public string RecommendedValue { get; }

        public string IssueDescription { get; }

        public string Recommendation { get; }

        public int IssueIndex { get; }

        public PHPConfigIssue(string settingName, string currentValue, string recommendedValue, string issueDescription, string recommendation, int issueIndex)
        {
            SettingName = settingName;
            CurrentValue = currentValue;
            RecommendedValue = recommendedValue;
            IssueDescription = issueDescription;
            Recommendation = recommendation;
            IssueIndex = issueIndex;
        }
    }
}
