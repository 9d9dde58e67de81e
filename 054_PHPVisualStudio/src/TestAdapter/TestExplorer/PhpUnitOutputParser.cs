using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using Renvilia.VisualStudio.Resources;

#nullable disable

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
	/// <summary>
	/// Parses output from PHPUnit to construct test cases and results.
	/// </summary>
	class PhpUnitOutputParser
	{
		private readonly StreamReader _reader;
		private readonly IFrameworkHandle _handle;
		private readonly PhpTestingConfig _config;
		private TestCase _current;
		private TestResult _currentResult;
		private string _line;
		bool _done;

		public PhpUnitOutputParser(StreamReader reader, IFrameworkHandle handle, PhpTestingConfig config) {
			_reader = reader ?? throw new ArgumentNullException(nameof(reader));
			_handle = handle ?? throw new ArgumentNullException(nameof(handle));
			_config = config ?? throw new ArgumentNullException(nameof(config));
		}

		public Func<bool> Canceled { get; set; }

		public string[] PathsToStrip { get; set; }

		public void Parse() {
			ParseInit();
			while (ReadNextLine()) {
				try {
					HandleOutputLine();
				} catch (Exception) {
					// The offending line is reported before rethrowing, so the failure can be
					// traced to the output that caused it.
					_handle.SendMessage(TestMessageLevel.Warning, string.Format(System.Globalization.CultureInfo.InvariantCulture, TestAdapterTexts.ErrorWhileProcessingOutput, _line));
					throw;
				}
			}
		}
        
		void HandleOutputLine() {
			string v;
			if ((v = StringUtils.TrimStart(_line, "test:")) != null) {
                // Only the part before the first ';' is the name; namespace separators and "::"
                // both become dots, so "A\\B::testX;..." yields "A.B.testX".
                var fullName = v.Split(';')[0]
                    .Replace('\\', '.')
                    .Replace("::", ".");

                var matchedTestCase = _config.GetTestCaseByQualifiedName(fullName);

                // With no configured test matching the name, the test name stands in as the source,
                // since TestCase needs a non-empty source string.
                _current = new TestCase(fullName, Constants.ExecutorUri, string.IsNullOrEmpty(matchedTestCase?.Source) ? fullName : matchedTestCase.Source);

                // Results start as Passed; only FAIL, SKIPPED or a fatal/parse error line changes
                // the outcome.
                _currentResult = new TestResult(_current) {
                    Outcome = TestOutcome.Passed
                };

                _handle.RecordStart(_current);
            } else if ((v = StringUtils.TrimStart(_line, "line:")) != null) {
                // A line number arriving before any "test:" line is passed on as an ordinary
                // message instead of being dropped.
                if (int.TryParse(
                    v,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var lineNumber) && _current != null) {
                    _current.LineNumber = lineNumber;
                } else
                HandleUnexpected();
            } else if (_currentResult != null) {
                if ((v = StringUtils.TrimStart(_line, "time:")) != null) {
                    if (double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var time))
                        _currentResult.Duration = TimeSpan.FromSeconds(time);
                    else
                        HandleUnexpected();
                } else if (StringUtils.StartsWithOrdinal(_line, "FAIL START")) {
                    ParseError();
                } else if (StringUtils.StartsWithOrdinal(_line, "SKIPPED START")) {
                    // Content is provided inside the skip, and we store it as the ErrorMessage because that's what
                    // is show to the user.
                    _currentResult.ErrorMessage = ParseRegion("SKIPPED END");
                    _currentResult.Outcome = TestOutcome.Skipped;
                    _handle.RecordResult(_currentResult);
                    _handle.RecordEnd(_current, _currentResult.Outcome);
                } else if (StringUtils.StartsWithOrdinal(_line, "TEST END")) {
                    _handle.RecordResult(_currentResult);
                    _handle.RecordEnd(_current, _currentResult.Outcome);
                } else if (StringUtils.StartsWithOrdinal(_line, "Fatal error:") || StringUtils.StartsWithOrdinal(_line, "Parse error:")) {
                    _currentResult.Outcome = TestOutcome.Failed;
                    _currentResult.ErrorMessage = _line;

                    // Provide stack trace if available
                    if (_line.Contains(" on line ") && _line.Contains(" in ")) {
                        // The path is taken from the last " in " so a message text containing " in
                        // " earlier does not cut it; Substring(index + 3) keeps the leading space,
                        // giving "at Name in /a/b.php:line 12".
                        var fileInLineIndex = _line.LastIndexOf(" in ");
                        _currentResult.ErrorStackTrace = "at " + _current.DisplayName +" in" +  _line.Substring(fileInLineIndex + 3).Replace(" on line ", ":line ");
                    }
                    
                    // Immediately end this test run
                    _handle.RecordResult(_currentResult);
                    _handle.RecordEnd(_current, _currentResult.Outcome);

                    // Reported once per fatal line so the user knows later tests may have no
                    // result at all.
                    _handle.SendMessage(TestMessageLevel.Informational, "Due to error, PhpUnit might not finish execution of some other tests.\nPlease correct the error below and re-run the tests.\nDetails: " + _line);
                } else {
                    HandleUnexpected();
                }
            } else {
                HandleUnexpected();
            }
        }

        void HandleUnexpected() {
            // Just write the message, we don't know what it is.
            if (!string.IsNullOrWhiteSpace(_line))
                _handle.SendMessage(TestMessageLevel.Informational, _line);
        }


		void ParseInit() {
			while (ReadNextLine()) {
				// Everything before this marker is preamble and is only relayed as messages.
				if (_line.StartsWith("TESTS START", StringComparison.Ordinal))
					break;

                if (!string.IsNullOrWhiteSpace(_line))
					_handle.SendMessage(TestMessageLevel.Informational, _line);
			}
		}

		void ParseError() {
			_currentResult.Outcome = TestOutcome.Failed;
			var stdErr = new StringBuilder();
			while (ReadNextLine()) {
				// Shared start tokens for ASSERTION and EXCEPTION, handled in here
				// FAIL END means we're done handling this, bail.
				if (_line.StartsWith("FAIL END", StringComparison.Ordinal)) {
					// Some outputs (e.g. a PHP warning) will not exist within anything,
					// but just stderr. We want to preserve these
					if (stdErr.Length > 0) {
						// Collected stderr is attached at FAIL END and cleared, so the check after
						// the loop only adds text left when the stream ends without FAIL END.
						_currentResult.Messages.Add(new TestResultMessage(TestResultMessage.StandardErrorCategory, stdErr.ToString()));
						stdErr.Clear();
					}
					break;
				}

				// These two start tokens all provide information to the ErrorMessage, that's 
				// shown to the user
				if (StringUtils.StartsWithOrdinal(_line, "ASSERTION EXCEPTION START"))
					_currentResult.ErrorMessage = ParseRegion("ASSERTION EXCEPTION END");
				else if (StringUtils.StartsWithOrdinal(_line, "EXCEPTION START"))
					_currentResult.ErrorMessage = ParseRegion("EXCEPTION END");
				// For a stack trace, we store the trace in the ErrorStackTrace property, that's shown
				// to the user.
				else if (StringUtils.StartsWithOrdinal(_line, "STACK TRACE START"))
					_currentResult.ErrorStackTrace = ParseRegion("STACK TRACE END");
				else {
					// The rest of the output is not processed by our adapter, and it will be passed
					// to Visual Studio to show to the user as StdErr.
					//
					// In our case, we strip some paths that we know will be unhelpful so it can 
					// be more readable. These are handled slightly differently for assertions though,
					// so we don't do it inside the regions handling above.
					if (!string.IsNullOrWhiteSpace(_line))
						stdErr.AppendLine(StringUtils.RemovePaths(_line, PathsToStrip));
				}
			}

            // Reached when the stream ends inside a failure block; output is still kept.
            if (stdErr.Length > 0) {
                _currentResult.Messages.Add(new TestResultMessage(TestResultMessage.StandardErrorCategory, stdErr.ToString()));
            }
        }

		// Parses until the token is hit (but doesn't handle the token, anything that comes after), returning the output
		// of all the lines parsed.
		string ParseRegion(string endToken) {
			var sb = new StringBuilder();
			while (ReadNextLine()) {
				// The end token is matched ignoring case, unlike the ordinal start tokens; if it
				// never arrives, the region swallows everything up to end of stream.
				if (_line.StartsWith(endToken, StringComparison.OrdinalIgnoreCase))
					break;
				sb.AppendLine(_line);
			}
			return sb.ToString();
		}

		bool ReadNextLine() {
			// Once done, stays done: later calls never touch the reader again, so nested readers
			// (ParseRegion, ParseError) all stop together at end of stream or on cancel. Canceled
			// must be set before parsing, as it is invoked without a null check.
			if (_done || Canceled())
				_done = true;
			else {
				_line = _reader.ReadLine();
				// A null line marks end of stream and latches _done, which ends Parse, ParseError
				// and ParseRegion loops alike.
				_done = _line == null;
			}

			return !_done;
		}
	}
}
