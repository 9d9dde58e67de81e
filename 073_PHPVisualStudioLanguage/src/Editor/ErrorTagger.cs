using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Editor
{
	#region PhpErrorTag

	/// <summary>
	/// Our "tag" object. This is merely a wrapper for the text span and the ErrorTag that we want to provide.
	/// </summary>
	internal sealed class PhpErrorTag : IErrorTag, ITagSpan<IErrorTag>
	{
		/// <summary>
		/// Span of the syntax error.
		/// </summary>
		public SnapshotSpan SnapshotSpan { get; private set; }

		/// <summary>
		/// Underlying error.
		/// </summary>
		public CommonError Err { get; private set; }

		/// <summary>
		/// Creates a <see cref="PhpErrorTag"/>.
		/// </summary>
		/// <param name="snapshotSpan">Snapshot of the tag.</param>
		/// <param name="err">Error covered by the tag.</param>
		public PhpErrorTag(SnapshotSpan snapshotSpan, CommonError err)
		{
			SnapshotSpan = snapshotSpan;
			Err = err;
		}

		public IErrorTag Tag { get { return this; } }

		public SnapshotSpan Span { get { return SnapshotSpan; } }

		string IErrorTag.ErrorType
		{
			get
			{
				// Analysis severities map onto the editor's predefined error types; Hint and Suppressed
				// both show as a hinted suggestion rather than a squiggle.
				switch (Err.Severity)
				{
					case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.Hint:
					case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.Suppressed:
						return PredefinedErrorTypeNames.HintedSuggestion;
					case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.Warning:
						return PredefinedErrorTypeNames.Warning;
					case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.Error:
					// Error and Fatal share the syntax-error style, so both draw the same red
					// underline.
					case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.FatalError:
						return PredefinedErrorTypeNames.SyntaxError;

					default:
						return PredefinedErrorTypeNames.OtherError;
				}
			}
		}

		object IErrorTag.ToolTipContent
		{
			get
			{
				// The tooltip is built on each request from the wrapped error, so it reflects the
				// severity the tagger assigned.
				return QuickInfoContentHelper.GetQuickInfoContent(Err, QuickInfoFeatures.DefaultTooltipFeatures);
			}
		}
	}

	#endregion

	/// <summary>
	/// Keeps one list of error tags per buffer, rebuilt on a delay after errors or coding
	/// conventions change, and hands back the whole list for any requested span.
	/// </summary>
	internal sealed class ErrorTagger : ITagger<IErrorTag>, IDisposable
	{
		#region Fields

		/// <summary>
		/// Associated text buffer.
		/// </summary>
		private ITextBuffer _buffer;

		/// <summary>
		/// Flags indicating this instance has been disposed.
		/// </summary>
		bool _disposed;

		/// <summary>
		/// Current coding conventions provider.
		/// </summary>
		Renvilia.Utils.EditorConfig.IConventionProvider _conventions;

		/// <summary>
		/// Coding conventions context for current file.
		/// Can be <c>null</c> reference.
		/// </summary>
		Renvilia.Utils.EditorConfig.IConventionContext _codingContext;

		/// <summary>
		/// Current error tags.
		/// Items are ordered by <see cref="SnapshotSpan.Start"/>.
		/// </summary>
		List<PhpErrorTag> _tags;

		/// <summary>
		/// Action scheduled to update tags after some text has been changed.
		/// </summary>
		readonly Renvilia.VisualStudio.Shell.DelayAction _delayUpdate;

		/// <summary>
		/// Gets the number of milliseconds to wait for actual update of errors after last text change.
		/// </summary>
		static int UpdateDelayMilliseconds { get { return 500; } }

        /// <summary>
        /// Gets current coding conventions context.
        /// </summary>
        Renvilia.Utils.EditorConfig.IConventionContext CodingConventionContext { get { return _codingContext; } }
		
		#endregion

		/// <summary>
		/// Creates a <see cref="ErrorTagger"/> for given VS text buffer.
		/// </summary>
		/// <param name="buffer">Current concrete text buffer.</param>
		public ErrorTagger(ITextBuffer buffer)
		{
			ExceptionUtils.ThrowIfNull(buffer);
			_buffer = buffer;

			// All updates go through one delayed action, so a burst of change events results in a
			// single rebuild.
			_delayUpdate = new Renvilia.VisualStudio.Shell.DelayAction(UpdateTags);

		    var astProvider = AstProvider.GetProvider(buffer);
            astProvider.ErrorsChanged += OnChangeHandler;

            // Conventions come from the project; with no project or no provider, errors keep their
            // own severities.
            _conventions = astProvider.Project?.GetService<Renvilia.Utils.EditorConfig.IConventionProvider>();

			if (_conventions != null)
			{
				// subscribe for coding convention change
				_conventions.OnChange += OnChangeHandler;

				// get context for current file
				try 
				{
                    // Any failure while resolving the file path or its convention context is
                    // swallowed, leaving the context null so the tagger still works with default
                    // severities.
                    var filePath = Utils.GetFilePath(Classify.ClassifyUtils.GetDiskBuffer(_buffer));
					_codingContext = _conventions.GetContext(filePath);
				}
				catch
				{ }
			}

			// initial update
			_delayUpdate.InvokeAfter(1000);
		}

		#region Overrides & event hanlders

		void OnChangeHandler(object sender, EventArgs e)
		{
			// Error or convention changes rebuild at once instead of waiting for the delay.
			_delayUpdate.InvokeNow();
		}

		void UpdateTags(object sender, EventArgs e)
		{
			// A scheduled update can still fire after disposal, when the buffer reference is
			// already null.
			if (_disposed)
			{
				return;
			}

			var provider = AstProvider.GetProvider(_buffer);
            var list = new List<PhpErrorTag>();

            foreach (var source in AstProvider.ErrorSources)
            {
                CollectItems(provider.GetErrors(source), list);
            }

            // canges made, otherwise there is no any error
            if (_tags == null || _tags.Count != 0 || list.Count != 0)
            {
                _tags = list;

                // raise event to refresh tags in UI
                RaiseTagsChanged();
            }
		}

		void RaiseTagsChanged()
		{
			var handler = TagsChanged;
			if (handler != null)
			{
				// The whole current snapshot is reported as changed, because tags are never diffed
				// by span.
				handler(this, new SnapshotSpanEventArgs(SpanUtils.SnapshotSpan(_buffer.CurrentSnapshot)));
			}
		}

        /// <summary>
        /// Collects new drawable error items based on current errors.
        /// </summary>
        void CollectItems(AstProvider.ErrorItems errors, List<PhpErrorTag> list)
		{
            // A missing text version means the errors cannot be mapped onto the current snapshot,
            // so that source is skipped.
            if (errors.TextVersion == null || errors.Errors.Length ==0)
            {
                return;
            }

            var conventions = CodingConventionContext;

			// a) context does not define convention, use default ones
            // b) context has no reference to conventions at all,
            // each CommonError has its default one

            CollectItems(errors, list, conventions);
        }

		/// <summary>
		/// Collects new drawable error items based on current errors.
		/// </summary>
		void CollectItems(AstProvider.ErrorItems errors, List<PhpErrorTag> list, Renvilia.Utils.EditorConfig.IConventionContext conventions)
		{
            var buffer = _buffer.CurrentSnapshot;

			foreach (var error in errors.Errors)
			{
                var severity = error.Severity;

                #region Change Severity according to CodingConvention

                string conventionvalue;
                // The error's own convention wins, then the default convention name; either one
                // replaces the built-in severity.
                if (conventions != null &&
                    (conventions.TryGetConvention(error.ConventionName, out conventionvalue) ||
                     conventions.TryGetConvention(CodeConventionHelpers.DefaultConventionName, out conventionvalue)))
                {
                    severity = CodeConventionHelpers.ParseSeverity(conventionvalue, error.Severity);
                }
                else
                {
                    // Unused-parameter errors are shown only when a convention sets their
                    // severity; without one they are dropped.
                    if (error is Renvilia.PHP.ControlFlow.Analysis.Errors.UnusedParameterError)
                    {
                        continue;   // ignore
                    }
                }

                #endregion

                switch (severity)
                {
                    // A convention resolving to Suppressed hides the error entirely.
                    case ErrorSeverity.Suppressed:
                        break;

                    default:
                        // tag the error:
                        var span = SpanUtils.TrackSpan(Utils.ToVsSpan(error.Span), errors.TextVersion, buffer.Version, SpanTrackingMode.EdgeExclusive);
                        // The stored error carries the convention-adjusted severity, which
                        // ErrorType and the tooltip then read.
                        list.Add(new PhpErrorTag(new SnapshotSpan(buffer, span), error.WithSeverity(severity)));
                        break;
                }
            }
		}

		/// <summary>
		/// Gets error tags intersecting given span.
		/// </summary>
		public IEnumerable<ITagSpan<IErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
		{
			// The field is read once so a concurrent rebuild cannot swap the list part way through
			// this call.
			var tags = _tags;

			// return all current tags when any span is requested
			if (tags != null && spans != null && spans.Count != 0 && !_disposed)
                return tags;
			else
				return Enumerable.Empty<ITagSpan<ErrorTag>>();
		}

		/// <summary>
		/// Raised when some <see cref="ITag"/>s are changed.
		/// </summary>
		public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// Abort tags update
					_delayUpdate.Dispose();

					// Stop listening for ast errors
                    AstProvider.GetProvider(_buffer).ErrorsChanged -= this.OnChangeHandler;

                    // Remove registration in buffer properties
					_buffer.Properties.RemoveProperty(typeof(ErrorTagger));
					
					// Null-ify the textbuffer reference
					_buffer = null;

					// Stop listening for conventions changes
					if (_conventions != null)
					{
						_conventions.OnChange -= this.OnChangeHandler;
					}

					// Clear context reference
					if (_codingContext != null)
					{
						_codingContext = null;
					}
				}

				_disposed = true;
			}
		}

		#endregion
	}

	#region PhpErrorTaggerProvider

	/// <summary>
	/// Provides instance of <see cref="ErrorTagger"/>.
	/// </summary>
	public static class ErrorTaggerProvider
	{
        public static ITagger<IErrorTag> CreateTagger(ITextBuffer buffer)
        {
            // One tagger per buffer, created on first request and reused until it is disposed.
            return buffer.Properties.GetOrCreateSingletonProperty(() => new ErrorTagger(buffer));
        }
	}

	#endregion
}
