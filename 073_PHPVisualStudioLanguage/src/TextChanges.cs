using System;
using System.Collections.Generic;
using Renvilia.VisualStudio;

namespace PHP.VisualStudio.Language
{
	/// <summary>
	/// Diffs two texts and produces list of changes in original and new source code text.
	/// </summary>
	internal class TextChanges
	{
		#region Public

		/// <summary>
		/// Appends edits to changes in ascending Position order. Positions and lengths refer to
		/// oldText only. Null texts throw. Two equal texts add nothing.
		/// </summary>
		public static void BuildChangeList(String oldText, String newText, IList<TextChange> changes)
		{
			Int32 oldIndex = 0;
			Int32 newIndex = 0;
			Boolean found;

			// Each round skips the common run, then emits one chunk edit. Every true return has
			// advanced at least one index, so the loop ends.
			do
			{
				// For example, with old "a b" and new "a  c", this stops at index 2 on both sides:
				// 'b' against ' '.
				Advance(oldText, ref oldIndex, newText, ref newIndex);
				found = NextChange(oldText, ref oldIndex, newText, ref newIndex, changes);
			} while (found);
		}

		#endregion

		#region Private

		/// <summary>
		/// Moves index positions while the strings are the same.
		/// </summary>
		/// <param name="str1">First string to compare.</param>
		/// <param name="pos1">Index of compared character at first string.</param>
		/// <param name="str2">Second string to compare.</param>
		/// <param name="pos2">Index of compared character at second string.</param>
		/// <returns>Number of equal characters that were skipped.</returns>
		private static Int32 Advance(String str1, ref Int32 pos1, String str2, ref Int32 pos2)
		{
			Int32 count = 0;
			//checks if the strings are different
			while (pos1 < str1.Length && pos2 < str2.Length && str1[pos1] == str2[pos2])
			{
				++pos1;
				++pos2;
				++count;
			}
			return count;
		}

		/// <summary>
		/// Finds the next text change between the original text and the new text.
		/// </summary>
		/// <param name="oldText">Original text.</param>
		/// <param name="oldIndex">Index of compared character in original text.</param>
		/// <param name="newText">New text.</param>
		/// <param name="newIndex">Index of compared character in new text.</param>
		/// <param name="changes">List of changes to update.</param>
		/// <returns>TRUE if the new text change was added to the list, FALSE otherwise.</returns>
		private static Boolean NextChange(String oldText, ref Int32 oldIndex, String newText, ref Int32 newIndex, IList<TextChange> changes)
		{
			// Both texts are exhausted, so there is nothing left to compare.
			if (oldIndex >= oldText.Length && newIndex >= newText.Length)
			{
				return false;
			}
			else if (oldIndex >= oldText.Length)
			{
				// Only the new text has a tail left, so it is inserted at the end of the old text.
				AddChange(new TextChange(oldText.Length, 0, newText.Substring(newIndex)), changes);
				return false;
			}
			else if (newIndex >= newText.Length)
			{
				// Only the old text has a tail left, so it is deleted.
				AddChange(new TextChange(oldIndex, oldText.Length - oldIndex, String.Empty), changes);
				return false;
			}

			Int32 start1 = oldIndex;
			Int32 start2 = newIndex;

			//First Pass: Whitespaces
			while (oldIndex < oldText.Length && Char.IsWhiteSpace(oldText[oldIndex])) { ++oldIndex; }
			while (newIndex < newText.Length && Char.IsWhiteSpace(newText[newIndex])) { ++newIndex; }

			if (oldIndex > start1 || newIndex > start2)
			{
				AddChange(oldText, start1, oldIndex - start1, newText, start2, newIndex - start2, changes);
				return true;
			}

			//Second Pass: Alphanumeric characters
			while (oldIndex < oldText.Length && Char.IsLetterOrDigit(oldText[oldIndex])) { ++oldIndex; }
			while (newIndex < newText.Length && Char.IsLetterOrDigit(newText[newIndex])) { ++newIndex; }

			if (oldIndex > start1 || newIndex > start2)
			{
				AddChange(oldText, start1, oldIndex - start1, newText, start2, newIndex - start2, changes);
				return true;
			}

			//Third Pass: Other characters
			while (oldIndex < oldText.Length && !Char.IsWhiteSpace(oldText[oldIndex]) && !Char.IsLetterOrDigit(oldText[oldIndex])) { ++oldIndex; }
			while (newIndex < newText.Length && !Char.IsWhiteSpace(newText[newIndex]) && !Char.IsLetterOrDigit(newText[newIndex])) { ++newIndex; }

			AddChange(oldText, start1, oldIndex - start1, newText, start2, newIndex - start2, changes);
			return true;
		}

		/// <summary>
		/// Adds text change.
		/// </summary>
		private static void AddChange(String oldText, Int32 oldChunkStart, Int32 oldChunkLength, String newText, Int32 newChunkStart, Int32 newChunkLength, IList<TextChange> changes)
		{
			var text = oldText.Substring(oldChunkStart, oldChunkLength);
			var newtext = newText.Substring(newChunkStart, newChunkLength);

			// Ordinal comparison drops chunk pairs that match exactly, so no empty edits are
			// emitted.
			if (String.Compare(text, newtext, StringComparison.Ordinal) != 0)
			{
				AddChange(new TextChange(oldChunkStart, text.Length, newtext), changes);
			}
		}

		/// <summary>
		/// Merges an edit into the previous one when it starts exactly where the previous one's old
		/// span ends and both are deletions, or both insert text. A deletion next to an insertion
		/// stays as two separate entries.
		/// </summary>
		private static void AddChange(TextChange change, IList<TextChange> changes)
		{
			if (changes.Count > 0)
			{
				TextChange last = changes[changes.Count - 1];

				if (change.Position == last.Position + last.Length)
				{
					//[],[] -> [] new data is removed
					if (last.NewText.Length == 0 && change.NewText.Length == 0)
					{
						// Two adjacent deletions become one longer deletion.
						last.Length += change.Length;
						return;
					}

					//[a],[a] -> [a], new data is added
					if (last.NewText.Length > 0 && change.NewText.Length > 0)
					{
						// Two adjacent replacements join their old spans and concatenate their new
						// texts.
						last.Length += change.Length;
						last.NewText += change.NewText;
						return;
					}
				}
			}

			changes.Add(change);
		}

		#endregion
	}
}
