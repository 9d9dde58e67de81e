using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using Renvilia.VisualStudio.Licensing;
using Renvilia.VisualStudio.Shell;
using Renvilia.LicensePackage.Utils;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Task = System.Threading.Tasks.Task;
using System.Net;
using System.Web;

namespace Renvilia.LicensePackage
{
    /// <summary>
    /// Handles license validation.
    /// </summary>
    internal class PackageLicense
    {
        /// <summary>
        /// Flags accumulated in dateTimeCheck; CheckTrial maps TimeShiftDetected and
        /// InvalidTimeSpeed to separate TrialState failures, and TimeShiftDetected wins when both
        /// are set.
        /// </summary>
        [Flags]
        enum CrackCheck
        {
            Nothing = 0,
            TimeShiftDetected = 1,
            InvalidTimeSpeed = 2,
        }

        /// <summary>
        /// ApiRequest stops retrying when it sees this type, and ProcessActivationKey rethrows it
        /// from the Base64 path instead of turning it into an ArgumentException.
        /// </summary>
        internal sealed class ExpiredException : Exception
        {
            public ExpiredException()
                : base(Resources.expiredException)
            {
            }
        }

        /// <summary>
        /// Raised by ApiRequestInternal for an HTTP 401 reply; the body is parsed as JSON into
        /// ResponseData, and Message comes from that JSON, so the heartbeat in MonitorPackageLoad
        /// can pass Response straight to the error dialog.
        /// </summary>
        internal sealed class UnauthorizedActivationException : InvalidOperationException
        {
            public class ResponseData
            {
                [System.Text.Json.Serialization.JsonPropertyName("message")]
                public string  Message { get; set; }
                [System.Text.Json.Serialization.JsonPropertyName("email")]
                public string Email { get; set; }
                [System.Text.Json.Serialization.JsonPropertyName("url")]
                public string Url { get; set; }
            }

            public ResponseData Response { get; }
            public override string Message => Response.Message;

            public UnauthorizedActivationException(string jsonresponse)
            {
                Response = System.Text.Json.JsonSerializer.Deserialize<ResponseData>(jsonresponse);
            }
        }

        /// <summary>
        /// JSON form of an activation reply. TryActivateLicenseKey picks this format whenever the
        /// UTF-8 reply contains the text "expiration"; Signature is Base64 and becomes Key,
        /// Expiration goes through DateTime.Parse into SubscriptionValidTo, and FallbackDate is
        /// kept as text because it is part of the signed message.
        /// </summary>
        public class LicenseData
        {
            [System.Text.Json.Serialization.JsonPropertyName("signature")]
            public string Signature { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("expiration")]
            public string Expiration { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("fallbackdate")]
            public string FallbackDate { get; set; }
        }

        /// <summary>Restricts deserialized license data to the expected types.</summary>
        private sealed class LicenseDataBinder : SerializationBinder
        {
            /// <summary>
            /// Matches on the full type name only and ignores the assembly name; anything other
            /// than DateTime, string or byte[] throws, so the streams read in TryActivateLicenseKey
            /// and TryQueryTrial can yield only those three types.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(DateTime).FullName) return typeof(DateTime);
                if (typeName == typeof(string).FullName) return typeof(string);
                if (typeName == typeof(byte[]).FullName) return typeof(byte[]);

                throw new SerializationException("Unexpected type in license data.");
            }
        }

        /// <summary>
        /// Implementations hold no state of their own and a new one is built on each LicenseState
        /// read, so both methods take the owning PackageLicense to reach registry-backed values.
        /// </summary>
        internal interface ILicenseState
        {
            string Name { get; }
            string Description { get; }
            bool IsLicenseEnabled(PackageLicense license);
            string GetStateText(PackageLicense license);
        }

        private sealed class TrialLicense : ILicenseState
        {
            public string Name => "Trial";

            public string Description => null;

            /// <summary>
            /// Only TrialState.Valid enables the package. Each call also stores the state in
            /// license.lastTrialState, and a change from Valid to any failure state raises the
            /// license changed event and shows the welcome dialog once; the next call sees the
            /// failure state as last and stays quiet. TrialNotQueried is not treated as an expiry,
            /// so a trial that was never queried raises nothing.
            /// </summary>
            public bool IsLicenseEnabled(PackageLicense license)
            {
                var state = license.TrialLicenseState;
                bool justExpired = false;
                bool enabled = false;

                switch (state)
                {
                    case TrialState.Valid:
                        enabled = true;
                        break;
                    case TrialState.TrialNotQueried:
                        break;
                    default:
                        // the trial has become invalid since the last check
                        justExpired = license.lastTrialState == TrialState.Valid;
                        break;
                }

                license.lastTrialState = state;

                if (justExpired)
                {
                    LicensingService.Instance.InvokeLicenseChanged();
                    Renvilia.LicensePackage.UI.AboutDialogController.Instance.ShowWelcome(license.Package, false);
                }

                return enabled;
            }

            public string GetStateText(PackageLicense license)
            {
                var state = license.TrialLicenseState;
                switch (state)
                {
                    case TrialState.Valid:
                        return string.Format(Resources.trialStatePendingInfo, license.TrialDaysRemain);
                    case TrialState.TrialNotQueried:
                        return Resources.trialStateNotQueriedInfo;
                    default:
                        // For failure states the numeric TrialState value is shown as a code in
                        // the text.
                        return string.Format(Resources.trialStateExpiredInfo, (int)state);
                }
            }
        }

        private class ActivatedKeyLicense : ILicenseState
        {
            public virtual string Name => "Activated (Legacy Key)";

            public virtual string Description => null;

            /// <summary>
            /// Enabled when the key signature matches this machine and either the subscription end
            /// has not passed or the package release date is no later than seven days after the
            /// stored fallback date. An empty or unparsable fallback date also enables it. Example:
            /// a release five days after the fallback date passes, one ten days after it fails once
            /// the subscription has ended.
            /// </summary>
            public virtual bool IsLicenseEnabled(PackageLicense license)
            {
                if (license.IsKeyActivated() && license.IsNonEmpty(license.LicenseKey))
                {
                    var validTo = license.SubscriptionValidTo;
                    if (validTo.HasValue && DateTime.UtcNow <= validTo.Value)
                        return true;

                    // the subscription has ended, releases up to the fallback date are still allowed
                    var fallbackStr = license.FallbackDate;
                    DateTime fallbackDate;
                    return
                        string.IsNullOrEmpty(fallbackStr) ||
                        !DateTime.TryParse(fallbackStr, out fallbackDate) ||
                        license.Package.PackageReleaseDate <= fallbackDate.AddDays(7);
                }

                return false;
            }

            /// <summary>
            /// Text is built only for a stored end date other than DateTime.MaxValue, which is
            /// treated as open-ended; all other cases fall back to licensePurchasedInfo.
            /// </summary>
            public virtual string GetStateText(PackageLicense license)
            {
                string text = null;
                var validTo = license.SubscriptionValidTo;
                if (validTo.HasValue && validTo.Value != DateTime.MaxValue)
                {
                    // An activated key that is still disabled means both the subscription end and
                    // the fallback-date allowance have been passed.
                    if (license.IsKeyActivated() && !IsLicenseEnabled(license))
                    {
                        text = Resources.subscriptionExpiredAndReleaseIsNewer;
                    }
                    else
                    {
                        // Adding 0.5 and casting to int rounds toward zero, so 2.6 days gives 3
                        // and -0.3 gives 0 (today); the count only goes negative below -0.5 days.
                        // The date is shown only within 31 days of the end.
                        int days = (int)((validTo.Value - DateTime.UtcNow).TotalDays + 0.5);
                        if (days <= 31)
                        {
                            string when;
                            if (days < 0)
                                when = Resources.expired;
                            else if (days == 0)
                                when = Resources.today;
                            else if (days == 1)
                                when = Resources.tomorrow;
                            else
                                when = "in " + days.ToString() + " days";

                            text = string.Format(Resources.subscriptionEndsInfo, validTo.Value.ToLocalTime().ToString("D"), when);
                        }
                    }
                }

                return text ?? Resources.licensePurchasedInfo;
            }
        }

        private class MonthlySubscriptionLicense : ActivatedKeyLicense
        {
            public override string Name => "Monthly Subscription";
        }

        private class PersonalLicenseKeyLicense : ActivatedKeyLicense
        {
            public override string Name => "Personal";
        }

        private class CommercialLicenseKeyLicense : ActivatedKeyLicense
        {
            public override string Name => "Commercial";
        }

        /// <summary>
        /// Unlike the base class, no fallback-date allowance applies: the license stops on the
        /// stored end date.
        /// </summary>
        private class ClassRoomLicense : ActivatedKeyLicense
        {
            public override string Name => "Classroom";

            public override string GetStateText(PackageLicense license)
            {
                string text = null;
                var validTo = license.SubscriptionValidTo;
                if (validTo.HasValue)
                {
                    text = string.Format(Resources.classroomLicenseState, validTo.Value.ToLocalTime().ToString("D"));
                }

                return text ?? Resources.licensePurchasedInfo;
            }

            /// <summary>
            /// With no stored end date an activated key stays enabled indefinitely; IsKeyActivated
            /// already returns false for an empty key, so no separate key check is needed.
            /// </summary>
            public override bool IsLicenseEnabled(PackageLicense license)
            {
                if (license.IsKeyActivated())
                {
                    var validTo = license.SubscriptionValidTo;
                    if (validTo.HasValue)
                        return validTo.Value >= DateTime.UtcNow;

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Same enabling rules as ClassRoomLicense, with its own status text resource.
        /// </summary>
        private class AcademicLicense : ActivatedKeyLicense
        {
            public override string Name => "Academic";

            public override string GetStateText(PackageLicense license)
            {
                string text = null;
                var validTo = license.SubscriptionValidTo;
                if (validTo.HasValue)
                {
                    text = string.Format(Resources.academicLicenseState, validTo.Value.ToLocalTime().ToString("D"));
                }

                return text ?? Resources.licensePurchasedInfo;
            }

            public override bool IsLicenseEnabled(PackageLicense license)
            {
                if (license.IsKeyActivated())
                {
                    var validTo = license.SubscriptionValidTo;
                    if (validTo.HasValue)
                        return validTo.Value >= DateTime.UtcNow;

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// CharToInt turns a key character into its character code so it can index _licenses, whose
        /// keys are written as char literals; BoolToInt lets LicenseState zero the code when the
        /// key is not activated.
        /// </summary>
        private readonly System.Func<string, bool> IsNonEmpty = str => str != null && str.Length != 0;
        private readonly System.Func<char, int> CharToInt = ch => ch;
        private readonly System.Func<bool, int> BoolToInt = b => b ? 1 : 0;

        /// <summary>
        /// ApiUrl serves direct requests and BuyUrl; OfflineApiUrl is the base for URLs built by
        /// the *OfflineUrl methods.
        /// </summary>
        private const string ApiUrl = "https://api.vendor.example/license/";
        internal const string OfflineApiUrl = "https://www.vendor.example/purchase/license/";

        /// <summary>
        /// Values sent in the "method" query parameter.
        /// </summary>
        internal struct ApiMethod
        {
            public const string QueryTrial = "query_trial";
            public const string ActivateKey = "activate_key";
            public const string Startup = "startup";
            public const string Register = "register_vs";
        }

        /// <summary>
        /// Trial length shared by CheckTrial, TrialValidTo and TrialDaysRemain.
        /// </summary>
        public const int TrialLicensePeriodDays = 30;

        private readonly PackageInfo package;
        public PackageInfo Package => package;
        /// <summary>
        /// Assigned in the constructor as lambdas over this instance, so each call reads the
        /// registry afresh.
        /// </summary>
        internal readonly System.Func<bool> IsKeyActivated;
        internal readonly System.Func<bool> LicenseEnabled;
        /// <summary>
        /// Takes the signed message bytes and the signature bytes.
        /// </summary>
        private readonly System.Func<byte[], byte[], bool> IsSignatureValid;

        /// <summary>
        /// Has signature evaluation failed?
        /// </summary>
        internal bool Reactivate { get; private set; }

        /// <summary>
        /// Set by CheckBlacklist after it has cleared a blacklisted key.
        /// </summary>
        internal bool KeyIsBlacklisted { get; private set; }

        /// <summary>
        /// Factories keyed by the character code of a key's last character; entry 0 is the trial,
        /// reached whenever no key is activated because LicenseState multiplies the code by 0.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.Func<ILicenseState>> _licenses = new System.Collections.Generic.Dictionary<int, System.Func<ILicenseState>>()
        {
            {
                //"Activated (Legacy Key)   - key activated, current
                '$',
                () => new ActivatedKeyLicense()
            },
            {
                //"Monthly Subscription     - active monthly subscription
                'M',
                () => new MonthlySubscriptionLicense()
            },
            {
                //"Personal                 - active perpetual (Personal) license
                'P',
                () => new PersonalLicenseKeyLicense()
            },
            {
                //"Commercial               - active commercial license
                'C',
                () => new CommercialLicenseKeyLicense()
            },
            {
                //"Classroom                - active classroom license
                'E',
                () => new ClassRoomLicense()
            },
            {
                //"Academic                 - active Academic / Student license"
                'S',
                () => new AcademicLicense()
            },
            {
                //"Online Web Trial         - not activated with a valid license key
                0,
                () => new TrialLicense()
            }
        };

        /// <summary>
        /// Sum of the character codes of the platform name and package GUID text, in uppercase hex,
        /// followed by '1'. Example: a sum of 2748 gives "ABC1". It is fixed per package and
        /// platform and prefixes every machine identifier and any SerialCode value migrated by
        /// OneTimeUpgrade.
        /// </summary>
        private string SerialFixedPart
        {
            get
            {
                return ((ulong)(package.PlatformName + package.PackageGuid.ToString()).Sum(ch => (long)ch)).ToString("X") + '1';
            }
        }

        private static RSAParameters PublicKey => PackageHelpers.PublicKey;

        /// <summary>
        /// Lazily yields two identifiers: one from user and environment values, then one from
        /// hardware IDs. Callers use Any, which stops at the first match, so the hardware query
        /// runs only when the first identifier fails to verify.
        /// </summary>
        private IEnumerable<string> MachineIds
        {
            get
            {
                yield return _MachineIdCleanup(PackageHelpers.md5base(
                    Environment.MachineName +
                    Environment.UserDomainName +
                    Environment.UserName +
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).GetHashCode().ToString("X") +
                    (Environment.Is64BitOperatingSystem ? "" : "32"))
                );

                // The hardware-based part is computed once per instance and cached in _machineId.
                if (_machineId == null)
                {
                    var ids =
                        PackageHelpers.md5base(MachineIdUtils.ProcessorId) +
                        PackageHelpers.md5base(MachineIdUtils.BaseBoardId) +
                        PackageHelpers.md5base(MachineIdUtils.HddId);

                    this._machineId = PackageHelpers.AdjustMachineId(ids);
                }

                yield return SerialFixedPart + _machineId;
            }
        }

        /// <summary>
        /// Removes '=' and '+' and then deletes characters until 48 remain, spreading the removed
        /// positions across the string. Example: 50 characters give targetlen 2; i=0 removes index
        /// 0 (49 left), i=1 removes index 1*49/2 = 24 (48 left). Inputs of 48 characters or fewer
        /// are not shortened, and an empty input yields null.
        /// </summary>
        string _MachineIdCleanup(string ids)
        {
            // remove useless characters
            if (string.IsNullOrEmpty(ids)) return null;

            var result = new StringBuilder(ids)
                .Replace("=", "")
                .Replace("+", "");

            // shorten
            int targetlen = result.Length - 48;
            // remove some static positions
            for (int i = 0; i < targetlen; i++)
            {
                int index = i * result.Length / targetlen % result.Length;
                result.Remove(index, 1);
            }

            return SerialFixedPart + result.ToString();
        }

        private string _machineId = null;
        /// <summary>
        /// Only the environment-based identifier; it goes into API queries and is the one checked
        /// against signatures in TryActivateLicenseKey and TryQueryTrial.
        /// </summary>
        public string MachineId => MachineIds.First();

        /// <summary>Active license.</summary>
        internal ILicenseState LicenseState
        {
            get
            {
                // Example: an activated key ending in 'P' selects Personal; one ending in an
                // unlisted character is mapped to '$' and selects the legacy license; any key that
                // is not activated gives 1 or 0 times the code = 0, the trial.
                var activeLicense = 0;

                var activeKey = LicenseKey;
                if (IsNonEmpty(activeKey))
                {
                    // Resolve key last char
                    var keyChar = activeKey[activeKey.Length - 1];

                    // it is not a known character, use fallback key (last is '$')
                    // possibly, in the future, new character flags will be added
                    keyChar = _licenses.ContainsKey(CharToInt(keyChar)) ? keyChar : '$';

                    // a particularly '$' key determines the "Legacy Activated" License, no matter of the subscription date, since nagging is not desired
                    activeLicense =
                        (BoolToInt(IsKeyActivated()) *
                        CharToInt(keyChar));
                }

                return _licenses[activeLicense]();
            }
        }

        /// <summary>
        /// Raw signature bytes, stored without the Protect wrapping used for the key and end date.
        /// </summary>
        private byte[] Key
        {
            get
            {
                using (var root = package.ProductRegistryRoot)
                {
                    return root.GetValue<byte[]>("Key");
                }
            }
            set
            {
                using (var root = package.ProductRegistryRoot)
                {
                    root.SetValue<byte[]>("Key", value);
                }
            }
        }

        /// <summary>
        /// Reads as an empty string when absent; setting null or empty deletes the value.
        /// </summary>
        internal string FallbackDate
        {
            get
            {
                using (var root = package.ProductRegistryRoot)
                {
                    return root.GetValue<string>("FallbackDate") ?? string.Empty;
                }
            }
            set
            {
                using (var root = package.ProductRegistryRoot)
                {
                    if (!string.IsNullOrEmpty(value))
                        root.SetValue<string>("FallbackDate", value);
                    else
                        root.DeleteValue("FallbackDate");
                }
            }
        }

        /// <summary>
        /// Stored as UTF-8 bytes wrapped by PackageHelpers.Protect, and null is returned if
        /// unwrapping fails. A value found as a plain string is returned through the setter, which
        /// rewrites it in protected form.
        /// </summary>
        internal string LicenseKey
        {
            get
            {
                using (var root = package.ProductRegistryRoot)
                {
                    var protectedData = root.GetValue<byte[]>("LicenseKey");
                    if (protectedData != null)
                    {
                        try
                        {
                            var data = PackageHelpers.Unprotect(protectedData);
                            return Encoding.UTF8.GetString(data);
                        }
                        catch
                        {
                            return null;
                        }
                    }
                    else
                    {
                        var data = root.GetValue<string>("LicenseKey");
                        if (data != null)
                            return LicenseKey = data;
                        else
                            return null;
                    }
                }
            }
            set
            {
                using (var root = package.ProductRegistryRoot)
                {
                    if (value != null)
                        root.SetValue<byte[]>("LicenseKey", PackageHelpers.Protect(Encoding.UTF8.GetBytes(value)));
                    else
                        root.DeleteValue("LicenseKey");
                }
            }
        }

        /// <summary>
        /// Stored as a protected 8-byte tick count and read back as UTC; a missing value and one
        /// that fails to unwrap or convert both give null.
        /// </summary>
        internal DateTime? SubscriptionValidTo
        {
            get
            {
                byte[] data;
                using (var root = package.ProductRegistryRoot)
                {
                    data = root.GetValue<byte[]>("SubscriptionTo");
                }

                if (data != null)
                {
                    try
                    {
                        var value = Renvilia.VisualStudio.Licensing.PackageHelpers.Unprotect(data);
                        return new DateTime(BitConverter.ToInt64(value, 0), DateTimeKind.Utc);
                    }
                    catch
                    {
                    }
                }

                return null;
            }
            set
            {
                using (var root = package.ProductRegistryRoot)
                {
                    if (value.HasValue)
                        root.SetValue<byte[]>("SubscriptionTo", Renvilia.VisualStudio.Licensing.PackageHelpers.Protect(BitConverter.GetBytes(value.Value.Ticks)));
                    else
                        root.DeleteValue("SubscriptionTo");
                }
            }
        }

        internal string LicenseStateText => LicenseState.GetStateText(this);

        public bool IsKeyActivatedHelper => IsKeyActivatedInternal(LicenseKey, FallbackDate);

        /// <summary>
        /// The signed message is licenseKey + machine identifier + fallback date in UTF-8, tried
        /// for each identifier from MachineIds. Because the fallback date is inside the message, a
        /// stored FallbackDate different from the signed one makes activation fail; an empty key or
        /// a missing Key gives false.
        /// </summary>
        internal bool IsKeyActivatedInternal(string licenseKey, string fallbackDateStr)
        {
            if (IsNonEmpty(licenseKey))
            {
                var key = Key;
                if (key == null || key.Length == 0)
                    return false;

                // normal license key activation
                if (MachineIds.Any(id => IsSignatureValid(Encoding.UTF8.GetBytes(licenseKey + id + fallbackDateStr), key)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An empty start or missing signature gives TrialNotQueried and an unparsable start gives
        /// TrialStartRegistryValueInvalid; otherwise CheckTrial decides. Each read goes to the
        /// registry and may compute hardware IDs.
        /// </summary>
        internal TrialState TrialLicenseState
        {
            get
            {
                DateTime TrialStartDate;
                byte[] Signature;
                using (var root = package.ProductRegistryRoot)
                {
                    var trialStr = root.GetValue<string>("TrialStart");

                    if (string.IsNullOrEmpty(trialStr))
                    {
                        return TrialState.TrialNotQueried;
                    }
                    else
                    {
                        if (!DateTime.TryParse(trialStr, out TrialStartDate))
                            return TrialState.TrialStartRegistryValueInvalid;

                        var value = root.GetValue<byte[]>("TrialSignature");
                        if (value == null || value.Length == 0)
                            return TrialState.TrialNotQueried;
                        else
                            Signature = value;
                    }
                }

                return CheckTrial(TrialStartDate, Signature);
            }
        }

        /// <summary>
        /// DateTime.MinValue when the value is missing or unparsable.
        /// </summary>
        internal DateTime TrialStartDate
        {
            get
            {
                string trialStr;
                using (var root = package.ProductRegistryRoot)
                {
                    trialStr = root.GetValue<string>("TrialStart");
                }

                DateTime value;
                if (trialStr != null && DateTime.TryParse(trialStr, out value))
                {
                    return value;
                }

                return DateTime.MinValue;
            }
        }

        internal DateTime TrialValidTo => TrialStartDate.AddDays(TrialLicensePeriodDays);

        /// <summary>
        /// Rounds the remaining days the same way as the subscription text; -1 when the trial is
        /// not Valid.
        /// </summary>
        internal int TrialDaysRemain
        {
            get
            {

                if (this.TrialLicenseState == TrialState.Valid)
                {
                    var trialStart = this.TrialStartDate;
                    var days = (int)((trialStart.AddDays(TrialLicensePeriodDays) - DateTime.UtcNow).TotalDays + 0.5);

                    if (days >= 60)
                    {
                        // our installer must forced update or "web check"
                        // we don't want to show more then 30 days to user if we show him welcome screan with webpage update
                        if (!(Package.PackageReleaseDate.AddDays(TrialLicensePeriodDays) > DateTime.UtcNow))
                        {
                            throw null;
                        }
                    }

                    return days;
                }

                return -1;
            }
        }

        /// <summary>
        /// Order matters: dateTimeCheck flags first, then a start more than one day in the future,
        /// then expiry, and only then the signature. Example: a start 12 hours ahead passes the
        /// future check; one 31 days back is TrialExpired. The signed message is the start date in
        /// "s" format plus a machine identifier, in ASCII, so it must match the text TryQueryTrial
        /// stored.
        /// </summary>
        private TrialState CheckTrial(DateTime TrialStartDate, byte[] Signature)
        {
            if (this.dateTimeCheck != CrackCheck.Nothing)
            {
                if (this.dateTimeCheck.HasFlag(CrackCheck.TimeShiftDetected))
                    return TrialState.TimeShiftHackDetected;

                if (this.dateTimeCheck.HasFlag(CrackCheck.InvalidTimeSpeed))
                    return TrialState.TimeSpeedHackDetected;
            }

            var now = DateTime.UtcNow;

            // if the date is set in the future already
            if (TrialStartDate.AddDays(-1) > now)
                return TrialState.TrialStartFromFuture;

            // trial expired
            if (TrialStartDate.AddDays(TrialLicensePeriodDays) < now)
                return TrialState.TrialExpired;

            // trial is valid for current machine:
            if (MachineIds.Any(id => IsSignatureValid(Encoding.ASCII.GetBytes(TrialStartDate.ToString("s") + id), Signature)))
            {
                return TrialState.Valid;
            }

            return TrialState.TrialSignatureRegistryValueInvalid;
        }

        /// <summary>
        /// Returns an empty string if reading the machine name throws.
        /// </summary>
        private string MachineNameSafe
        {
            get
            {
                try
                {
                    return Environment.MachineName;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Shell and registration values appended to every API query by ApiRequestUrl.
        /// </summary>
        class Shellproperties
        {
            public bool IsAcademic;
            public int SKUEdition;
            public int SubSKUEdition;
            public string UserName;
        }

        private Shellproperties _shellProperties = null;

        /// <summary>
        /// Cached after the first complete read; if any step throws, nothing is cached, so the next
        /// access tries again and ApiRequestUrl leaves out the sku and l parameters meanwhile.
        /// </summary>
        private Shellproperties ShellProperties
        {
            get
            {
                if (_shellProperties == null)
                {
                    try
                    {
                        IVsShell shell = VisualStudio.Shell.Services.IVsShell;
                        var props = new Shellproperties();
                        object value;

                        // VSSPROPID3.VSSPROPID_IsInProfessionalDevEnv
                        shell.GetProperty(-9035, out value);
                        if (value is bool)
                        {
                            props.IsAcademic = ((bool)value);
                        }

                        // VSSPROPID3.VSSPROPID_SKUEdition
                        shell.GetProperty(-9046, out value);
                        if (value is int)
                        {
                            props.SKUEdition = ((int)value);
                        }

                        // VSSPROPID3.VSSPROPID_SubSKUEdition
                        shell.GetProperty(-9047, out value);
                        if (value is int)
                        {
                            props.SubSKUEdition = ((int)value);
                        }

                        // Current user's registration name under the shell's local configuration
                        // key.
                        string key = @"HKEY_CURRENT_USER\" + Renvilia.VisualStudio.Shell.Registry.LocalRegConfig + @"\Registration";
                        props.UserName = Microsoft.Win32.Registry.GetValue(key, "UserName", null) as string;

                        _shellProperties = props;
                    }
                    catch
                    {
                    }
                }

                return _shellProperties;
            }
        }

        #region Trial and Activation
        /// <summary>
        /// apiUrl falls back to ApiUrl when null. The a parameter carries the activation flag and
        /// the trial state as an int, both read from the registry here. The user name is sent as
        /// lowercase hex of its UTF-8 bytes, so "Al" becomes "416c". args are name, value pairs:
        /// names are appended unencoded and values URL-encoded.
        /// </summary>
        internal string ApiRequestUrl(string method, string apiUrl, params string[] args)
        {
            string q = string.Format(
                "{0}?api=3.0&method={1}&machine_id={2}&platform={3}&product={4}&version={5}&machine={6}&a={7},{8}",
                apiUrl ?? ApiUrl,
                HttpUtility.UrlEncode(method),
                HttpUtility.UrlEncode(MachineId),
                HttpUtility.UrlEncode(package.PlatformName),
                package.PackageGuid.ToString("D"),
                HttpUtility.UrlEncode(package.PackageVersion),
                HttpUtility.UrlEncode(Environment.MachineName),
                IsKeyActivated() ? 1 : 0,
                (int)TrialLicenseState
                );

            var props = ShellProperties;
            if (props != null)
            {
                q += string.Format(
                        "&sku={0},{1},{2}&l={3}",
                        props.SKUEdition,
                        props.SubSKUEdition,
                        props.IsAcademic ? 1 : 0,
                        string.Join(string.Empty, Encoding.UTF8.GetBytes(props.UserName ?? string.Empty).Select(b => b.ToString("x2"))));
            }

            if (args != null)
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    q += "&" + args[i] + "=" + HttpUtility.UrlEncode(args[i + 1]);
                }
            }

            return q;
        }

        /// <summary>
        /// Up to three attempts with a one-second sleep after errors outside the listed types; a
        /// null return for 404 counts as success and is not retried. After three failures the last
        /// error is thrown.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private byte[] ApiRequest(string method, params string[] args)
        {
            Exception lastError = null;
            for (int tries = 3; tries > 0; tries--)
            {
                try
                {
                    return ApiRequestInternal(method, args);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }

                if (
                    lastError is UnauthorizedActivationException ||
                    lastError is SerializationException ||
                    lastError is ArgumentException ||
                    lastError is ExpiredException
                    )
                {
                    // immediate failure
                    break;
                }
                else
                {
                    // network failure obviously, wait a second and try again
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }

            throw lastError;
        }

        /// <summary>
        /// Returns the body for 200, null for 404 or for any other non-error status, and converts
        /// 401 into UnauthorizedActivationException. Other WebExceptions are rethrown from their
        /// own catch block, so the general catch below logs only non-web errors.
        /// </summary>
        private byte[] ApiRequestInternal(string method, params string[] args)
        {
            ExceptionUtils.LogEntry(false, "ApiRequest(\"" + method + "\")");

            string url = ApiRequestUrl(method, ApiUrl, args);

            try
            {
                try
                {
                    // Set TLS 1.2 for the actual request
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                catch
                {
                }

                WebRequest request = WebRequest.Create(url);
                request.Timeout = 15000;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (MemoryStream ms = new MemoryStream(128))
                        {
                            using (Stream s = response.GetResponseStream())
                            {
                                int c;
                                var buff = new byte[128];
                                while ((c = s.Read(buff, 0, buff.Length)) > 0)
                                {
                                    ms.Write(buff, 0, c);
                                }
                            }

                            return ms.ToArray();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    var errresponse = ex.Response as HttpWebResponse;
                    if (errresponse != null)
                    {
                        switch (errresponse.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                throw new UnauthorizedActivationException(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
                            case HttpStatusCode.NotFound:
                                return null;
                        }
                    }
                }

                throw;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogEntry(true, "ApiRequest(\"" + method + "\")\n" + ex.Message);
                throw;
            }

            return null;
        }

        /// <summary>
        /// Input longer than 64 characters is treated as Base64 license data pasted by the user,
        /// padded to a multiple of four (66 characters become 68). Such data is tried first as a
        /// trial reply and then as an activation reply for the key already stored; ExpiredException
        /// passes through, any other failure becomes ArgumentException. Shorter input, or input
        /// that does not decode, is sent to the server as a key.
        /// </summary>
        internal bool ProcessActivationKey(string key)
        {
            #region Process Simple License

            // handle key = base64 license data 
            byte[] licenseData = null;
            try
            {
                if (key != null && key.Length > 64) // pokud je < 64, nejde o base64 data
                {
                    var keylen = key.Length;

                    // fix Base64 padding
                    if ((keylen % 4) != 0)
                    {
                        keylen += 4 - (keylen % 4);
                    }

                    licenseData = Convert.FromBase64String(key.PadRight(keylen, '='));
                }
            }
            catch
            {
            }

            if (licenseData != null)
            {
                // serialized license data:

                try
                {
                    if (this.TryQueryTrial(licenseData))
                        return true;
                }
                catch
                {
                    // no need to log, not a trial
                }

                try
                {
                    // Checked against the stored LicenseKey, not against the input, because the
                    // input here is the reply itself; the key must already be stored, for example
                    // by a failed online attempt.
                    if (TryActivateLicenseKey(LicenseKey, licenseData))
                        return true;
                }
                catch (ExpiredException)
                {
                    throw;
                }
                catch
                {
                }

                throw new ArgumentException("Unrecognized Base64 input.");
            }

            #endregion

            #region Process "Legacy" License Key:

            // Cleared before the online attempt; OneTimeUpgrade sets it again on the next start if
            // the upgrade conditions still hold.
            Reactivate = false;
            string encoded = PackageHelpers.EncodeKey(key);

            try
            {
                licenseData = ApiRequest(ApiMethod.ActivateKey, "license_key", encoded, "data", BuildActivationData());
            }
            catch (Exception ex)
            {
                // If activation failed, just store the license key for future reactivation
                LicenseKey = key;
                ExceptionUtils.LogEntry(true, "ActivateLicenseKey\n" + ex.Message);
                throw;
            }

            return TryActivateLicenseKey(key, licenseData);

            #endregion
        }

        /// <summary>Builds additional data for activation request.</summary>
        private string BuildActivationData()
        {
            // Machine name, domain, opted-in e-mail and user name, sent encrypted as Base64 when
            // PackageHelpers can encrypt them.
            var telemetry = VisualStudio.Shell.Services.Telemetry as ITelemetryShell;
            var data = string.Format(
                "m={0}&d={1}&e={2}&u={3}",
                HttpUtility.UrlEncode(MachineNameSafe),
                HttpUtility.UrlEncode(Environment.UserDomainName),
                HttpUtility.UrlEncode(telemetry?.EmailOpt ?? ""),
                HttpUtility.UrlEncode(Environment.UserName)
                );

            try
            {
                return PackageHelpers.EncryptToBase64(Encoding.UTF8.GetBytes(data));
            }
            catch
            {
                // the license server may not accept unencrypted request, that should not happen,
                // but we want to report the error
                return data;
            }
        }

        /// <summary>
        /// Handles both reply formats. Empty or null input gives false; a non-JSON reply that
        /// verifies no entry and contains "&lt;html" throws SerializationException.
        /// </summary>
        bool TryActivateLicenseKey(string key, byte[] result)
        {
            if (result == null || result.Length == 0)
                return false;

            string jsonstring;
            try
            {
                jsonstring = Encoding.UTF8.GetString(result);
            }
            catch
            {
                jsonstring = string.Empty;
            }

            if (jsonstring != null && jsonstring.IndexOf("expiration") >= 0)
            {
                // "standard" JSON activation:
                var json = System.Text.Json.JsonSerializer.Deserialize<LicenseData>(jsonstring);
                // Key must be written before the check because IsKeyActivatedInternal reads it
                // from the registry; if the check fails, the key and signature stay stored while
                // the end date and fallback date are left unchanged.
                LicenseKey = key;
                Key = Convert.FromBase64String(json.Signature);

                // double-check the license key:
                if (IsKeyActivatedInternal(key, json.FallbackDate))
                {
                    SubscriptionValidTo = DateTime.Parse(json.Expiration);
                    FallbackDate = json.FallbackDate;
                    return true;
                }

                return false;
            }

            // serialized activation:
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            formatter.Binder = new LicenseDataBinder();
            var data = new MemoryStream(result);
            DateTime maxExpiration = DateTime.MinValue;
            bool valid = false;

            // check all signatures
            while (data.Position < data.Length)
            {
                var product_guid = new Guid((string)formatter.Deserialize(data));
                var expiration = (DateTime)formatter.Deserialize(data);
                var signature = (byte[])formatter.Deserialize(data);

                // check signature
                if (IsSignatureValid(Encoding.ASCII.GetBytes(key + MachineId), signature) && product_guid == package.PackageGuid)
                {
                    // The latest expiration among valid entries is kept while Key ends up as the
                    // last valid signature.
                    if (expiration > maxExpiration) maxExpiration = expiration;

                    // store the last valid signature
                    LicenseKey = key;
                    Key = signature;
                    SubscriptionValidTo = maxExpiration;
                    valid = true;
                    // continue, the license key can be extended
                }
            }

            if (!valid)
            {
                if (jsonstring != null && jsonstring.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new SerializationException("Probably VPN altering the connection.");
                }
            }

            return valid;
        }

        internal string ActivateLicenseKeyOfflineUrl(string licenseKey)
        {
            var encoded = PackageHelpers.EncodeKey(licenseKey);
            return ApiRequestUrl(ApiMethod.ActivateKey, OfflineApiUrl, "license_key", encoded);
        }

        /// <summary>
        /// False when the server answers 404.
        /// </summary>
        internal bool QueryTrial()
        {
            var data = ApiRequest(ApiMethod.QueryTrial);

            return TryQueryTrial(data);
        }

        /// <summary>
        /// Reads one date and one signature; the signature covers the date in "s" format plus
        /// MachineId. An invalid signature throws instead of returning false. The stored "s" text
        /// parses back to the same value, so CheckTrial rebuilds the same message from it.
        /// </summary>
        private bool TryQueryTrial(byte[] result)
        {
            if (result == null) return false;

            // unserialize
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            formatter.Binder = new LicenseDataBinder();
            var data = new MemoryStream(result);
            var date = (DateTime)formatter.Deserialize(data);
            var signature = (byte[])formatter.Deserialize(data);

            // check signature
            if (IsSignatureValid(Encoding.ASCII.GetBytes(date.ToString("s") + MachineId), signature))
            {
                // save to registry
                using (var root = package.ProductRegistryRoot)
                {
                    root.SetValue<string>("TrialStart", date.ToString("s"));
                    root.SetValue<byte[]>("TrialSignature", signature);
                }

                return true;
            }
            else
            {
                throw new InvalidOperationException(Resources.trialInvalidSignature);
            }
        }

        internal string QueryTrialOfflineUrl()
        {
            return ApiRequestUrl(ApiMethod.QueryTrial, OfflineApiUrl);
        }

        /// <summary>
        /// Returns true whenever the request does not throw; agree and subscribe are sent as "True"
        /// or "False", and the e-mail goes through PackageHelpers.EncodeKey.
        /// </summary>
        internal bool ProcessRegistration(bool agree, bool subscribe, string email)
        {
            try
            {
                ApiRequest(ApiMethod.Register, "mail", PackageHelpers.EncodeKey(email), "agree", agree.ToString(), "subscribe", subscribe.ToString());
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogEntry(true, "ProcessRegistration\n" + ex.Message);
                throw;
            }

            return true;
        }



        internal string BuyUrl
        {
            get
            {
                // Falls back to the machine identifier when no key is stored.
                string serial = PackageHelpers.EncodeKey(LicenseKey ?? MachineId);
                string trialcode = PackageHelpers.EncodeKey(this.MachineId);

                return string.Format(
                "{0}product.aspx?buy={1}&serial={2}&platform={3}&trialcode={4}",
                ApiUrl,
                HttpUtility.UrlEncode(Package.PackageGuid.ToString()),
                HttpUtility.UrlEncode(serial),
                HttpUtility.UrlEncode(Package.PlatformName),
                HttpUtility.UrlEncode(trialcode)
                );
            }
        }

        #endregion

        /// <summary>
        /// Starts two timers and ignores any error in setting them up. The first fires once after
        /// ten minutes and sends the startup call; a 401 reply clears the stored key and shows the
        /// server's message, and other failures are ignored.
        /// </summary>
        void MonitorPackageLoad()
        {
            try
            {
                // heart beat, check the license state 10 minutes after load
                new System.Threading.Timer(_ =>
                {
                    try
                    {
                        ApiRequest(ApiMethod.Startup, "license_key", PackageHelpers.EncodeKey(LicenseKey), "data", BuildActivationData());
                    }
                    catch (UnauthorizedActivationException ex)
                    {
                        // the resource is not activated
                        LicenseKey = null;

                        // show license dialog
                        Renvilia.LicensePackage.UI.AboutDialogController.Instance.ShowError(Package, ex.Response);
                    }
                    catch
                    {
                        // network failure
                    }
                }, null, TimeSpan.FromMinutes(10), System.Threading.Timeout.InfiniteTimeSpan);

                var types = new[] {
                        typeof(PackageLicense), // our assembly, maybe replaced by an older version
                        typeof(object), // microsoft core
                        typeof(global::PHP.VisualStudio.Language.Immutable.ILicensingService), // maybe we are faster then our language service that is usually loaded and we are in the same directory
                        typeof(EnvDTE.DTE), // visual studio itself, definetly loaded
                    };

                // Incremented before each use, so the first tick checks typeof(object) and then
                // the list repeats in order.
                int type_index = 0;

                // First tick after 240 seconds, then every 135 seconds; TimeShiftDetected is set
                // when an assembly file's last write time is more than one day ahead of the
                // current UTC time.
                new System.Threading.Timer(_ =>
                {
                    try
                    {
                        var utcNow = DateTime.UtcNow;
                        type_index = (type_index + 1) % types.Length;

                        var type = types[type_index];

                        // check last write time
                        dateTimeCheck |= File.GetLastWriteTimeUtc(type.Assembly.Location) > utcNow.AddDays(1) ? CrackCheck.TimeShiftDetected : CrackCheck.Nothing;
                    }
                    catch
                    {
                    }

                }, null, TimeSpan.FromSeconds(240), TimeSpan.FromSeconds(135));
            }
            catch
            {
            }
        }

        #region Checking: CrackAttempt

        CrackCheck dateTimeCheck = CrackCheck.Nothing;

        #endregion

        #region Private Helper Functions

        /// <summary>
        /// Overwritten in the constructor with the current trial state.
        /// </summary>
        private TrialState lastTrialState = TrialState.Valid;

        /// <summary>
        /// Constructs <see cref="PackageLicense"/>
        /// </summary>
        public PackageLicense(PackageInfo package)
        {
            if (package == null)
                throw new ArgumentNullException("package");

            // These lambdas capture this and run only when called, so assigning them before the
            // package field is harmless.
            this.LicenseEnabled = () => LicenseState.IsLicenseEnabled(this);
            this.IsKeyActivated = () => IsKeyActivatedInternal(this.LicenseKey, this.FallbackDate);
            this.IsSignatureValid = PackageHelpers.IsSignatureValid;

            this.package = package;
            // Needs the package for registry access. Seeding with the current state means an
            // already-invalid trial raises no expiry notification on the first check.
            this.lastTrialState = TrialLicenseState;

            CheckBlacklist();
            OneTimeUpgrade();
            MonitorPackageLoad();
        }

        /// <summary>
        /// Only an activated key is tested; a match clears LicenseKey, logs the message and sets
        /// KeyIsBlacklisted.
        /// </summary>
        void CheckBlacklist()
        {
            var blacklist = Package.BlacklistProvider;
            if (blacklist != null && this.IsKeyActivated() && blacklist.IsKeyBlacklisted(this.LicenseKey))
            {
                this.LicenseKey = null;
                ExceptionUtils.LogEntry(false, Resources.keyBlacklistedMessage);
                KeyIsBlacklisted = true;
            }
        }

        /// <summary>
        /// For a non-activated install with no stored key, a "SerialCode" value becomes LicenseKey
        /// with SerialFixedPart prepended and is then deleted, and an existing "Key" value sets
        /// Reactivate. An activated install without a stored end date also sets Reactivate.
        /// </summary>
        void OneTimeUpgrade()
        {
            if (!IsKeyActivated())
            {
                // check if registry key exists
                if (this.LicenseKey == null)
                {
                    using (var root = package.ProductRegistryRoot)
                    {
                        var serialCode = root.GetValue<string>("SerialCode");
                        if (serialCode != null)
                        {
                            this.LicenseKey = SerialFixedPart + serialCode;
                            root.DeleteValue("SerialCode");
                        }

                        // Check old value
                        byte[] data;
                        if (root.TryGetValue<byte[]>("Key", out data))
                        {
                            // >VSE 2.0d9 - Existing license, try go check signature validity and upgrade
                            Reactivate = true;
                        }
                    }
                }
            }
            else if (!this.SubscriptionValidTo.HasValue)
            {
                // >VSE 2.0d14 - Upgraded from limited license, try upgrade
                Reactivate = true;
            }
        }

        #endregion
    }
}
