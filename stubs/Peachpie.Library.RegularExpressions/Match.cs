// Stand-in: the PCRE regular expression library, which no registry serves; it works on .NET's regular expressions.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Peachpie.Library.RegularExpressions
{
    /// <summary>
    /// A captured substring of the input.
    /// </summary>
    public class Capture
    {
        internal Capture(System.Text.RegularExpressions.Capture capture)
        {
            Index = capture.Index;
            Length = capture.Length;
            Value = capture.Value;
        }

        /// <summary>Position of the substring in the input.</summary>
        public int Index { get; }

        public int Length { get; }

        public string Value { get; }
    }

    /// <summary>
    /// A group of the pattern within one match, with its captures.
    /// </summary>
    public class Group : Capture
    {
        internal Group(System.Text.RegularExpressions.Regex regex, System.Text.RegularExpressions.Group group, int id)
            : base(group)
        {
            Id = id;
            Name = regex.GroupNameFromNumber(id);
            IsNamedGroup = Name != id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Captures = group.Captures.Cast<System.Text.RegularExpressions.Capture>().Select(c => new Capture(c)).ToArray();
        }

        /// <summary>Number of the group.</summary>
        public int Id { get; }

        /// <summary>Name of the group; its number when the group has no name.</summary>
        public string Name { get; }

        /// <summary>Whether the pattern names the group (<c>(?&lt;name&gt;...)</c>).</summary>
        public bool IsNamedGroup { get; }

        /// <summary>Every capture of the group, the last one being the group's value.</summary>
        public IReadOnlyList<Capture> Captures { get; }
    }

    /// <summary>
    /// One match of the pattern.
    /// </summary>
    public class Match : Group
    {
        internal Match(System.Text.RegularExpressions.Regex regex, System.Text.RegularExpressions.Match match)
            : base(regex, match, 0)
        {
            var numbers = regex.GetGroupNumbers();
            PcreGroups = new PcreGroupCollection(numbers.Select(n => new Group(regex, match.Groups[n], n)).ToArray());
        }

        /// <summary>The groups of the match, the whole match being group 0.</summary>
        public PcreGroupCollection PcreGroups { get; }
    }

    /// <summary>
    /// The groups of a <see cref="Match"/> in the order of their numbers.
    /// </summary>
    public sealed class PcreGroupCollection : IReadOnlyList<Group>
    {
        readonly Group[] _groups;

        internal PcreGroupCollection(Group[] groups)
        {
            _groups = groups;
        }

        public Group this[int index] => _groups[index];

        public int Count => _groups.Length;

        public IEnumerator<Group> GetEnumerator() => ((IEnumerable<Group>)_groups).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _groups.GetEnumerator();
    }

    /// <summary>
    /// The matches of a pattern in an input.
    /// </summary>
    public sealed class MatchCollection : IReadOnlyList<Match>
    {
        readonly Match[] _matches;

        internal MatchCollection(System.Text.RegularExpressions.Regex regex, System.Text.RegularExpressions.MatchCollection matches)
        {
            _matches = matches.Cast<System.Text.RegularExpressions.Match>().Select(m => new Match(regex, m)).ToArray();
        }

        public Match this[int index] => _matches[index];

        public int Count => _matches.Length;

        public IEnumerator<Match> GetEnumerator() => ((IEnumerable<Match>)_matches).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _matches.GetEnumerator();
    }
}
