/*
 * Reads PHPUnit's output line by line and reports each test's start, outcome, duration, messages
 * and stack trace to the framework handle. Lines before "TESTS START" are forwarded as messages.
 * After that marker, a "test:" line opens a test that defaults to Passed, "line:" and "time:"
 * lines add detail, and FAIL and SKIPPED regions change the outcome. A "TEST END" line, or a fatal
 * or parse error line, records the result. The open test and its result are kept in fields across
 * lines. Every read goes through ReadNextLine, so once the stream ends or Canceled returns true,
 * all loops, nested ones included, stop together.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    internal class PhpUnitOutputParser
    {
        private readonly StreamReader _reader;
        private readonly IFrameworkHandle _handle;
        private readonly PhpTestingConfig _config;
        /// <summary>
        /// This is the test opened by the last "test:" line; later lines attach to it until another
        /// test starts.
        /// </summary>
        private TestCase _current;
        private TestResult _currentResult;
        /// <summary>
        /// This holds the line last read by ReadNextLine; each handler takes its input from here.
        /// </summary>
        private string _line;
        /// <summary>
        /// Once true it stays true, so every later read returns false.
        /// </summary>
        private bool _done;

        public PhpUnitOutputParser(StreamReader reader, IFrameworkHandle handle, PhpTestingConfig config)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            if (handle == null)
            {
                throw new ArgumentNullException("handle");
            }
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            _reader = reader;
            _handle = handle;
            _config = config;
        }

        /// <summary>
        /// This must be set before Parse, because ReadNextLine invokes it before every read.
        /// </summary>
        public Func<bool> Canceled { get; set; }
        /// <summary>
        /// These prefixes are removed from the free-text lines of a failure block.
        /// </summary>
        public string[] PathsToStrip { get; set; }

        /// <summary>
        /// A line that throws is reported as a warning with its text, and the exception is rethrown
        /// to the executor.
        /// </summary>
        public void Parse()
        {
            ParseInit();

            while (ReadNextLine())
            {
                try
                {
                    HandleOutputLine();
                }
                catch (Exception)
                {
                    _handle.SendMessage(TestMessageLevel.Warning, string.Format(Resources.ErrorWhileProcessingOutput, _line));
                    throw;
                }
            }
        }

        /// <summary>
        /// "test:" and "line:" are handled even when no test is open, while the other markers need
        /// an open result; otherwise the line is forwarded as a message. Example:
        /// test:App\FooTest::testBar;&lt;time&gt; gives App.FooTest.testBar, the dotted form the
        /// discoverer uses.
        /// </summary>
        private void HandleOutputLine()
        {
            string val;
            if ((val = StringUtils.TrimStart(_line, "test:")) != null)
            {
                string name = val.Split(';')[0] // remove time
                    .Replace('\\', '.') // proper separator
                    .Replace("::", "."); // proper separator;
                TestCase tc = _config.GetTestCaseByQualifiedName(name);
                // A new TestCase is built rather than reusing the discovered one; the name stands
                // in as its source when the name is not found, since TestCase needs a source.
                _current = new TestCase(name, Constants.ExecutorUri, tc != null ? tc.Source : name);
                // A test whose only later marker is TEST END is therefore reported as passed.
                _currentResult = new TestResult(_current) { Outcome = TestOutcome.Passed };
                _handle.RecordStart(_current);
            }
            else if ((val = StringUtils.TrimStart(_line, "line:")) != null)
            {
                int line;
                // A value that is not an integer, or one that arrives before any test, is
                // forwarded as plain output instead.
                if (int.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out line) && _current != null)
                {
                    _current.LineNumber = line;
                }
                else
                {
                    HandleUnexpected();
                }
            }
            else if (_currentResult != null)
            {
                if ((val = StringUtils.TrimStart(_line, "time:")) != null)
                {
                    double time;
                    if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out time))
                    {
                        // The value is in seconds and parsed with the invariant culture, so 0.25
                        // gives 250 ms under any locale.
                        _currentResult.Duration = TimeSpan.FromSeconds(time);
                    }
                    else
                    {
                        HandleUnexpected();
                    }
                }
                else if (StringUtils.StartsWithOrdinal(_line, "FAIL START"))
                {
                    // This marks the result failed but does not record it; a later TEST END or
                    // fatal error line records it.
                    ParseError();
                }
                else if (StringUtils.StartsWithOrdinal(_line, "SKIPPED START"))
                {
                    // A skipped test is recorded at once, with the region's text as the reason.
                    _currentResult.ErrorMessage = ParseRegion("SKIPPED END");
                    _currentResult.Outcome = TestOutcome.Skipped;
                    _handle.RecordResult(_currentResult);
                    _handle.RecordEnd(_current, _currentResult.Outcome);
                }
                else if (StringUtils.StartsWithOrdinal(_line, "TEST END"))
                {
                    _handle.RecordResult(_currentResult);
                    _handle.RecordEnd(_current, _currentResult.Outcome);
                }
                else if (StringUtils.StartsWithOrdinal(_line, "Fatal error:") || StringUtils.StartsWithOrdinal(_line, "Parse error:"))
                { // PhpUnit will stop running all test files if an fatal error occurs... (that is also why we wrap this in the first place)
                    _currentResult.Outcome = TestOutcome.Failed;
                    _currentResult.ErrorMessage = _line;// full _line
                    if (_line.Contains(" on line ") && _line.Contains(" in "))
                    {
                        int pos_in = _line.LastIndexOf(" in ");
                        _currentResult.ErrorStackTrace = "at " + _current.DisplayName + " in" + _line.Substring(pos_in + 3).Replace(" on line ", ":line ");
                    }
                    _handle.RecordResult(_currentResult);
                    _handle.RecordEnd(_current, _currentResult.Outcome);
                    _handle.SendMessage(TestMessageLevel.Informational, 
                        "Due to error, PhpUnit might not finish execution of some other tests.\nPlease correct the error below and re-run the tests.\nDetails: " + _line);
                }
                else
                {
                    HandleUnexpected();
                }
            }
            else
            {
                HandleUnexpected();
            }
        }

        private void HandleUnexpected()
        {
            // Blank lines are dropped.
            if (!string.IsNullOrWhiteSpace(_line))
            {
                _handle.SendMessage(TestMessageLevel.Informational, _line);
            }
        }

        /// <summary>
        /// Consumes lines up to and including the "TESTS START" marker. If the marker never comes,
        /// the stream is used up here and Parse's loop does nothing.
        /// </summary>
        private void ParseInit()
        {
            while (ReadNextLine())
            {
                if (_line.StartsWith("TESTS START", StringComparison.Ordinal))
                {
                    break;
                }
                else if (!string.IsNullOrWhiteSpace(_line))
                {
                    _handle.SendMessage(TestMessageLevel.Informational, _line);
                }
            }
        }

        /// <summary>
        /// Assertion and exception regions set the error message, and a later region overwrites an
        /// earlier one. The stack trace region sets the stack trace. Other non-blank lines, with
        /// PathsToStrip removed, are gathered into one standard-error message.
        /// </summary>
        private void ParseError()
        {
            // Reset result
            _currentResult.Outcome = TestOutcome.Failed;

            // Parse messages
            var messages = new StringBuilder();
            while (ReadNextLine())
            {
                if (_line.StartsWith("FAIL END", StringComparison.Ordinal))
                {
                    if (messages.Length > 0)
                    {
                        _currentResult.Messages.Add(new TestResultMessage(TestResultMessage.StandardErrorCategory, messages.ToString()));
                        messages.Clear();
                    }
                    break;
                }
                else if (StringUtils.StartsWithOrdinal(_line, "ASSERTION EXCEPTION START"))
                {
                    _currentResult.ErrorMessage = ParseRegion("ASSERTION EXCEPTION END");
                }
                else if (StringUtils.StartsWithOrdinal(_line, "EXCEPTION START"))
                {
                    _currentResult.ErrorMessage = ParseRegion("EXCEPTION END");
                }
                else if (StringUtils.StartsWithOrdinal(_line, "STACK TRACE START"))
                {
                    _currentResult.ErrorStackTrace = ParseRegion("STACK TRACE END");
                }
                else if (!string.IsNullOrWhiteSpace(_line))
                {
                    messages.AppendLine(StringUtils.RemovePaths(_line, PathsToStrip));
                }
            }

            // End of error message will always be end of messages
            if (messages.Length > 0)
            {
                // This is reached with text only when the stream ended or was canceled before FAIL
                // END, because the FAIL END branch clears the builder.
                _currentResult.Messages.Add(new TestResultMessage(TestResultMessage.StandardErrorCategory, messages.ToString()));
            }
        }

        /// <summary>
        /// The end token is compared ignoring case and is consumed but not included. If the stream
        /// ends first, whatever was gathered is returned; an empty region gives an empty string.
        /// </summary>
        private string ParseRegion(string endToken)
        {
            var msg = new StringBuilder();
            while (ReadNextLine())
            {
                if (_line.StartsWith(endToken, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                msg.AppendLine(_line);
            }
            return msg.ToString();
        }

        /// <summary>
        /// No further read happens after the end or a cancel, so a canceled parse stops waiting on
        /// the process output.
        /// </summary>
        private bool ReadNextLine()
        {
            if(_done || Canceled())
            { // If done returned earlier
                _done = true;
            }
            else
            {
                _line = _reader.ReadLine();
                _done = _line == null;
            }
            return !_done;
        }
    }
}
