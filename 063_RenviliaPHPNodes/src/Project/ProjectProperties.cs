/*
 * Declares the project setting keys as static PropertyKey fields, each with a name, an optional
 * validator and an optional default, grouped by area. The validators live in the two helper
 * classes further down. ProjectPropertiesValidation throws on bad ports, host names, URLs,
 * namespaces and Smarty delimiters. ProjectPropertiesMappingValidation checks local;remote debug
 * path pairs. KnownHost wraps host identifiers and compares them ignoring case.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Renvilia.PHP.Nodes.Project
{
    /// <summary>
    /// Keys of supported project properties.
    /// </summary>
    public static class ProjectProperties
    {
        #region Project

        public static PropertyKey<bool> SaveServerSettingsInUserFile = new PropertyKey<bool>("SaveServerSettingsInUserFile");
        public static PropertyKey<string> ProjectTypeGuids = new PropertyKey<string>("ProjectTypeGuids");
        /// <summary>
        /// Validated by ValidateNamespace, which allows only letters, digits, underscore and
        /// backslash.
        /// </summary>
        public static PropertyKey<string> RootNamespace = new PropertyKey<string>("RootNamespace", ProjectPropertiesValidation.ValidateNamespace);

        #endregion

        /// <summary>
        /// Well known name of the runtime.
        /// </summary>
        public static PropertyKey<string> RuntimeName = new PropertyKey<string>("Runtime", null, defaultValue: "PHP");

        /// <summary>
        /// Desired runtime version or <c>null</c> if latest version is preferred.
        /// </summary>
        public static PropertyKey<Version> RuntimeVersion = new PropertyKey<Version>("RuntimeVersion");

        /// <summary>
        /// Identifier of environment to be used for running the project.
        /// For example IIS Express or PHP Web Server (PHP CLI).
        /// </summary>
        public static PropertyKey<string> EnvironmentName = new PropertyKey<string>("EnvName");

        /// <summary>
        /// Path to the <c>php.exe</c> executable.
        /// Can be emptyref if <see cref="RuntimeName"/> denotes a well known runtime.
        /// </summary>
        public static PropertyKey<string> RuntimePath = new PropertyKey<string>("RuntimePath");

        /// <summary>
        /// Path to the http-root folder or <c>null</c> if default is to be used.
        /// </summary>
        public static PropertyKey<string> WebRoot = new PropertyKey<string>("WebRoot");

        /// <summary>
        /// Specify the included paths separated with semicolon <c>;</c>. This is moved into <c>php.ini</c> file and inherits the wildcards.
        /// </summary>
        public static PropertyKey<string> IncludePaths = new PropertyKey<string>("IncludePath");

        /// <summary>
        /// Environment variables to be set when executing the PHP executable.
        /// </summary>
        public static PropertyKey<string[]> EnvironmentVariables = new PropertyKey<string[]>("EnvVars");

        /// <summary>
        /// Whether <c>short_open_tag</c> is enabled in <c>php.ini</c> file.
        /// </summary>
        public static PropertyKey<bool> ShortOpenTag = new PropertyKey<bool>("ShortOpenTag");

        #region Options

        /// <summary>
        /// Relative path to the file relatively to the <see cref="WebRoot"/> and <see cref="IProject.RootDirectory"/> (depends on the value of <see cref="StartAction"/>).
        /// </summary>
        public static PropertyKey<string> StartupFile = new PropertyKey<string>("StartupFile", value =>
        {
            // Rejects null, empty and whitespace-only values whenever the validator runs.
            if (string.IsNullOrWhiteSpace(value))
            {
                // nameof yields "StartupFile", so the exception names the key rather than the
                // lambda parameter.
                throw new ArgumentException("Value cannot be empty.", nameof(StartupFile));
            }
        });

        /// <summary>
        /// The numbers are explicit, so reordering the members would not change the stored values.
        /// </summary>
        public enum StartActionEnum
        {
            CurrentPage = 0,
            SpecificPage = 1,
            StartUrl = 2,
            DontOpenPage = 3,
        }

        /// <summary>
        /// The factory runs on each read of DefaultValue and yields SpecificPage.
        /// </summary>
        public static PropertyKey<StartActionEnum> StartAction = new PropertyKey<StartActionEnum>("StartAction", defaultValueFactory: () => StartActionEnum.SpecificPage);
        public static PropertyKey<string> SpecificPage = new PropertyKey<string>("SpecificPageValue");
        /// <summary>
        /// Checked by constructing a Uri, so relative or malformed text throws UriFormatException.
        /// </summary>
        public static PropertyKey<string> StartUrl = new PropertyKey<string>("StartUrlValue", ProjectPropertiesValidation.ValidateUrl);

        #endregion

        #region PHP Dev Server

        /// <summary>
        /// Well known host names.
        /// </summary>
        public struct KnownHost : IEquatable<string>, IEquatable<KnownHost>
        {
            /// <summary>
            /// PHP CmdServer.
            /// </summary>
            public static KnownHost PHPDev => "PHPDev";

            /// <summary>
            /// PHP CLI.
            /// </summary>
            public static KnownHost CLI => "CLI";

            /// <summary>
            /// IIS Express.
            /// </summary>
            public static KnownHost IISExpress => "IISExpress";

            /// <summary>
            /// IIS.
            /// </summary>
            public static KnownHost IIS => "IIS";

            /// <summary>
            /// .NET application.
            /// </summary>
            public static KnownHost dotNET => "dotNET";

            /// <summary>
            /// User supplied Url.
            /// </summary>
            public static KnownHost Custom => "Custom";

            /// <summary>
            /// Apache HTTP Server.
            /// </summary>
            public static KnownHost Apache => "Apache";

            /// <summary>
            /// Null only for default(KnownHost); the private constructor turns null into an empty
            /// string.
            /// </summary>
            public string HostId { get; }

            /// <summary>
            /// True both for a default struct (null id) and for one built from an empty string.
            /// </summary>
            public bool IsEmpty => string.IsNullOrEmpty(HostId);

            private KnownHost(string name)
            {
                // Instances come only through the implicit string conversion, which calls this
                // constructor.
                this.HostId = name ?? string.Empty;
            }

            /// <summary>
            /// Lets the known hosts above be written as string literals, and lets any string be
            /// passed where a KnownHost is expected.
            /// </summary>
            public static implicit operator KnownHost(string name) => new KnownHost(name);

            public static implicit operator string(KnownHost host) => host.HostId;

            public override string ToString() => HostId;

            /// <summary>
            /// Hashes ignoring case to agree with Equals, so "iis" and "IIS" hash the same.
            /// </summary>
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(HostId);

            /// <summary>
            /// Accepts both strings and KnownHost values; any other object, including null,
            /// compares unequal.
            /// </summary>
            public override bool Equals(object obj)
                => (obj is string str) ? Equals(str)
                    : (obj is KnownHost host) ? Equals(host)
                    : false;

            public bool Equals(KnownHost other) => Equals(other.HostId);

            /// <summary>
            /// ReferenceEquals short-cuts identical strings, including two nulls; otherwise the
            /// comparison is ordinal and ignores case, so "CLI" equals "cli". A null id does not
            /// equal an empty string under OrdinalIgnoreCase.
            /// </summary>
            public bool Equals(string other) => ReferenceEquals(HostId, other) || StringComparer.OrdinalIgnoreCase.Equals(this.HostId, other);
        }

        /// <summary>
        /// PHP Dev can serve the page on one of allowed ports that is set by user.
        /// </summary>
        public static PropertyKey<int> PHPDevPort = new PropertyKey<int>(nameof(PHPDevPort), ProjectPropertiesValidation.ValidatePort, defaultValueFactory: () => -1);
        /// <summary>
        /// Defaults to localhost; ValidateHostName rejects any name that Uri.CheckHostName
        /// classifies as Unknown.
        /// </summary>
        public static PropertyKey<string> PHPDevHostName = new PropertyKey<string>(nameof(PHPDevHostName), ProjectPropertiesValidation.ValidateHostName, defaultValueFactory: () => "localhost");
        /// <summary>
        /// Has no validator and no factory, so it reads as null when unset.
        /// </summary>
        public static PropertyKey<string> PHPDevRouting = new PropertyKey<string>(nameof(PHPDevRouting));
        /// <summary>
        /// Automatic port choice is on by default.
        /// </summary>
        public static PropertyKey<bool> PHPDevAutoPort = new PropertyKey<bool>(nameof(PHPDevAutoPort), defaultValueFactory: () => true);

        #endregion

        #region IISExpress

        /// <summary>
        /// Must parse as an absolute Uri.
        /// </summary>
        public static PropertyKey<string> IISProjectUrl = new PropertyKey<string>("IISProjectUrl", ProjectPropertiesValidation.ValidateUrl);
        /// <summary>
        /// Nullable with no default, so it reads as null until set.
        /// </summary>
        public static PropertyKey<int?> IISExpressSecurePort = new PropertyKey<int?>("IISExpressSecurePort");
        /// <summary>
        /// The -1 default comes from the factory and never passes through ValidatePort; assigning
        /// -1 explicitly would fail validation.
        /// </summary>
        public static PropertyKey<int> IISExpressPort = new PropertyKey<int>("IISExpressPort", ProjectPropertiesValidation.ValidatePort, defaultValueFactory: () => -1);
        public static PropertyKey<bool?> IISExpressSslEnabled = new PropertyKey<bool?>("IISExpressSslEnabled");

        #endregion

        #region CLI

        /// <summary>
        /// Parameters to be supplied to the executable (.exe, .php).
        /// </summary>
        public static PropertyKey<string> CommandLineArguments = new PropertyKey<string>("CommandLineArguments");

        /// <summary>
        /// Arguments to be supplied to the <c>php.exe</c> executable.
        /// </summary>
        public static PropertyKey<string> InterpreterArguments = new PropertyKey<string>(nameof(InterpreterArguments));

        /// <summary>
        /// Working directory to be used when executing PHP immediatelly or via cmd.exe.
        /// </summary>
        public static PropertyKey<string> WorkingDirectory = new PropertyKey<string>(nameof(WorkingDirectory));

        #endregion

        #region Custom

        /// <summary>
        /// The default of 9000 lies within ValidatePort's range of 0 to 65535.
        /// </summary>
        public static PropertyKey<int> CustomXdebugPort = new PropertyKey<int>(nameof(CustomXdebugPort), ProjectPropertiesValidation.ValidatePort, defaultValueFactory: () => 9000);
        /// <summary>
        /// Must parse as an absolute Uri.
        /// </summary>
        public static PropertyKey<string> CustomServerUrl = new PropertyKey<string>(nameof(CustomServerUrl), ProjectPropertiesValidation.ValidateUrl);

        #endregion
        #region Publish

        /// <summary>
        /// The Description attributes hold the display text for each choice; for example, AfterSave
        /// shows as "On save".
        /// </summary>
        public enum PublishEventEnum
        {
            [Description("Never")]
            None,

            [Description("Before run")]
            BeforeRun,

            [Description("On save")]
            AfterSave,

            [Description("On file change (including external changes)")]
            AfterChange,
        }

        /// <summary>
        /// Publishing is off (None) by default.
        /// </summary>
        public static PropertyKey<PublishEventEnum> PublishEvent = new PropertyKey<PublishEventEnum>(nameof(PublishEvent), defaultValueFactory: () => PublishEventEnum.None);
        public static PropertyKey<string> PublishBeforeDebugProfile = new PropertyKey<string>(nameof(PublishBeforeDebugProfile));

        #endregion

        #region Debugger

        public static PropertyKey<bool> SilverlightDebugging = new PropertyKey<bool>(nameof(SilverlightDebugging));
        /// <summary>
        /// The explicit false factory gives the same value as an unset bool.
        /// </summary>
        public static PropertyKey<bool> NativeDebugger = new PropertyKey<bool>(nameof(NativeDebugger), defaultValueFactory: () => false);

        /// <summary>
        /// Explicit numbers keep the stored values fixed; the default is Automatic.
        /// </summary>
        public enum DebugMappingMethodEnum
        {
            Automatic = 0,
            Manual = 1,

            /// <summary>
            /// Paths are not mapped: the server sees the local paths.
            /// </summary>
            NoPathMapping = 2,
        }

        public static PropertyKey<DebugMappingMethodEnum> DebugMappingMethod = new PropertyKey<DebugMappingMethodEnum>(nameof(DebugMappingMethod), defaultValueFactory: () => DebugMappingMethodEnum.Automatic);
        /// <summary>
        /// Each entry is a "local;remote" pair, checked by the array overload of
        /// ValidateDebugPathMapping.
        /// </summary>
        public static PropertyKey<string[]> DebugPathMapping = new PropertyKey<string[]>(nameof(DebugPathMapping), ProjectPropertiesMappingValidation.ValidateDebugPathMapping);

        /// <summary>
        /// IDE key for debugger and/or profiler.
        /// </summary>
        public static PropertyKey<string> IdeKey = new PropertyKey<string>(nameof(IdeKey));

        #endregion

        #region Views

        /// <summary>
        /// The default "{ }" is two delimiters split by a single space, which is the shape
        /// ValidateSmartyDelimiter requires.
        /// </summary>
        public static PropertyKey<string> SmartyDelimiter = new PropertyKey<string>(nameof(SmartyDelimiter), ProjectPropertiesValidation.ValidateSmartyDelimiter, defaultValueFactory: () => "{ }");

        /// <summary>
        /// Both combines the two bits into 3; Kebab and OrigianlCase are aliases with the same
        /// values as KebabCase and Original.
        /// </summary>
        [Flags]
        public enum LaravelComponentDisplay
        {
            None = 0,
            KebabCase = 1,
            Original = 2,
            Both = KebabCase | Original,
            Kebab = KebabCase,
            OrigianlCase = Original,
        }

        /// <summary>
        /// Uses the constructor that takes a value, which wraps KebabCase in a factory.
        /// </summary>
        public static PropertyKey<LaravelComponentDisplay> Laravel_ComponentDisplay = new PropertyKey<LaravelComponentDisplay>(nameof(Laravel_ComponentDisplay), null, defaultValue: LaravelComponentDisplay.KebabCase);

        #endregion
    }

    /// <summary>
    /// Each validator throws on invalid input and returns silently otherwise, which fits the
    /// Action&lt;T&gt; that PropertyKey invokes.
    /// </summary>
    internal static class ProjectPropertiesValidation
    {
        public static void ValidateSmartyDelimiter(string delimiter)
        {
            // Splitting on single spaces must give exactly two parts. "{ }" passes; "{" gives one
            // part and "a b c" gives three, so both fail. A doubled space also gives three parts.
            // A null delimiter throws NullReferenceException.
            if (delimiter.Split(' ').Length != 2)
            {
                throw new ArgumentException();
            }
        }

        public static void ValidatePort(int port)
        {
            // Accepts 0 through 65535 inclusive, the TCP port range.
            if (port < 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        public static void ValidateSecurePort(int port)
        {
            // Accepts only 44300 through 44399 inclusive.
            if (port < 44300 || port > 44399)
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        public static void ValidateHostName(string name)
        {
            // CheckHostName returns Unknown for null, empty or malformed names; "localhost" is
            // classified as Dns and passes.
            if (Uri.CheckHostName(name) == UriHostNameType.Unknown)
            {
                throw new ArgumentException();
            }
        }

        public static void ValidateUrl(string url)
        {
            // The Uri constructor does the check itself: it throws for null, relative or malformed
            // text, and the created object is discarded.
            new Uri(url);
        }

        public static void ValidateNamespace(string ns)
        {
            // Null passes, and so does an empty string, since All holds when there are no
            // characters. "App\Models" passes; "App.Models" fails on the dot.
            if (ns != null && !ns.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '\\'))
            {
                throw new ArgumentException();
            }
        }
    }


    /// <summary>
    /// Checks debugger path mappings: the three-argument overload reports the problem through an
    /// error string, and the array overload throws it.
    /// </summary>
    public static class ProjectPropertiesMappingValidation
    {
        /// <summary>
        /// These wildcards are rejected in both local and remote paths.
        /// </summary>
        static readonly char[] s_WildCardPathCharacters = new[] { '*', '?' };

        /// <summary>
        /// A null path counts as free of bad characters; the callers check for null before calling.
        /// </summary>
        static bool FilePathHasInvalidChars(string path) => path != null ? path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 : false;
        static bool FilePathHasWildcardChars(string path) => path != null ? path.IndexOfAny(s_WildCardPathCharacters) >= 0 : false;

        /// <summary>
        /// Each side is checked only when it is non-null. The remote checks run after the local
        /// ones, so when both sides fail, the remote message replaces the local one.
        /// </summary>
        public static bool ValidateDebugPathMapping(out string error, string local = null, string remote = null)
        {
            // Starts as null, so input that is valid or entirely null returns true.
            error = null;

            if (local != null)
            {
                // Invalid path characters are tested before wildcards, so a path with both reports
                // only the invalid characters.
                if (FilePathHasInvalidChars(local))
                {
                    error = "Local path '" + local + "' contains invalid characters.";
                }
                else if (FilePathHasWildcardChars(local))
                {
                    error = "Local path '" + local + "' can't contain following characters: *, ?.";
                }
            }

            if (remote != null)
            {
                // The remote side must not be blank, whereas an empty local path passes both local
                // checks.
                if (string.IsNullOrWhiteSpace(remote))
                {
                    error = "Remote path is empty.";
                }
                else if (FilePathHasWildcardChars(remote))
                {
                    error = "Remote path '" + remote + "' can't contain following characters: *, ?.";
                }
                else
                {
                    string uri = remote.StartsWith("file://") ? remote : "file://" + remote;
                    if (!Uri.TryCreate(uri, UriKind.Absolute, out var _))
                    {
                        error = "Remote path '" + remote + "' is not valid.";
                    }
                }
            }

            // True exactly when no check recorded an error.
            return error == null;
        }

        /// <summary>
        /// Used as the DebugPathMapping validator; throws ArgumentException with the message of the
        /// first failing entry.
        /// </summary>
        public static void ValidateDebugPathMapping(string[] mappingsSeparatedWithSemicolon)
        {
            foreach (var mapping in mappingsSeparatedWithSemicolon)
            {
                // Null entries are skipped.
                if (mapping != null)
                {
                    var i = mapping.IndexOf(';');
                    // Splits at the first semicolon: "C:\site;/var/www" gives local "C:\site" and
                    // remote "/var/www". Later semicolons stay in the remote part, and entries
                    // with no semicolon are not checked.
                    if (i >= 0 && !ValidateDebugPathMapping(out var error, mapping.Remove(i), mapping.Substring(i + 1)))
                    {
                        throw new ArgumentException(error);
                    }
                }
            }
        }
    }
}
