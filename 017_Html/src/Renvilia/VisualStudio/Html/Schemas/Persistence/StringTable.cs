/*
 * Collects distinct strings, then writes them sorted with front coding: each entry is the length
 * it shares with the previous string, plus the rest. Write gives each string an ID equal to its
 * sorted position, and Read rebuilds the sorted list from such a stream. After either call,
 * AddString and Write throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas.Persistence
{
	internal class StringTable
	{
		private IDictionary<string, int> _mapStringToID;

		private List<string> _sortedStrings;

		internal StringTable()
		{
			_mapStringToID = new Dictionary<string, int>();
			_sortedStrings = null;
		}

		internal void AddString(string s)
		{
			if (_sortedStrings != null)
			{
				throw new InvalidOperationException();
			}
			// Duplicates collapse to one key; the real ID is assigned later by Write.
			_mapStringToID[s] = 0;
		}

		internal void Read(Func<string> readString, Func<int> readInt)
		{
			int count = readInt();
			_sortedStrings = new List<string>(count);
			for (int i = 0; i < count; i++)
			{
				int prefixLength = readInt();
				string text = readString();
				if (prefixLength > 0)
				{
					// Rebuilds each string from the previous one: after "abc", a prefix of 2 and
					// "d" give "abd".
					text = _sortedStrings[i - 1].Substring(0, prefixLength) + text;
				}
				_sortedStrings.Add(text);
			}
		}

		internal void Write(Action<string> writeString, Action<int> writeInt)
		{
			if (_sortedStrings != null)
			{
				throw new InvalidOperationException();
			}
			_sortedStrings = new List<string>(_mapStringToID.Count);
			foreach (string key in _mapStringToID.Keys)
			{
				_sortedStrings.Add(key);
			}
			_sortedStrings.Sort();
			for (int i = 0; i < _sortedStrings.Count; i++)
			{
				string text = _sortedStrings[i];
				_mapStringToID[text] = i;
			}
			// For "abc", "abd" and "b" the stream is 3, then (0, "abc"), (2, "d"), (0, "b").
			writeInt(_sortedStrings.Count);
			for (int j = 0; j < _sortedStrings.Count; j++)
			{
				string s = _sortedStrings[j];
				int prefixLength = 0;
				if (j != 0)
				{
					string previous = _sortedStrings[j - 1];
					prefixLength = GetMatchingPrefixLen(previous, s);
				}
				writeInt(prefixLength);
				string suffix = s.Substring(prefixLength);
				writeString(suffix);
			}
		}

		private int GetMatchingPrefixLen(string s1, string s2)
		{
			int length = 0;
			int maxLength = Math.Min(s1.Length, s2.Length);
			while (length < maxLength)
			{
				if (s1[length] != s2[length])
				{
					break;
				}
				length++;
			}
			return length;
		}

		/// <summary>
		/// Valid after Read or Write, since id is the index in the sorted list.
		/// </summary>
		internal string GetString(int id)
		{
			return _sortedStrings[id];
		}

		/// <summary>
		/// IDs are assigned only by Write. Before it every added string maps to 0, and a string
		/// never added is not found.
		/// </summary>
		internal int GetID(string s)
		{
			return _mapStringToID[s];
		}
	}
}
