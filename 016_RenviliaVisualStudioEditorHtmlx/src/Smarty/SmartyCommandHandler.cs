/*
 * Handles editor commands inside Smarty code regions. Typed characters open or commit a completion
 * session. Tab commits a live session or expands a block tag snippet, Return commits a live
 * session, and Go To Definition navigates from the caret. `Invoke` acts only when the caret lies
 * inside an artifact; otherwise it returns `NotSupported`. `Status` reports the same command set
 * as enabled without checking the caret. The completion session is kept in a field between calls.
 * `PairConstruct` precomputes the snippet text for each block tag from the artifact processor's
 * separators.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using System.Linq;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
	/// <summary>
	/// Snippet text for one paired Smarty block tag.
	/// </summary>
	internal struct PairConstruct
	{
		public readonly string Construct;
		public readonly string Params;
		public readonly string End;
		public readonly string Complete;

		public PairConstruct(string construct, string parameters, SmartyCodeArtifactProcessor processor)
		{
			SmartyUtils.ThrowIf(string.IsNullOrEmpty(construct), "construct");
			SmartyUtils.ThrowIfNull(parameters, "parameters");

			this.Construct = construct;
			this.Params = parameters;
			// With separators "{" and "}" and construct "if", `End` is "{/if}" and `Complete` is "
			// $name == 'name'}{/if}".
			this.End = processor.LeftSeparator + "/" + construct + processor.RightSeparator;
			this.Complete = Params + processor.RightSeparator + End;
		}

		public bool IsCompatible(string name)
		{
			// The comparison ignores case, and null or empty names never match.
			return !string.IsNullOrEmpty(name) && this.Construct.Equals(name, StringComparison.OrdinalIgnoreCase);
		}
	}
}
namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
	#region Commando handler

	/// <summary>
	/// This class handles the various commands used in the Smarty editor
	/// </summary>
	public class SmartyCommandHandler : SmartyPositionBase, ICommandTarget
	{
		/// <summary>
		/// Invoked on each command so that the current artifact list is used rather than one
		/// captured at construction.
		/// </summary>
		private readonly Func<ArtifactCollection> _artifactsGetter;
		private ITextView _view;
		private ICompletionBroker _completion;
		/// <summary>
		/// Set when typing triggers completion; a dismissed session is treated the same as having
		/// none.
		/// </summary>
		private ICompletionSession _completionSession;
		PairConstruct[] _constructs;

		public SmartyCommandHandler(
            Func<ArtifactCollection> artifactsGetter,
            IProjectManagerService service,
			ITextView view,
			ICompletionBroker completion,
            SmartyServiceProvider smarty)
            : base(service, smarty)
		{
			_artifactsGetter = artifactsGetter;
			_view = view;
			_completion = completion;

			var processor = SmartyCodeArtifactProcessor.GetArtifactProcessor(_artifactsGetter());
			// When no processor is found at construction, the table stays empty and Tab never
			// expands a snippet.
			_constructs = (processor != null) ? new PairConstruct[] {
						new PairConstruct("for", " $var=$start to $end", processor),
						new PairConstruct("block", " name='title'", processor),
						new PairConstruct("capture", " name='foo'", processor),
						new PairConstruct("foreach", " $arrayvar as $itemvar", processor),
						new PairConstruct("function", " name=menu level=0", processor),
						new PairConstruct("if", " $name == 'name'", processor),
						new PairConstruct("literal", string.Empty, processor),
						new PairConstruct("nocache", string.Empty, processor),
						new PairConstruct("php", string.Empty, processor),
						new PairConstruct("section", " name=array loop=$id", processor),
						new PairConstruct("setfilter", " filter1", processor),
						new PairConstruct("strip", string.Empty, processor),
						new PairConstruct("while", " $var > 0", processor)
		            } : new PairConstruct[0];
		}

		/// <summary>
		/// Get the current caret position 
		/// </summary>
		/// <returns></returns>
		private int GetCaretPos()
		{
			// Maps the caret into the buffer whose content type is "smarty"; `.Value` assumes that
			// mapping exists.
			return _view.Caret.Position.Point.GetPoint(b => b.ContentType.IsOfType("smarty"), PositionAffinity.Predecessor).Value.Position;
		}

		/// <summary>
		/// Set the current caret position 
		/// </summary>
		/// <param name="position"></param>
		/// <returns></returns>
		private void SetCaretPos(int position)
		{
			_view.Caret.MoveTo(new SnapshotPoint(_view.TextBuffer.CurrentSnapshot, position));
		}

		/// <summary>
		/// Handles the typed char by checking if we need 
		/// to dismiss intellisense, trigger scoping, parameter help or completion
		/// </summary>
		/// <param name="position"></param>
		/// <param name="ch"></param>
		protected void HandleTypeChar(int position, char ch)
		{
			// A new session is started only when no live session exists.
			if (_completionSession == null || _completionSession.IsDismissed)
			{
				if (SmartySimpleLexer.IsAlphaNumeric(ch) || ch == '$')
				{
					if (!_completion.IsCompletionActive(_view))
					{
						// Completion triggers only at the start of a word: if the character before
						// `position` is alphanumeric, nothing happens. For example, typing "a"
						// after a space triggers it, but typing "b" right after "a" does not.
						// Position 0 also returns without triggering.
						int lastPos = position - 1;
						if (lastPos < 0 || lastPos >= _view.TextBuffer.CurrentSnapshot.Length || SmartySimpleLexer.IsAlphaNumeric(_view.TextBuffer.CurrentSnapshot.GetText()[lastPos]))
						{
							return;
						}

						_completionSession = _completion.TriggerCompletion(_view);
						return;
					}
				}
			}

			// A delimiter typed while a session is active commits or dismisses the selection
			// before the delimiter is handled.
			if (_completionSession != null && !_completionSession.IsDismissed && SmartyLexer.Delimiter.Contains(ch.ToString()) && _completion.IsCompletionActive(_view))
			{
				CompleteWord();
			}
		}

		private void CompleteWord()
		{
			if (_completionSession != null)
			{
				CompletionSet completionSet = _completionSession.SelectedCompletionSet;
				if (completionSet != null)
				{
					CompletionSelectionStatus completionSelectionStatus = completionSet.SelectionStatus;
					if (completionSelectionStatus != null && completionSelectionStatus.IsSelected)
					{
						string applyTo = completionSet.ApplicableTo.GetText(completionSet.ApplicableTo.TextBuffer.CurrentSnapshot);
						string insert = completionSelectionStatus.Completion.InsertionText;

						// When the typed text already equals the selected insertion text, the
						// session is dismissed rather than committed, leaving the buffer
						// unchanged.
						if (applyTo != insert)
						{
							_completionSession.Commit();
						}
						else
						{
							_completionSession.Dismiss();
						}
					}
					else
					{
						// No selected item means nothing to commit, so the session is simply
						// closed.
						_completionSession.Dismiss();
					}
				}
			}
		}

		/// <summary>
		/// Finds the definition for the node at the given position and navigates to it
		/// </summary>
		protected void GoToDef(int position)
		{
			Renvilia.PHP.Nodes.INode node;
			ITrackingSpan span;

			// Navigation happens only when a node resolves at the caret; otherwise the command
			// does nothing.
			if (TryGetNode(position, _view, out node, out span, true))
			{
				global::PHP.VisualStudio.Language.Navigation.NavigationFactory.GoToDef(node);
			}
		}

		private bool InsertSnippet(int position, PairConstruct construct, SmartyCodeArtifactProcessor processor)
		{
			// Text from the caret to the end of the buffer, used to look for the next opening and
			// closing separators.
			string text = _view.TextBuffer.CurrentSnapshot.GetText(position, _view.TextBuffer.CurrentSnapshot.Length - position);
			int first = text.IndexOf(processor.LeftSeparator, StringComparison.Ordinal);
			int end = text.IndexOf(processor.RightSeparator, StringComparison.Ordinal);

			// Insert construct on current position
			using (ITextEdit insertion = _view.TextBuffer.CreateEdit())
			{
				// There are three cases. If no closing separator follows, or an opening separator
				// comes before it, the full snippet is inserted. If only whitespace precedes the
				// closing separator, the parameters go at the caret and the end tag after the
				// separator. Otherwise the existing parameters are kept and only the end tag is
				// added. Example: with text "}" after the caret, `end` is 0 and `first` is -1, so
				// the empty prefix counts as whitespace and the second case applies.
				if (end < 0 || (first >= 0 && end >= first))
				{
					// Insert complete construct
					insertion.Insert(position, construct.Complete);
				}
				else if (text.Substring(0, end).All(SmartySimpleLexer.IsWhitespace))
				{
					// Insert params and end
					insertion.Insert(position, construct.Params);
					// Both inserts use positions in the snapshot that existed when the edit was
					// created, so the earlier insert does not shift this offset.
					insertion.Insert(position + end + processor.RightSeparator.Length, construct.End);
				}
				else
				{
					// Insert end
					insertion.Insert(position + end + processor.RightSeparator.Length, construct.End);
				}
				insertion.Apply();
			}

			// The buffer is re-read after applying the edit to locate the first closing separator
			// at or after the caret.
			text = _view.TextBuffer.CurrentSnapshot.GetText(position, _view.TextBuffer.CurrentSnapshot.Length - position);
			int endClose = text.IndexOf(processor.RightSeparator, StringComparison.OrdinalIgnoreCase);

			// Set position
			if (endClose >= 0 && position + endClose < _view.TextBuffer.CurrentSnapshot.Length)
			{
				// Moves the caret one character past the start of that closing separator.
				this.SetCaretPos(position + endClose + 1);
			}

			return true;
		}

		private bool InsertSnippet(int position, SmartyCodeArtifactProcessor processor)
		{
			SmartyTokens token;
			ITrackingSpan span;

			// Expansion applies only when the token at the caret is a `Keyword` whose text matches
			// a construct name.
			if (TryGetToken(position, _view, out token, out span, true) && token == SmartyTokens.Keyword)
			{
				string name = span.GetSpan(_view.TextBuffer.CurrentSnapshot).GetText();
				foreach (var construct in _constructs)
				{
					if (construct.IsCompatible(name))
					{
						InsertSnippet(position, construct, processor);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Executes the command for the given language service
		/// </summary>
		/// <param name="group"></param>
		/// <param name="id"></param>
		/// <param name="inputArg"></param>
		/// <param name="outputArg"></param>
		/// <returns></returns>
		public CommandResult Invoke(Guid group, int id, object inputArg, ref object outputArg)
		{
			// Computed once and captured by the lambdas below.
			int position = GetCaretPos();


			// Filter to only deal with trigger points that are php or scripts
			ArtifactCollection artifacts = _artifactsGetter();
			// Finds the first artifact at or after the caret and continues only if that artifact
			// actually contains the caret.
			int index = ((TextRangeCollection<IArtifact>)artifacts).GetFirstItemAfterOrAtPosition(position);
			if (index >= 0 && artifacts[index].Contains(position))
			{
				if (group == VSConstants.VSStd2K)
				{
					switch ((VSConstants.VSStd2KCmdID)id)
					{
						case VSConstants.VSStd2KCmdID.TYPECHAR:
							// `TYPECHAR` falls through to the final `NotSupported` return, so the
							// character is never reported as consumed here.
							GuardedOperations.Call(this, () => HandleTypeChar(position, (char)(ushort)inputArg));
							break;
						case VSConstants.VSStd2KCmdID.TAB:
							if (_completionSession != null && !_completionSession.IsDismissed)
							{
								GuardedOperations.Call(this, () => CompleteWord());
								return CommandResult.Executed;
							}
							else if (GuardedOperations.Call(this, () => InsertSnippet(position, SmartyCodeArtifactProcessor.GetArtifactProcessor(artifacts)), false))
							{
								return CommandResult.Executed;
							}
							// An unmatched Tab is not consumed.
							break;
						case VSConstants.VSStd2KCmdID.RETURN:
							if (_completionSession != null && !_completionSession.IsDismissed)
							{
								GuardedOperations.Call(this, () => CompleteWord());
								return CommandResult.Executed;
							}
							// Return is consumed only when it committed or dismissed a live
							// session.
							break;
					}
				}
				else if (group == VSConstants.GUID_VSStandardCommandSet97)
				{
					VSConstants.VSStd97CmdID cmd = (VSConstants.VSStd97CmdID)id;
					if (cmd == VSConstants.VSStd97CmdID.GotoDefn)
					{
						// Go To Definition is reported as executed even when no node was found.
						GuardedOperations.Call(this, () => GoToDef(position));
						return CommandResult.Executed;
					}
				}
			}
			return CommandResult.NotSupported;
		}

		/// <summary>
		/// No post-processing is done after a command runs.
		/// </summary>
		public void PostProcessInvoke(CommandResult result, Guid group, int id, object inputArg, ref object outputArg)
		{
		}

		/// <summary>
		/// Determines what status to show for the given command
		/// </summary>
		/// <param name="group"></param>
		/// <param name="id"></param>
		/// <returns></returns>
		public CommandStatus Status(Guid group, int id)
		{
			// `Status` does not check the caret position; `Invoke` decides whether a command
			// actually applies.
			if (group == VSConstants.VSStd2K)
			{
				switch ((VSConstants.VSStd2KCmdID)id)
				{
					case VSConstants.VSStd2KCmdID.TYPECHAR:
					case VSConstants.VSStd2KCmdID.TAB:
					case VSConstants.VSStd2KCmdID.RETURN:
						return CommandStatus.SupportedAndEnabled;
				}
			}
			else if (group == VSConstants.GUID_VSStandardCommandSet97)
			{
				VSConstants.VSStd97CmdID cmd = (VSConstants.VSStd97CmdID)id;
				if (cmd == VSConstants.VSStd97CmdID.GotoDefn)
				{
					return CommandStatus.SupportedAndEnabled;
				}
			}
			return CommandStatus.NotSupported;
		}
	}
	#endregion
}
