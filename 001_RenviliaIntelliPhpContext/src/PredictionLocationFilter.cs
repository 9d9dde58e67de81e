extern alias original_tokens;

using System;
using System.Linq;
using Tokens = original_tokens::Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.IntelliPhp.Context
{
	/// <summary>
	/// Checks for the context cursor location
	/// </summary>
	public class PredictionLocationFilter
	{
		private static readonly char[] OpenBraces = new char[] { '(', '{', '[' };
		private static readonly char[] CloseBraces = new char[] { ')', '}', ']' };

		/// <summary>
		/// Checks if the cursor is currently in the middle of the line and not after a '{' and line contains non-whitespace characters after it.
		/// </summary>
		public static bool IsCursorInMiddleOfLineOutsideBraces(ReadOnlySpan<char> currentLine, ReadOnlySpan<char> linePrefix)
		{
			// linePrefix = line until the position where the prediction was inserted
			// currentLine = whole current line
			return currentLine.StartsWith(linePrefix) &&
			       // case "<?php \n\t $variableName \t   $variableName = 1;\n";
			       !FollowsOnlyWhitespaces(currentLine, linePrefix) &&
			       !currentLine.SequenceEqual(linePrefix) && !AreBracesMatching(currentLine, linePrefix);
		}

		private static bool AreBracesMatching(ReadOnlySpan<char> currentLine, ReadOnlySpan<char> linePrefix)
		{
			char? firstNonspaceCharacter = FindFirstNonSpaceCharacter(currentLine, linePrefix);
			char? closestOpeningBrace = FindNearestBraceBeforePosition(linePrefix);

			return closestOpeningBrace != null && firstNonspaceCharacter != null
				&& Array.IndexOf(CloseBraces, firstNonspaceCharacter) == Array.IndexOf(OpenBraces, closestOpeningBrace);
		}

		/// <summary>
		/// Gets brace symbol.
		/// </summary>
		/// <returns>Null if there is none</returns>
		static char? FindFirstNonSpaceCharacter(ReadOnlySpan<char> lineContent, ReadOnlySpan<char> prefix)
		{
			// Only ' ' is skipped here, unlike FollowsOnlyWhitespaces which accepts any
			// whitespace; a tab ends the search.
			for (var i = prefix.Length; i < lineContent.Length; i++)
			{
				// note: We assume \r won't be present
				if (lineContent[i] != ' ')
				{
					if (!CloseBraces.Contains(lineContent[i])) {
						return null;
					}
					return lineContent[i];
				}
			}

			return null;
		}

		private static bool FollowsOnlyWhitespaces(ReadOnlySpan<char> lineContent, ReadOnlySpan<char> prefix)
		{
			for (var i = prefix.Length; i < lineContent.Length; i++)
			{
				// note: We assume \r won't be present
				if (!char.IsWhiteSpace(lineContent[i])) { return false; }
			}

			return true;
		}

		private static char? FindNearestBraceBeforePosition(ReadOnlySpan<char> prefix)
		{
			// Returns the last opening bracket of any kind in the prefix; closing brackets in
			// between are not taken into account.
			for (var i = prefix.Length - 1; i >= 0; i--)
			{
				if (OpenBraces.Contains(prefix[i])) return prefix[i];
			}
			return null;
		}
	}
}
