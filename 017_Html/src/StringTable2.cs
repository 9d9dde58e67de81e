/*
 * Builds a sorted, front-coded string table. Add collects distinct strings; Encode sorts them,
 * numbers them by sorted position and writes each as a shared-prefix length plus a suffix; Decode
 * rebuilds the list from that stream. After either Encode or Decode the table is fixed and Add
 * throws. GetIndex uses the numbers assigned by Encode, while Decode fills only the list that
 * GetString reads.
 */
using System;
using System.Collections.Generic;

internal sealed class StringTable2
{
    private IDictionary<string, int> m_indices;

    private List<string> m_strings;

    internal StringTable2()
    {
        m_indices = new Dictionary<string, int>();
        m_strings = null;
    }

    internal void Add(string value)
    {
        if (m_strings != null)
        {
            throw new InvalidOperationException();
        }

        // The keys act as a set, so duplicates collapse. The value is a placeholder until Encode
        // assigns the sorted index.
        m_indices[value] = 0;
    }

    internal void Decode(Func<string> readString, Func<int> readInt)
    {
        int count = readInt();
        m_strings = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            int prefixLength = readInt();
            string text = readString();
            if (prefixLength > 0)
            {
                // Each entry extends the previous one, so entries must be decoded in order and the
                // first must have prefix 0.
                string previous = m_strings[i - 1];
                text = previous.Substring(0, prefixLength) + text;
            }

            m_strings.Add(text);
        }
    }

    internal void Encode(Action<string> writeString, Action<int> writeInt)
    {
        if (m_strings != null)
        {
            throw new InvalidOperationException();
        }

        m_strings = new List<string>(m_indices.Count);
        foreach (string key in m_indices.Keys)
        {
            m_strings.Add(key);
        }

        m_strings.Sort();

        for (int i = 0; i < m_strings.Count; i++)
        {
            string text = m_strings[i];
            m_indices[text] = i;
        }

        writeInt(m_strings.Count);

        for (int i = 0; i < m_strings.Count; i++)
        {
            string text = m_strings[i];
            int prefixLength = 0;
            if (i != 0)
            {
                string previous = m_strings[i - 1];
                // For example, the sorted strings "table", "tbody", "td" are written as (0,
                // "table"), (1, "body"), (1, "d").
                prefixLength = GetCommonPrefixLength(previous, text);
            }

            writeInt(prefixLength);
            string suffix = text.Substring(prefixLength);
            writeString(suffix);
        }
    }

    private int GetCommonPrefixLength(string first, string second)
    {
        int length = 0;
        for (int max = Math.Min(first.Length, second.Length); length < max && first[length] == second[length]; length++)
        {
        }

        return length;
    }

    internal string GetString(int index)
    {
        return m_strings[index];
    }

    internal int GetIndex(string value)
    {
        return m_indices[value];
    }
}
