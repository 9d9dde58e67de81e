/*
 * Decides whether the licensed package's gated features are enabled, using values kept under two
 * current-user registry keys. The static helpers get a PackageLicense through GetPackage, which
 * accepts one package GUID and caches the instance. PackageLicense reads and writes the license
 * key, subscription end, fallback date, signature and trial values through a MergedStorage. It
 * checks RSA signatures over the key or trial start joined with candidate machine IDs, and picks
 * an ILicenseState strategy from the key's last character. IsActive asks that strategy, so every
 * feature check re-reads the registry and re-verifies signatures.
 */
using Renvilia.VisualStudio.Features;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;

namespace Renvilia.VisualStudio.Licensing
{
    /// <summary>
    /// Helper class for accessing package license information.
    /// </summary>
    internal sealed class LicenseHelper
    {
        /// <summary>
        /// This is the only GUID GetPackage accepts; it also feeds SerialFixedPart and the Visual
        /// Studio registry path, so changing it alters every machine ID and storage location.
        /// </summary>
        private static readonly Guid PhpProjectPkgGuid = new Guid("9DD0D70B-6760-4C96-B1DC-03AAF937D95A");

        /// <summary>
        /// Also forms a segment of the company registry path, so renaming it hides license values
        /// stored earlier.
        /// </summary>
        public static string PhpProjectPkgName => "PHP Tools for Visual Studio";

        /// <summary>
        /// Used in the company registry path, in SerialFixedPart's character sum and as the buy
        /// link's platform parameter; changing it moves storage and changes every machine ID.
        /// </summary>
        public static string PlatformName => "VS 17.0";

        /// <summary>
        /// The license definition for PHP Tools for Visual Studio.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, PackageLicense> s_packages = new ConcurrentDictionary<Guid, PackageLicense>();

        /// <summary>Values for the IsLicenseAgreed registry value when the EULA agreement has been accepted.</summary>
        private const int IsLicenseAgreedValue = 13;

        /// <summary>
        /// The license definition mapping.
        /// </summary>
        /// <remarks>The keys denote the last char of the serial number. The values are Funcs that create instances of ILicenseState based on which license is applied.</remarks>
        private readonly static Dictionary<int, Func<ILicenseState>> s_licenses = new Dictionary<int, Func<ILicenseState>>
        {
            [36] = () => new ActivatedKeyLicense(),
            [77] = () => new MonthlySubscriptionLicense(),
            [80] = () => new PersonalLicenseKeyLicense(),
            [67] = () => new CommercialLicenseKeyLicense(),
            [69] = () => new ClassRoomLicense(),
            [83] = () => new AcademicLicense(), // 'S'
            [0] = () => new TrialLicense(),
        };

        /// <summary>
        /// Returns the cached PackageLicense for the GUID, creating it on first use. Any other GUID
        /// makes the factory throw ArgumentException and nothing is cached, so callers must pass
        /// PhpProjectPkgGuid.
        /// </summary>
        private static PackageLicense GetPackage(Guid packageGuid)
        {
            // Under concurrent first calls the factory may run more than once, but GetOrAdd stores
            // and returns a single instance.
            return s_packages.GetOrAdd( packageGuid, g =>
            {
                if (g == PhpProjectPkgGuid)
                    return new PackageLicense(PhpProjectPkgGuid, PhpProjectPkgName);

                throw new ArgumentException();
            } );
        }

        /// <summary>
        /// Each call opens new registry handles, so callers must dispose the result, as the using
        /// blocks below do.
        /// </summary>
        internal static LicenseStorage CreateLicenseStorage() => CreateLicenseStorage(PhpProjectPkgGuid);

        internal static LicenseStorage CreateLicenseStorage(Guid packageGuid) => GetPackage(packageGuid).CreateRegistryRoot();

        /// <summary>
        /// Checks whether the package is registered.
        /// </summary>
        /// <param name="packageGuid">Package Id to check the status for.</param>
        /// <returns>Value indicating whether the package is registered and validations passed.</returns>
        internal static bool IsPackageRegistered(Guid packageGuid) => GetPackage(packageGuid).IsActive();

        /// <summary>
        /// Checks if a feature is available.
        /// </summary>
        /// <param name="feature">The feature to check.</param>
        /// <returns>Value indicating whether the feature is available.</returns>
        internal static bool IsFeatureAvailable(PhpFeature feature) => feature.Availability.IsCommunity() || IsPackageRegistered(PhpProjectPkgGuid);

        /// <summary>
        /// Removes all the license related values from the registry.
        /// </summary>
        internal static void ClearRegistryValues()
        {
            // Deletes every name listed in RegistryKeys from both registry locations, including
            // dialog and notification settings as well as license data; names that are absent are
            // ignored.
            using (var root = CreateLicenseStorage())
            {
                foreach (string key in GetPackage(PhpProjectPkgGuid).EnumerateRegistryKeys())
                {
                    root.DeleteValue(key);
                }
            }
        }

        /// <summary>
        /// Builds the purchase link. The serial parameter carries the license key when one is
        /// stored and otherwise the machine ID, while trialcode always carries the machine ID. Both
        /// are RSA-encrypted to Base64 by EncodeKey, which yields an empty string if encryption
        /// fails, and then URL-encoded.
        /// </summary>
        internal static string GetBuyUrl(Guid packageGuid)
        {
            var pkg = GetPackage(packageGuid);

            string serial = PackageHelpers.EncodeKey(pkg.LicenseKey ?? pkg.MachineId);
            string machineId = PackageHelpers.EncodeKey(pkg.MachineId);
            return string.Format("{0}product.aspx?buy={1}&serial={2}&platform={3}&trialcode={4}", PackageHelpers.ApiUrl,
                                    HttpUtility.UrlEncode(packageGuid.ToString()),
                                    HttpUtility.UrlEncode(serial),
                                    HttpUtility.UrlEncode(PlatformName),
                                    HttpUtility.UrlEncode(machineId));
        }

        /// <summary>
        /// Gets or sets whether the license agreement has been accepted.
        /// </summary>
        internal static bool IsLicenseAgreed
        {
            // Only the exact number IsLicenseAgreedValue counts as agreement; a missing value
            // reads as 0, and 0 or any other number gives false.
            get
            {
                using (var root = CreateLicenseStorage())
                {
                    return root.GetValue<int>(PackageLicense.RegistryKeys.IsLicenseAgreed) == IsLicenseAgreedValue;
                }
            }
            set
            {
                using (var root = CreateLicenseStorage())
                {
                    // Setting false deletes the value rather than storing another number, so later
                    // reads treat it as missing.
                    if (value)
                    {
                        root.SetValue<int>(PackageLicense.RegistryKeys.IsLicenseAgreed, IsLicenseAgreedValue);
                    }
                    else
                    {
                        root.DeleteValue(PackageLicense.RegistryKeys.IsLicenseAgreed);
                    }
                }
            }
        }

        #region TrialLicense

        /// <summary>
        /// Strategy chosen when no key is stored or the key fails IsValid (index 0 in GetState);
        /// enabled only while the signed trial state is Valid.
        /// </summary>
        private sealed class TrialLicense : ILicenseState
        {
            public bool IsLicenseEnabled(PackageLicense license) => license.TrialLicenseState == TrialState.Valid;
        }

        #endregion

        #region ActivatedKeyLicense

        /// <summary>
        /// Resolves whether the license is active or trial expired.
        /// </summary>
        private interface ILicenseState
        {
            /// <summary>
            /// Implementations read all state from the given PackageLicense, and s_licenses creates
            /// a fresh instance on every check, so strategies hold no state of their own.
            /// </summary>
            bool IsLicenseEnabled( PackageLicense license );
        }

        /// <summary>
        /// Evaluation license is determined by whether there's a valid license key, the subscription expiration date and actual upgrade fallback date.
        /// </summary>
        private class ActivatedKeyLicense : ILicenseState
        {
            /// <summary>
            /// Virtual so that ClassRoomLicense and AcademicLicense can replace the rule; the other
            /// key-based strategies inherit it unchanged.
            /// </summary>
            public virtual bool IsLicenseEnabled( PackageLicense license )
            {
                if ( license.IsValid() )
                {
                    DateTime? subscriptionTo = license.SubscriptionValidTo;

                    // If we have subscription then we evaluate it else we check the current fallback date
                    if (subscriptionTo != null && DateTime.UtcNow <= subscriptionTo.GetValueOrDefault())
                    {
                        return true;
                    }
                    else
                    {
                        // If the subscription is missing or lapsed, builds released no more than
                        // seven days after the stored fallback date stay enabled. For example,
                        // with fallback day D, a build dated D plus 7 passes and one dated D plus
                        // 8 fails.
                        string fallbackDateStr = license.FallbackDate;
                        if (!string.IsNullOrEmpty( fallbackDateStr ) && DateTime.TryParse( fallbackDateStr, out var fallbackDate ))
                        {
                            DateTime packageReleaseDate = license.PackageReleaseDate;
                            return packageReleaseDate <= fallbackDate.AddDays( 7 );
                        }
                    }
                }

                // Reached when the key signature fails, or when the subscription is absent or
                // lapsed and the fallback date is missing or unparseable.
                return false;
            }
        }

        /// <summary>
        /// Monthly subscription license is determined by its evaluation expiration date.
        /// </summary>
        private sealed class MonthlySubscriptionLicense : ActivatedKeyLicense
        {
        }

        /// <summary>
        /// Personal license is determined by its evaluation expiration date.
        /// </summary>
        private sealed class PersonalLicenseKeyLicense : ActivatedKeyLicense
        {
        }

        /// <summary>
        /// Commercial license is determined by its evaluation expiration date.
        /// </summary>
        private sealed class CommercialLicenseKeyLicense : ActivatedKeyLicense
        {
        }

        /// <summary>
        /// Classroom license has no expiration date.
        /// </summary>
        private sealed class ClassRoomLicense : ActivatedKeyLicense
        {
            /// <summary>
            /// Unlike the base rule, a valid key with no subscription date stays enabled
            /// indefinitely and the fallback date is never consulted; a stored end date still
            /// passes at the exact current UTC time.
            /// </summary>
            public override bool IsLicenseEnabled( PackageLicense license )
            {
                if ( license.IsValid() )
                {
                    if (license.SubscriptionValidTo.HasValue)
                    {
                        return license.SubscriptionValidTo.Value >= DateTime.UtcNow;
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Academic license is determined by its optional subscription expiration date.
        /// </summary>
        private class AcademicLicense : ActivatedKeyLicense
        {
            /// <summary>
            /// Applies the same rule as ClassRoomLicense: a valid key without an end date never
            /// expires, and with one it is enabled through that UTC instant.
            /// </summary>
            public override bool IsLicenseEnabled( PackageLicense license )
            {
                if ( license.IsValid() )
                {
                    if (license.SubscriptionValidTo.HasValue)
                    {
                        return license.SubscriptionValidTo.Value >= DateTime.UtcNow;
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        #endregion

        #region PackageLicense

        /// <summary>
        /// The license definition and validation methods.
        /// </summary>
        /// <remarks>
        /// The code in this class has been obfuscated.
        /// </remarks>
        private sealed class PackageLicense
        {
            /// <summary>
            /// Becomes a segment of the company registry path; the constructor rejects null.
            /// </summary>
            private string PackageName { get; }

            private Guid PackageGuid { get; }

            /// <summary>
            /// Caches the hardware-derived ID after MachineIds first computes it, because that
            /// needs three WMI queries. It is never cleared while this object lives, and the object
            /// itself is cached for good by GetPackage.
            /// </summary>
            private string _machineId;

            public DateTime PackageReleaseDate => ProductChangelog.PackageReleaseDate;

            /// <summary>
            /// Hex form of the sum of character codes in PlatformName plus the GUID text, with "1"
            /// appended. It prefixes both candidate machine IDs, which ties them to this platform
            /// and package.
            /// </summary>
            private string SerialFixedPart => ((ulong)(PlatformName + PackageGuid.ToString()).Sum(c => c)).ToString("X") + "1";

            private static string s_SOFTWARE => "SOFTWARE";

            private static string s_COMPANY => "RENVILIA";

            /// <summary>
            /// Reads look in the company key first and then the Visual Studio key, while writes and
            /// deletes go to both. Each call opens fresh handles that the caller must dispose.
            /// </summary>
            internal LicenseStorage CreateRegistryRoot()
            {
                return new MergedStorage(
                        new RegistryStorage(s_SOFTWARE + @"\" + s_COMPANY + @"\" + PackageName + @"\" + PlatformName),
                        new RegistryStorage($@"{s_SOFTWARE}\Microsoft\VisualStudio\17.0\{PackageGuid:D}")
                );
            }

            /// <summary>
            /// Key for evaluation store.
            /// </summary>
            private byte[] Key
            {
                // Holds the RSA signature that IsValid checks against the license key, machine ID
                // and fallback date; it is stored unprotected and is null when absent.
                get
                {
                    using (var root = CreateRegistryRoot())
                    {
                        return root.GetValue<byte[]>(RegistryKeys.KeyCode);
                    }
                }
                set
                {
                    using (var root = CreateRegistryRoot())
                    {
                        root.SetValue(RegistryKeys.KeyCode, value);
                    }
                }
            }

            /// <summary>
            /// Date used for upgrading pricing in case if the user buys.
            /// </summary>
            internal string FallbackDate
            {
                get
                {
                    using (var root = CreateRegistryRoot())
                    {
                        // Gives an empty string rather than null when absent, because IsValid
                        // appends this value to the signed text.
                        return root.GetValue<string>(RegistryKeys.FallbackDate) ?? string.Empty;
                    }
                }
                set
                {
                    using (var root = CreateRegistryRoot())
                    {
                        // An empty value deletes the entry, so reading it back gives an empty
                        // string in both cases.
                        if (!string.IsNullOrEmpty(value))
                        {
                            root.SetValue(RegistryKeys.FallbackDate, value);
                        }
                        else
                        {
                            root.DeleteValue(RegistryKeys.FallbackDate);
                        }
                    }
                }
            }

            /// <summary>
            /// The associated license key
            /// </summary>
            internal string LicenseKey
            {
                // Tries the protected binary form first. If no binary value exists or decoding
                // throws, it looks for a plain string value, rewrites that value protected through
                // the setter, and returns it.
                get
                {
                    using (var root = CreateRegistryRoot())
                    {
                        byte[] encrypted = root.GetValue<byte[]>(RegistryKeys.LicenseKey);
                        if (encrypted != null)
                        {
                            try
                            {
                                return Encoding.UTF8.GetString(PackageHelpers.Unprotect(encrypted));
                            }
                            catch { }
                        }

                        var unencrypted = root.GetValue<string>(RegistryKeys.LicenseKey);
                        if (unencrypted != null)
                        {
                            // The assignment runs the setter, which writes protected bytes over
                            // the plain string in both locations, so the next read takes the
                            // binary path.
                            return LicenseKey = unencrypted;
                        }
                    }

                    return null;
                }
                set
                {
                    using (var root = CreateRegistryRoot())
                    {
                        if (value != null)
                        {
                            root.SetValue<byte[]>(RegistryKeys.LicenseKey, PackageHelpers.Protect(Encoding.UTF8.GetBytes(value)));
                        }
                        else
                        {
                            root.DeleteValue(RegistryKeys.LicenseKey);
                        }
                    }
                }
            }

            /// <summary>
            /// Subscription license exipiration date.
            /// </summary>
            internal DateTime? SubscriptionValidTo
            {
                // Stored as protected UTC ticks. A missing value gives null, which strategies
                // treat as no subscription. Bytes that fail to decode or are shorter than the
                // eight bytes BitConverter needs make the read throw, and the catch also returns
                // null.
                get
                {
                    byte[] encrypted;
                    using (var root = CreateRegistryRoot())
                    {
                        encrypted = root.GetValue<byte[]>(RegistryKeys.SubscriptionValidTo);
                    }

                    if (encrypted != null)
                    {
                        try
                        {
                            return new DateTime(BitConverter.ToInt64(PackageHelpers.Unprotect(encrypted), 0), DateTimeKind.Utc);
                        }
                        catch
                        {
                        }
                    }

                    return null;
                }
                set
                {
                    using (var root = CreateRegistryRoot())
                    {
                        if (value.HasValue)
                        {
                            // Only Ticks are written, so the DateTimeKind is lost and reads always
                            // mark the value UTC; pass UTC times.
                            root.SetValue(RegistryKeys.SubscriptionValidTo, PackageHelpers.Protect(BitConverter.GetBytes(value.Value.Ticks)));
                        }
                        else
                        {
                            root.DeleteValue(RegistryKeys.SubscriptionValidTo);
                        }
                    }
                }
            }


            /// <summary>
            /// Yields candidate IDs in priority order: first a hash of machine name, domain, user
            /// name and a profile-path hash, then the hardware ID. IsValid and CheckTrial accept a
            /// signature matching any candidate, and Any stops at the first match, so the WMI work
            /// runs only if the first candidate fails. MachineId takes only the first.
            /// </summary>
            private IEnumerable<string> MachineIds
            {
                get
                {
                    // General identifier of hardware, first priority for comparison matching
                    yield return _MachineIdCleanup( PackageHelpers.md5base( Environment.MachineName + Environment.UserDomainName + Environment.UserName + (Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ).GetHashCode().ToString( "X" ) + (Environment.Is64BitOperatingSystem ? "" : "32")) ) );

                    // Hardware machine id computed from CPU id, baseboard id, hdd id
                    if ( _machineId == null )
                    {
                        // If not specified, create the machine ID that is encoded into the licensing key
                        string rawmachine =
                            PackageHelpers.md5base(MachineIdUtils.ProcessorId) +
                            PackageHelpers.md5base(MachineIdUtils.BaseBoardId) +
                            PackageHelpers.md5base(MachineIdUtils.HddId);
                        // A hardware part that can't be read adds an empty string; if all three
                        // are empty, AdjustMachineId falls back to a hash of environment values.
                        _machineId = PackageHelpers.AdjustMachineId(rawmachine);
                    }

                    yield return SerialFixedPart + _machineId;
                }
            }

            /// <summary>
            /// Strips '=' and '+' from the Base64 text, trims anything longer than 48 characters,
            /// and prefixes SerialFixedPart; empty input yields null. A single MD5 digest is at
            /// most 22 characters after stripping, so for the candidate above the trimming loop
            /// never runs.
            /// </summary>
            private string _MachineIdCleanup( string ids )
            {
                if ( string.IsNullOrEmpty( ids ) ) return null;

                StringBuilder toclear = new StringBuilder( ids )
                    .Replace( "=", "" )
                    .Replace( "+", "" );

                // Deletes cnt characters at positions spread across the shrinking string. For 50
                // characters, cnt is 2: i = 0 deletes index 0, leaving 49, then i = 1 deletes
                // index (1 × 49) / 2 = 24, leaving 48. At 48 characters or fewer, cnt is zero or
                // negative and nothing is removed.
                int cnt = toclear.Length - 48;
                for ( int i = 0; i < cnt; i++ )
                {
                    int rnd = ((i * toclear.Length) / cnt) % toclear.Length;
                    toclear.Remove( rnd, 1 );
                }

                return SerialFixedPart + toclear.ToString();
            }

            /// <summary>
            /// Computed machine id.
            /// </summary>
            public string MachineId => MachineIds.First();

            private int TrialLicensePeriodDays => 30;

            /// <summary>
            /// Checks run in this order: a missing start gives TrialNotQueried, an unparseable
            /// start gives TrialStartRegistryValueInvalid, and a missing or empty signature gives
            /// TrialNotQueried. Only then does CheckTrial validate dates and signature, after the
            /// registry handles are closed.
            /// </summary>
            internal TrialState TrialLicenseState
            {
                get
                {
                    DateTime start;
                    byte[] Signature;
                    using ( var root = CreateRegistryRoot() )
                    {
                        string os  = root.GetValue<string>(RegistryKeys.TrialStart);

                        if ( string.IsNullOrEmpty( os ) ) return TrialState.TrialNotQueried;
                        if ( !DateTime.TryParse( os, out start ) ) return TrialState.TrialStartRegistryValueInvalid;

                        // Validate
                        byte[] ssss  = root.GetValue<byte[]>(RegistryKeys.TrialSignature);
                        if ( ssss == null || ssss.Length == 0 ) return TrialState.TrialNotQueried;

                        Signature = ssss;
                    }
                    return CheckTrial(start, Signature);
                }
            }

            /// <summary>
            /// Returns DateTime.MinValue when the start value is missing or unparseable.
            /// </summary>
            internal DateTime TrialStartDate
            {
                get
                {
                    using ( var root = CreateRegistryRoot() )
                    {
                        string os  = root.GetValue<string>(RegistryKeys.TrialStart);

                        if ( !string.IsNullOrEmpty( os ) && DateTime.TryParse( os, out var start ) )
                        {
                            return start;
                        }
                    }

                    return DateTime.MinValue;
                }
            }

            /// <summary>
            /// Returns -1 unless the trial is Valid. Otherwise it returns the days left until start
            /// plus 30, rounded to nearest by adding 0.5 before truncating: 12.6 days left gives
            /// 13, and 12.4 gives 12.
            /// </summary>
            internal int TrialDaysRemain
            {
                get
                {
                    if ( TrialLicenseState == TrialState.Valid )  {
                        DateTime start = TrialStartDate;
                        int days = (int)((start.AddDays(TrialLicensePeriodDays) - DateTime.UtcNow).TotalDays + 0.5);
                        if ( days >= TrialLicensePeriodDays * 2 )
                        {
                            if (PackageReleaseDate.AddDays(TrialLicensePeriodDays) <= DateTime.UtcNow)
                                throw new NullReferenceException();
                        }
                        return days;
                    }
                    return -1;
                }
            }

            /// <summary>
            /// The clock and date checks return before any signature work, so an expired trial
            /// reports TrialExpired even when its signature is also bad. A start up to one day
            /// ahead of now is tolerated.
            /// </summary>
            private TrialState CheckTrial( DateTime TrialStartDate, byte[] Signature )
            {
                DateTime NowUtc = DateTime.UtcNow;
                if ( NowUtc.Year < 2021 ) return TrialState.TimeShiftHackDetected;
                if ( TrialStartDate.AddDays( -1 ) > NowUtc ) return TrialState.TrialStartFromFuture;
                // Uses a strict comparison, so at exactly start plus 30 days the trial still
                // passes this check.
                if ( TrialStartDate.AddDays( TrialLicensePeriodDays ) < NowUtc ) return TrialState.TrialExpired;

                // The signed text is the parsed start date in sortable "s" format followed by a
                // candidate machine ID, ASCII-encoded; only the parsed date matters, not how the
                // registry string was formatted.
                if ( MachineIds.Any(
                    id => PackageHelpers.IsSignatureValid(
                        Encoding.ASCII.GetBytes(
                            TrialStartDate.ToString( "s" ) + id
                        ),
                        Signature
                    )
                ) ) return TrialState.Valid;

                return TrialState.TrialSignatureRegistryValueInvalid;
            }

            /// <summary>
            /// Checks whether the license is valid (has license object, has a key and signature and is not fake or expired).
            /// </summary>
            public bool IsValid()
            {
                // Concatenates the license key, each candidate machine ID and the fallback date,
                // in that order, as UTF-8 for the signature check. Because the fallback date is
                // part of the signed text, editing it breaks validity. An empty key, or a missing
                // or empty Key signature, is rejected before any RSA work.
                string licensekey = LicenseKey;
                string fallbackStr = FallbackDate;

                if (!string.IsNullOrEmpty(licensekey))
                {
                    var key = Key;
                    if ( key != null && key.Length != 0 )
                    {
                        if ( MachineIds.Any( id => PackageHelpers.IsSignatureValid(
                                Encoding.UTF8.GetBytes(licensekey + id + fallbackStr),
                                key
                            ) ) )
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            public PackageLicense( Guid guid, string packageName )
            {
                PackageGuid = guid;
                PackageName = packageName ?? throw new ArgumentNullException(nameof(packageName));
            }

            /// <summary>
            /// Called from package initialization
            /// </summary>
            public void Bootstrap()
            {
            }

            /// <summary>
            /// Picks the strategy from the key's last character. IsValid() becomes 0 or 1 and
            /// multiplies the character code, so a missing or invalid key selects entry 0,
            /// TrialLicense, while a valid key ending 'S' selects entry 83, AcademicLicense. A
            /// suffix with no entry is replaced by '$', which is looked up the same way.
            /// </summary>
            private ILicenseState GetState()
            {
                int index = 0;
                string key = LicenseKey;
                if (!string.IsNullOrEmpty(key))
                {
                    char suffix = key[key.Length - 1];
                    suffix = s_licenses.ContainsKey(suffix) ? suffix : '$';
                    index = PackageHelpers.BoolToInt(IsValid()) * PackageHelpers.CharToInt(suffix);
                }

                return s_licenses[index]();
            }

            /// <summary>
            /// Returns whether the license is enabled. I.e. whether either it is not expired trial or
            /// it is valid license bound to machine with a valid subscription license.
            /// </summary>
            public bool IsActive()
            {
                // Every call re-reads the registry and re-verifies signatures, so stored changes
                // take effect at once, at the cost of repeated registry and RSA work.
                return GetState().IsLicenseEnabled(this);
            }

            /// <summary>
            /// For enumerating all the license related registry keys, used to cleanup on uninstall.
            /// </summary>
            /// <returns>Enumeration of registry key names.</returns>
            internal IEnumerable<string> EnumerateRegistryKeys()
            {
                // Uses reflection, so any public string constant added to RegistryKeys is cleared
                // by ClearRegistryValues without further changes, including the
                // underscore-prefixed names.
                FieldInfo[] fieldInfos = typeof(RegistryKeys).GetFields();
                foreach (var field in fieldInfos)
                {
                    // Const fields report both IsLiteral and IsStatic; the check skips any other
                    // public field that may be added.
                    if (field.IsLiteral && field.IsStatic)
                    {
                        if (field.GetRawConstantValue() is string constant)
                            yield return constant;
                    }
                }
            }

            /// <summary>
            /// Names of the license related registry values.
            /// </summary>
            internal static class RegistryKeys
            {
                /// <summary>
                /// The constant values are the stored registry names. SubscriptionValidTo and
                /// KeyCode are stored under different names than their identifiers, and changing
                /// any value leaves existing data unread.
                /// </summary>
                public const string _SerialCode = "SerialCode";
                public const string LicenseKey = "LicenseKey";
                public const string FallbackDate = "FallbackDate";
                public const string SubscriptionValidTo = "SubscriptionTo";
                public const string KeyCode = "Key";
                public const string TrialStart = "TrialStart";
                public const string TrialSignature = "TrialSignature";
                public const string _FeedbackProgram = "FeedBackProgram";
                public const string _ShowDialog = "ShowDialog";
                public const string _FocusDialog = "FocusDialog";
                public const string SubscriptionExpirationNotification = "SubscriptionExpNotification";
                public const string DisableStartupTrialWindow = "DisableStartupTrialWindow";
                public const string IsLicenseAgreed = "IsLicenseAgreed";
            }
        }

        #endregion
    }
}
