using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas.Persistence
{
	/// <summary>
	/// Sorted, prefix-compressed string pool. Strings are added first, then written once; after
	/// that the table is frozen.
	/// </summary>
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
			// Ids are placeholders until Write assigns sorted positions.
			_mapStringToID[s] = 0;
		}

		internal void Read(Func<string> readString, Func<int> readInt)
		{
			int num = readInt();
			_sortedStrings = new List<string>(num);
			for (int i = 0; i < num; i++)
			{
				int num2 = readInt();
				string text = readString();
				// Each entry stores the length shared with the previous string plus its own
				// suffix, e.g. "table","tbody" is written as (0,"table"),(1,"body").
				if (num2 > 0)
				{
					text = _sortedStrings[i - 1].Substring(0, num2) + text;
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
			// Sorting makes neighbours share long prefixes, and the sorted position becomes the
			// string's id.
			_sortedStrings.Sort();
			for (int i = 0; i < _sortedStrings.Count; i++)
			{
				string text = _sortedStrings[i];
				_mapStringToID[text] = i;
			}
			writeInt(_sortedStrings.Count);
			for (int j = 0; j < _sortedStrings.Count; j++)
			{
				string s = _sortedStrings[j];
				int num = 0;
				if (j != 0)
				{
					string s2 = _sortedStrings[j - 1];
					num = GetMatchingPrefixLen(s2, s);
				}
				writeInt(num);
				string s3 = s.Substring(num);
				writeString(s3);
			}
		}

		private int GetMatchingPrefixLen(string s1, string s2)
		{
			int num = 0;
			int num2 = Math.Min(s1.Length, s2.Length);
			while (num < num2)
			{
				if (s1[num] != s2[num])
				{
					break;
				}
				num++;
			}
			return num;
		}

		internal string GetString(int id)
		{
			return _sortedStrings[id];
		}

		internal int GetID(string s)
		{
			return _mapStringToID[s];
		}
	}
}
