using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.PHP.CodeSense.Parser;
using PHP.VisualStudio.Language.CodeSnippets;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Editor.Formatter;
using PHP.VisualStudio.Language.Classify;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Resources;
using Span = Microsoft.VisualStudio.Text.Span;

namespace PHP.VisualStudio.Language.Editor
{
	static class TypeHandler
	{
		#region Auto-indent on return command
		/// <summary>
		/// Returns the leading whitespace of the given string, or null if the string has no non-whitespace character.
		/// </summary>
		static string LeadingSpaceString(string str)
		{
			if (str != null)
				for (int i = 0; i < str.Length; i++)
					if (!char.IsWhiteSpace(str[i]))
						return str.Remove(i);

			// Reached for null, empty or all-whitespace input, so the caller can fall back to a
			// default such as a single space.
			return null;
		}

		/// <summary>
		/// Obtains snapshot point of the caret location in the PHP buffer.
		/// </summary>
		static SnapshotPoint? GetCaretPosition(ITextView view)
		{
			// Gives null when the caret cannot be mapped into a PHP buffer, and every handler
			// stops on that null.
			return view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
		}

		/// <summary>
		/// Takes the index of a just-typed ';' and returns the span from the start of its statement
		/// to the end of the ';'. If the token before the ';' closes an alternative-syntax block
		/// (endif, endwhile and similar), the start moves back to the matching opening keyword. An
		/// empty span means no statement start was found.
		/// </summary>
		static Span SpanToFormatAfterSemi(ITextBuffer buffer, TokensBuffer tokens, int semitoken)
		{
			var context = SmartIndent.GetCodeIndent(tokens, semitoken - 1);

			if (context.StartToken >= 0)
			{
				// select expression or an indented block into following } : 
				int end = tokens[semitoken].Span.End;
				int start = context.StartToken;
				int tmp = -1;
				TokenInfo token = tokens[semitoken - 1];

				switch (token.Token)
				{
					case Tokens.T_ENDFOR:
						tmp = StartOfEndBlock(tokens, semitoken, Tokens.T_FOR, token.Token);
						break;

					case Tokens.T_ENDFOREACH:
						tmp = StartOfEndBlock(tokens, semitoken, Tokens.T_FOREACH, token.Token);
						break;

					case Tokens.T_ENDIF:
						tmp = StartOfEndBlock(tokens, semitoken, Tokens.T_IF, token.Token);
						break;

					case Tokens.T_ENDSWITCH:
						tmp = StartOfEndBlock(tokens, semitoken, Tokens.T_SWITCH, token.Token);
						break;

					case Tokens.T_ENDWHILE:
						tmp = StartOfEndBlock(tokens, semitoken, Tokens.T_WHILE, token.Token);
						break;

					case Tokens.T_ENDDECLARE:
						tmp = StartOfEndBlock(tokens, semitoken, Tokens.T_DECLARE, token.Token);
						break;

					default:
						break;
				}

				// For "if ($a): foo(); endif;" the start moves from "endif" back to "if", so the
				// whole block is formatted.
				if (tmp >= 0)
				{
					// alternative syntax block, format from its start
					start = tmp;
				}

				return Span.FromBounds(tokens[start].Span.Start, end);
			}

			return new Span();
		}

		static int StartOfEndBlock(TokensBuffer tokens, int semitoken, Tokens startToken, Tokens endToken)
		{
			// Starts at one for the terminator at semitoken - 1, which is why the scan begins at
			// semitoken - 2.
			int level = 1;
			bool expectCaseVal = false;

			for (int i = semitoken - 2; i >= 0; i--)
			{
				var t = tokens[i];

				if (t.Token == endToken)
				{
					// A nested terminator of the same kind must be paired with its own opening
					// keyword before the outer one can match.
					level++;

				}
				else if (t.Token == startToken && expectCaseVal && (--level) == 0)
				{
					return i;
				}
				else if (t.Token == Tokens.T_WHITESPACE)
				{
					// whitespace keeps the state

				}
				else if (t.Token == Tokens.T_COMMENT || t.Token == Tokens.T_DOC_COMMENT)
				{
					// comments keep the state

				}
				else if (t.Token == Tokens.T_RPAREN || t.Token == Tokens.T_RBRACKET || t.Token == Tokens.T_RBRACE)
				{
					// Steps over a bracketed group as a whole, leaving expectCaseVal unchanged, so
					// a condition like ($a) between the keyword and its colon does not break the
					// pairing.
					i = SmartIndent.SkipBraceExpr(tokens, i);

				}
				else if (t.Token == Tokens.T_COLON)
				{
					// A colon was seen, so the next meaningful token to the left may be the
					// opening keyword; "if" only matches when its block opened with a colon.
					expectCaseVal = true;
				}
				else
				{
					// Any other token ends the keyword-colon pairing; for example, a brace-style
					// "if (...) {" never matches here.
					expectCaseVal = false;
				}
			}

			// No opening keyword found, so the caller keeps the statement start from
			// GetCodeIndent.
			return -1;
		}

		/// <summary>
		/// Handles the Return command and adjusts indents including comments.
		/// </summary>
		public static void HandleReturnCommand(ITextView view)
		{
			SnapshotPoint? caretPosition = GetCaretPosition(view);
			if (caretPosition == null)
			{
				return;
			}

			// Taken before any edit, so the caret can later be placed on the line inserted at this
			// position.
			int origLineStart = view.Caret.ContainingTextViewLine.Start.Position;

			SnapshotPoint spoint = caretPosition.Value;
			ITextSnapshotLine line = spoint.GetContainingLine();
			string lineText = line.GetText();

			bool hasWhitespace = false;
			int col = spoint.Position - line.Start.Position;

			// Search for first non-whitespace character after caret.

			int end = col;
			// For "    }" with the caret at column 2, end becomes 4 and hasWhitespace becomes
			// true.
			while (end < lineText.Length && char.IsWhiteSpace(lineText[end]))
			{
				hasWhitespace = true;
				end++;
			}

			// Test whether we are in whitespace chars prefix, otherwise return:

			for (int i = 0; i < col; i++)
				if (!char.IsWhiteSpace(lineText, i))
					return;

			// Get tokens
			var tokens = line.Snapshot.TextBuffer.GetTokens();
			// Token at the first non-whitespace character after the caret, which decides the brace
			// and comment cases below.
			int tokenIndex = tokens.FindTokenAt((int)line.Start + end);

			// Calculate consistent column

			for (int i = col - 1; i >= 0; i--)
			{
				// Turns the character count into a visual column: each tab adds tab size minus
				// one. With "\t\t" and a tab size of 4, col 2 becomes 8.
				if (lineText[i] == '\t')
					col += view.Options.GetOptionValue(DefaultOptions.TabSizeOptionId) - 1;
			}

			bool bracesOnSeparateLine = false;
			int separateBraceSpaceLen = 0;

			// adjust indentation
			if (end < lineText.Length)
			{
				char nextchar = lineText[end];

				// A brace at the start of the line takes the column of the statement that the
				// brace belongs to.
				if (nextchar == '}' || nextchar == '{')
				{
					// get code indenation:
					if (tokenIndex >= 0 && tokens[tokenIndex].Category == TokenCategory.CurlyBrace)
					{
						var context = SmartIndent.GetCodeIndent(tokens, tokenIndex);

						if (context.StartToken >= 0)
						{
							// The statement start is mapped into the view's buffer so its column
							// matches what the user sees.
							var mappedIndent = view.BufferGraph.MapUpToBuffer(new SnapshotPoint(line.Snapshot, tokens[context.StartToken].Span.Start), PointTrackingMode.Positive, PositionAffinity.Predecessor, view.TextBuffer);

							if (mappedIndent != null)
							{
								if (nextchar == '}')
								{
									// closing brace right after an opening brace on the previous line
									int t = tokenIndex - 1;
									while (tokens[t].IsWhitespace) t--;

									// Return pressed between "{" and "}": the "}" now starts this
									// line and the "{" ends the previous one. An extra line is
									// inserted, indented to the caret column, and the "}" moves to
									// the statement's column.
									if (tokens[t].Token == Tokens.T_LBRACE && tokens[t].Line == tokens[tokenIndex].Line - 1)
									{
										bracesOnSeparateLine = true;
										separateBraceSpaceLen = SmartIndent.PositionColumn(view.Options, spoint);
									}
								}

								// calculate number of whitespaces
								col = SmartIndent.PositionColumn(view.Options, mappedIndent.Value);

								hasWhitespace = true;
							}
						}
					}
				}
			}

			// indent comments
			string additionalString = null;
			// Inside a comment with smart indent style, the previous line decides whether the new
			// line continues a block comment.
			if (tokenIndex >= 0 && tokens[tokenIndex].Category == TokenCategory.Comment && line.LineNumber > 0 &&
				OptionsService.GetOptions().IndentStyle == Microsoft.VisualStudio.TextManager.Interop.vsIndentStyle.vsIndentStyleSmart)
			{
				// We are one step behind because current cursor line was split (previous text selected somehow)
				var textBefore = line.Snapshot.GetLineFromLineNumber(line.LineNumber - 1).GetText().TrimStart();

				if (textBefore.StartsWith("*"))
				{
					var space = LeadingSpaceString(textBefore.Substring(1));
					// A previous line "*   text" gives "*   ", keeping its spacing after the star;
					// a bare "*" gives "* ".
					additionalString = "*" + (space ?? " ");
				}
				else if (textBefore.StartsWith("/*"))
				{
					additionalString = " * ";
				}

				if (additionalString != null)
				{
					// moving the caret toward left so we have to move it back len of the additional string
					col += view.Caret.Position.VirtualSpaces;
					hasWhitespace = true;
				}
			}

			// Without whitespace to replace or any reason to re-indent, the Return is left as the
			// editor produced it.
			if (hasWhitespace && PhpLanguage.IsPackageLicensed(KnownPhpFeatures.SmartIndent))
			{
				TrackHelpers.TrackFeature(KnownPhpFeatures.SmartIndent);

				// A null additionalString adds nothing, so outside comments this is just the
				// indentation.
				var indentString = SmartIndent.IndentationString(view.Options, col) + additionalString;
				int caretPositionToMove = indentString.Length;

				using (var edit = spoint.Snapshot.TextBuffer.CreateEdit())
				{
					// Covers the current leading whitespace up to the first non-whitespace
					// character, which the indentation replaces.
					var span = new Span(line.Start, end);
					if (bracesOnSeparateLine)
					{
						var nlchar = EditorOperations.GetNewLineCharacter(view, line);
						var chars = SmartIndent.IndentationString(view.Options, separateBraceSpaceLen);
						caretPositionToMove = chars.Length;

						// Both the insert and the replace refer to the snapshot before the edit,
						// so they can be combined in one edit.
						edit.Insert(line.Start, chars + nlchar);
					}

					edit.Replace(span, indentString);
					edit.Apply();
				}

				if (bracesOnSeparateLine)
				{
					// After the insert, origLineStart is the start of the new empty line, so the
					// caret lands at the end of its indentation.
					view.Caret.MoveTo(new VirtualSnapshotPoint(new SnapshotPoint(view.TextSnapshot, origLineStart) + caretPositionToMove));
				}
				else
				{
					// separateBraceSpaceLen is zero on this path, so no virtual space is added.
					view.Caret.MoveTo(new VirtualSnapshotPoint(view.Caret.ContainingTextViewLine.Start + caretPositionToMove, separateBraceSpaceLen));
				}
			}
		}
		#endregion

		/// <summary>
		/// Handles typed char command.
		/// Used to auto-format the PHP code while typing.
		/// </summary>
		/// <param name="view"></param>
		/// <param name="ch"></param>
		public static void HandleTypeCharCommand(ITextView view, char ch)
		{
			// Runs after the character is already in the buffer, which is why handlers look at the
			// token before the caret.
			switch (ch)
			{
				case ':':
					HandleColon(view);
					break;
				case '{':
				case '}':
					// Both braces are re-indented, but only '}' formats, and only when that option
					// is on.
					HandleBrace(view, ch == '}' && OptionsService.GetOptions().FormatterOptions.AutomaticFormatOnRightBrace);
					break;
				case ';':
					HandleSemi(view);
					break;
				case '*':
					HandleAsterisk(view);
					break;
				default:
					break;
			}
		}

		static void HandleColon(ITextView view)
		{
			SnapshotPoint? caretPositionNullable = GetCaretPosition(view);
			if (caretPositionNullable != null && PhpLanguage.IsPackageLicensed(KnownPhpFeatures.SmartIndent) && OptionsService.GetOptions().FormatterOptions.AutomaticFormatOnColon)
			{
				SnapshotPoint caretPosition = caretPositionNullable.Value;
				ITextSnapshotLine line = caretPosition.GetContainingLine();

				var tokens = caretPosition.Snapshot.TextBuffer.GetTokens();
				int tokenIndex = tokens.FindTokenAt(caretPosition.Position - 1);

				if (tokenIndex >= 0 && tokens[tokenIndex].Category == TokenCategory.Operator)
				{
					TokenInfo t;

					// Walks left along the current line and keeps the leftmost token that is not
					// whitespace or a comment. For "case 1:" that token is "case".
					for (int i = tokenIndex - 1; i >= 0; i--)
					{
						t = tokens[i];
						if (caretPosition.Snapshot.GetLineNumberFromPosition(t.Span.Start) != line.LineNumber)
							break;
						if (!t.IsWhitespace && !t.IsComment)
						{
							tokenIndex = i;
						}
					}

					t = tokens[tokenIndex];
					// Only case and default labels are re-indented; other colons, such as
					// ternaries, are left alone.
					if (t.Token == Tokens.T_CASE || t.Token == Tokens.T_DEFAULT)
					{
						int indent = SmartIndent.FindCaseTokenIndentation(view.Options, caretPosition.Snapshot, tokens, tokenIndex - 1);

						// A negative indent means no suitable indentation was found, so the line
						// stays as it is.
						if (indent >= 0)
						{
							using (var edit = caretPosition.Snapshot.TextBuffer.CreateEdit())
							{
								// Replace the selected text with the indented version.
								edit.Replace(Span.FromBounds(line.Start, t.Span.Start), SmartIndent.IndentationString(view.Options, indent));

								edit.Apply();
							}
							TrackHelpers.TrackFeature(KnownPhpFeatures.SmartIndent);
						}
					}
				}
			}
		}

		static void HandleBrace(ITextView view, bool format)
		{
			SnapshotPoint? caretPositionNullable = GetCaretPosition(view);
			if (caretPositionNullable != null && PhpLanguage.IsPackageLicensed(KnownPhpFeatures.SmartIndent))
			{
				SnapshotPoint caretPosition = caretPositionNullable.Value;

				ITextSnapshotLine line = caretPosition.GetContainingLine();

				// The typed brace sits at col - 1, just before the caret.
				int col = caretPosition.Position - line.Start;

				var tokens = caretPosition.Snapshot.TextBuffer.GetTokens();
				int tokenIndex = tokens.FindTokenAt(caretPosition.Position - 1);
				if (tokenIndex >= 0 && tokens[tokenIndex].Category == TokenCategory.CurlyBrace)
				{
					SmartIndent.Context context = SmartIndent.GetCodeIndent(tokens, tokenIndex);

					if (context.StartToken >= 0)
					{
						int position = tokens[context.StartToken].Span.Start;

						if (OnlyWhitespacesPrecede(line, col))
						{
							var mappedIndent = view.BufferGraph.MapUpToBuffer(new SnapshotPoint(caretPosition.Snapshot, position), PointTrackingMode.Positive, PositionAffinity.Predecessor, view.TextBuffer);

							if (mappedIndent != null)
							{
								int spaces = SmartIndent.PositionColumn(view.Options, mappedIndent.Value);
								string str = SmartIndent.IndentationString(view.Options, spaces);
								ITextSnapshot snapshot;

								using (var edit = caretPosition.Snapshot.TextBuffer.CreateEdit())
								{
									// Replaces everything before the brace with the statement's
									// indentation.
									edit.Replace(new Span(line.Start, col - 1), str);
									snapshot = edit.Apply();
								}

								line = snapshot.GetLineFromLineNumber(line.LineNumber);
								// The column is recomputed so col again points just past the
								// brace; an 8-space indent gives col 9.
								col = str.Length + 1;
								TrackHelpers.TrackFeature(KnownPhpFeatures.SmartIndent);
							}
						}

						if (format && PhpLanguage.IsPackageLicensed(KnownPhpFeatures.CodeFormatting))
						{
							// format from the token start to the char we typed so far
							Span span = Span.FromBounds(position, line.Start + col);
							Format(view, new SnapshotSpan(line.Snapshot, span));
							TrackHelpers.TrackFeature(KnownPhpFeatures.CodeFormatting);
						}
					}
				}
			}
		}

		private static void Format(ITextView view, SnapshotSpan span)
		{
			// Puts the formatter's changes in one undo unit, so a single undo reverts the
			// auto-format.
			using (new UndoAction(view, Resources.Resources.FormatSelection))
			{
				IPhpFormatter formatter = PhpFormatterProvider.GetFormatter(view, span.Snapshot.TextBuffer);
				if (formatter != null)
				{
					// Format the selected text.
					formatter.FormatPhp(span, false);
				}
			}
		}

		static bool OnlyWhitespacesPrecede(ITextSnapshotLine line, int col)
		{
			var text = line.GetText();

			// Checks only the characters before the brace at col - 1, so a brace in column 0 (col
			// 1) passes.
			for (int i = 0; i < col - 1; i++)
				if (!char.IsWhiteSpace(text[i]))
					return false;

			return true;
		}

		static void HandleSemi(ITextView view)
		{
			SnapshotPoint? caretPositionNullable = GetCaretPosition(view);
			if (caretPositionNullable != null && PhpLanguage.IsPackageLicensed(KnownPhpFeatures.CodeFormatting) && OptionsService.GetOptions().FormatterOptions.AutomaticFormatOnSemicolon)
			{
				SnapshotPoint caretPosition = caretPositionNullable.Value;

				var tokens = caretPosition.Snapshot.TextBuffer.GetTokens();
				int tokenIndex = tokens.FindTokenAt(caretPosition.Position - 1);
				// Only a ';' that tokenizes as a semicolon triggers formatting; one inside a
				// string or comment does not.
				if (tokenIndex >= 0 && tokens[tokenIndex].Token == Tokens.T_SEMI)
				{
					Span span = SpanToFormatAfterSemi(caretPosition.Snapshot.TextBuffer, tokens, tokenIndex);

					// An empty span means no statement start was found, so nothing is formatted.
					if (!span.IsEmpty)
					{
						Format(view, new SnapshotSpan(caretPosition.Snapshot, span));
					}
				}
			}
		}

		static void HandleAsterisk(ITextView view)
		{
			SnapshotPoint? caretPositionNullable = GetCaretPosition(view);
			if (caretPositionNullable != null)
			{
				SnapshotPoint caretPosition = caretPositionNullable.Value;
				ITextSnapshotLine line = caretPosition.GetContainingLine();
				int col = caretPosition.Position - line.Start;

				if (col >= 3 && line.GetText().Trim() == "/**" &&
					string.IsNullOrWhiteSpace(line.Snapshot.GetText(Span.FromBounds(caretPosition.Position, line.End))))
				{
					var options = OptionsService.GetOptions();
					if (options == null)
						return;
					if (!options.AdvancedOptions.GeneratePHPDoc)
					{
						return;
					}

					var snapshot = line.Snapshot;
					var snippetParamList = snapshot.GetText(0, (int)line.Start) + snapshot.GetText(Span.FromBounds((int)line.EndIncludingLineBreak, snapshot.Length));
					var lbreak = line.GetLineBreakText();
					// An empty line break, as on the last line, falls back to the environment's
					// newline.
					if (string.IsNullOrEmpty(lbreak))
						lbreak = Environment.NewLine;

					var phpdoc = PHPDocSnippet.BuildPHPDocSnippet(snippetParamList, line.LineNumber, lbreak, TextDocumentExtension.ResolveProject(TextDocumentExtension.GetTextDocument(view)));
					if (phpdoc != null)
					{
						TrackHelpers.TrackFeature(KnownPhpFeatures.PhpDoc);

						Renvilia.PHP.Text.Span phpdocEmptyLineSpan = Renvilia.PHP.Text.Span.Invalid;
						string xml = phpdoc.GetText(out phpdocEmptyLineSpan);

						// paste phpdoc text at proper position
						using (var edit = line.Snapshot.TextBuffer.CreateEdit())
						{
							edit.Replace(line.Extent, xml);
							edit.Apply();
						}

						// move cursor there

						if (phpdocEmptyLineSpan.IsValid)
						{
							// The replaced text starts where the old line started, so that offset
							// plus the snippet's empty-line span selects the placeholder and puts
							// the caret on it.
							var caretPosView = view.BufferGraph.MapUpToBuffer(new SnapshotPoint(snapshot.TextBuffer.CurrentSnapshot, (int)line.Start), PointTrackingMode.Positive, PositionAffinity.Predecessor, view.TextBuffer);
							if (caretPosView != null)
							{
								var span = new SnapshotSpan(caretPosView.Value + phpdocEmptyLineSpan.Start, phpdocEmptyLineSpan.Length);
								view.Selection.Select(span, true);
								view.Caret.MoveTo(span.Start);
							}
						}
					}
				}
			}
		}

	}
}
