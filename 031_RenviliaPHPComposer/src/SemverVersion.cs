using System;
using System.Text.RegularExpressions;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// A released version of a package: <c>[v]major[.minor[.patch[.build]]][-suffix]</c>, as Composer
    /// writes tags. Versions compare by their numbers, and a pre-release (a suffix such as
    /// <c>-beta1</c> or <c>RC2</c>) comes before the release it precedes. Branch names
    /// (<c>dev-main</c>, <c>2.x-dev</c>) are not versions here.
    /// </summary>
    public sealed class SemverVersion : IComparable<SemverVersion>
    {
        static readonly Regex s_pattern = new Regex(@"^v?(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.(\d+))?(?:[-.]?((?:alpha|beta|a|b|rc|RC|patch|pl|p)[.-]?\d*))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        readonly string _text;
        readonly int[] _numbers;

        SemverVersion(string text, int[] numbers, string suffix)
        {
            _text = text;
            _numbers = numbers;
            Suffix = suffix;
        }

        /// <summary>The pre-release or patch suffix, or an empty string.</summary>
        public string Suffix { get; }

        public bool IsPrerelease => Suffix.Length != 0 && !Suffix.StartsWith("p", StringComparison.OrdinalIgnoreCase);

        public static bool TryParse(string text, out SemverVersion version)
        {
            version = null;
            var match = text == null ? null : s_pattern.Match(text.Trim());
            if (match == null || !match.Success)
            {
                return false;
            }

            var numbers = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (match.Groups[i + 1].Success && !int.TryParse(match.Groups[i + 1].Value, out numbers[i]))
                {
                    return false;
                }
            }
            version = new SemverVersion(text.Trim(), numbers, match.Groups[5].Value);
            return true;
        }

        public int CompareTo(SemverVersion other)
        {
            if (other == null) return 1;
            for (int i = 0; i < _numbers.Length; i++)
            {
                var c = _numbers[i].CompareTo(other._numbers[i]);
                if (c != 0) return c;
            }
            // a release after its pre-releases, a patch release after the release
            if (IsPrerelease != other.IsPrerelease) return IsPrerelease ? -1 : 1;
            if ((Suffix.Length == 0) != (other.Suffix.Length == 0)) return Suffix.Length == 0 ? -1 : 1;
            return string.Compare(Suffix, other.Suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The version as the repository wrote it, which Composer accepts back.</summary>
        public override string ToString() => _text;
    }
}
