/*
 * Reads PHPUnit output in TeamCity message form line by line and reports it to the test platform
 * as test starts, results and ends. Suite start and finish lines keep a list of open suite names.
 * A test start builds a TestCase from the config file name, a class name picked from that list and
 * the test name, and keeps a pending TestResult. The next failed, ignored or finished line
 * completes and records it. Unmatched lines become informational messages. Reading stops at end of
 * stream, after Dispose, or when CanceledFunc returns true; CanceledFunc must be set before Parse,
 * since every read calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using System.IO;
using PHP.VisualStudio.TestAdapter;
using Renvilia.VisualStudio.Resources;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    /// <summary>
    /// This class parses the output of PHPUnit and expands it to IFrameworkHandle.
    /// </summary>
    class TeamCityListener : IDisposable
    {
        StreamReader _reader;
        IFrameworkHandle _handle;
        PhpTestingConfig _config;
        string _phpUnitConfigFileTmp;

        public Func<bool> CanceledFunc { get; set; }

        public string[] PathsToStrip { get; set; }

        TestResult _current;
        bool _done, _disposed;

        static RegexOptions s_regex_opt => RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

        /// <summary>
        /// After ReadLine returns null, _done stays set, so no further reads are attempted.
        /// </summary>
        private bool TryReadLine(out string line)
        {
            if (_done || _disposed || CanceledFunc())
            {
                line = null;
            }
            else
            {
                line = _reader.ReadLine();
                _done = line == null;
            }

            return line != null;
        }

        /// <summary>
        /// Returns null when the tag is absent, otherwise the text up to the first unescaped quote.
        /// After '|', "n" and "r" become newline and carriage return, and any other character is
        /// kept as is, so an escaped quote does not end the value. Example: message='a|'b|nc' gives
        /// a'b, a newline, then c.
        /// </summary>
        private static string _parsetag(string line, string tag, bool trim = true)
        {
            const string tagarg0 = "='";
            var start = tag + tagarg0;
            int t;
            if ((t = line.IndexOf(start, StringComparison.InvariantCultureIgnoreCase)) >= 0)
            {
                var sb = string.Empty;
                t += start.Length;
                for (; t < line.Length; t++ /*at least one check has to be performed*/)
                {
                    var c = line[t];
                    if (c == '|')
                    {
                        c = line[++t]; // next escaped char
                        if (c == 'n') c = '\n';
                        if (c == 'r') c = '\r';
                    }
                    else if (c == '\'')
                    {
                        break;
                    }
                    sb = string.Format("{0}{1}", sb, c);
                }
                return trim ? sb.Trim() : sb;
            }

            return null;
        }

        struct TestMessage
        {
            public string message;
            public string stacktrace;
        }

        private static TestMessage _parsemessage(string line, string outputCategory = null)
        {
            var message = _parsetag(line, "message", trim: true);
            var trace = string.Empty;

            var details = _parsetag(line, "details", trim: true);
            if (details != null)
            {
                // Prefers the first frame outside a \vendor\ folder, so the trace points at
                // project code; if every frame is under vendor, the first frame is used.
                var stack = details.Split('\n')
                    .Select(x => x.Trim())
                    .ToArray();

                var bestline = stack.FirstOrDefault(x => x.Replace('/', '\\').IndexOf("\\vendor\\") < 0) ?? stack.FirstOrDefault();

                if (bestline != null)
                {
                    // path/file.php:line
                    var idx = bestline.LastIndexOf(':');
                    if (idx > 0 && int.TryParse(bestline.Substring(idx + 1), out int linum))
                    {
                        // A frame whose text after the last ':' is not a number gives no trace.
                        var file = bestline.Substring(0, idx);

                        trace = string.Format("at {0} in {1}:line {2}\n", _parsetag(line, "name"), file, linum);
                    }
                }
            }

            return new TestMessage { message = message, stacktrace = trace };
        }

        private Regex testSuiteStarted = new Regex(@"testSuiteStarted\s+name='([^']*)'\s+(locationHint='(php_qn|pest_qn)://((.:)?[^:]*))?", s_regex_opt);
        private Regex testStarted = new Regex(@"testStarted\s+name='([^']*)'\s+(locationHint='(php_qn|pest_qn)://((.:)?[^:]*))?", s_regex_opt);
        private Regex testFailed = new Regex(@"testFailed\s+name='([^']*)'", s_regex_opt);
        private Regex testIgnored = new Regex(@"testIgnored\s+name='([^']*)'", s_regex_opt);
        private Regex testFinished = new Regex(@"testFinished\s+name='([^']*)'", s_regex_opt);
        private Regex testSuiteFinished = new Regex(@"testSuiteFinished\s+name='([^']*)'", s_regex_opt);
        private Regex testCount = new Regex(@"testCount\s+count='([^']*)'", s_regex_opt);

        /// <summary>
        /// Open suites in start order. The list works mostly as a stack, though a finish can remove
        /// an entry from the middle.
        /// </summary>
        readonly List<string> _suites = new List<string>();

        public TeamCityListener(StreamReader reader, IFrameworkHandle handle, PhpTestingConfig config, string phpUnitConfigFileTmp)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _handle = handle ?? throw new ArgumentNullException(nameof(handle));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _phpUnitConfigFileTmp = phpUnitConfigFileTmp;
        }

        /// <summary>
        /// Reads and parses the output until the end.
        /// </summary>
        public void Parse()
        {
            // A line that throws is reported as a warning with its text and then rethrown, which
            // ends parsing.
            string line;
            while (TryReadLine(out line))
            {
                try
                {
                    HandleLine(line);
                }
                catch (Exception)
                {
                    _handle.SendMessage(TestMessageLevel.Warning, string.Format(TestAdapterTexts.ErrorWhileProcessingOutput, line));
                    throw;
                }
            }
        }

        void HandleLine(string line)
        {
            // testSuiteStarted name='/path/to/IncrementTest.php'

            Match match;

            match = testSuiteStarted.Match(line);
            if (match != null && match.Success)
            {
                _suiteStarted(match.Groups[1].Value, match.Groups[4].Value);
                return;
            }

            match = testStarted.Match(line);
            if (match != null && match.Success)
            {
                _testStarted(match.Groups[1].Value, match.Groups[4].Value);
                return;
            }

            // failed
            match = testFailed.Match(line);
            // Patterns are tried in a fixed order and the first match wins. A line matching none
            // of them falls through to the message at the end.
            if (match != null && match.Success)
            {
                var name = match.Groups[1].Value;
                // A missing or non-numeric duration counts as 0 ms.
                var duration = long.TryParse(_parsetag(line, "duration", false), out var t) ? t : 0;
                var outcome = TestOutcome.Failed;
                // For a failure, message and details become the error text and trace. For an
                // ignored test, the message becomes standard-output text instead.
                TestMessage? error = _parsemessage(line, "Test Failure");
                TestMessage? message = null;

                _testFinished(name, duration, outcome, error, message);
                return;
            }

            // incomplete
            match = testIgnored.Match(line);
            if (match != null && match.Success)
            {
                var name = match.Groups[1].Value;
                var duration = 0L;
                var outcome = TestOutcome.Skipped;
                TestMessage? error = null;
                TestMessage? message = _parsemessage(line);

                _testFinished(name, duration, outcome, error, message);
                return;
            }

            // testFinished name='test_foo' duration='5'
            match = testFinished.Match(line);
            if (match != null && match.Success)
            {
                var name = match.Groups[1].Value;
                var duration = long.TryParse(_parsetag(line, "duration", false), out var t) ? t : 0;
                var outcome = TestOutcome.Passed;
            
                // A testFinished that follows testFailed or testIgnored finds no pending result
                // and is dropped, so the first of these lines decides the outcome. A lone
                // testFinished gives Passed.
                _testFinished(name, duration, outcome, default, default);
                return;
            }

            match = testSuiteFinished.Match(line);
            if (match != null && match.Success)
            {
                _suiteFinished(match.Groups[1].Value);
                return;
            }

            match = testCount.Match(line);
            if (match != null && match.Success)
            {
                // Test-count lines are consumed silently.
                return;
            }

            // Blank lines are dropped.
            if (!string.IsNullOrWhiteSpace(line))
            {
                _handle.SendMessage(TestMessageLevel.Informational, line);
            }
        }

        private void _suiteStarted(string name, string location = null)
        {
            // Names are appended even when repeated; _suiteFinished removes the last occurrence.
            _suites.Add(name);
        }

        /// <summary>
        /// Goes through open suites from the outside in and keeps the first config name, the
        /// generated suite and the first class name: a name with a backslash, or the first suite
        /// inside the generated one (a class without a namespace).
        /// </summary>
        private void GetCurrentSuite(out string phpunitxml, out string suitename, out string classname)
        {
            // Example: for open suites ["C:\proj\phpunit.xml", "PhpTools_TestSuite", "FooTest"],
            // the config is the first, the suite is the second, and the class is "FooTest".
            string xml = null, test = null, cls = null;

            for (int i = 0; i < _suites.Count; ++i)
            {
                var name = _suites[i];
                if (xml == null && (name.EndsWith(".xml") || name.EndsWith(".xml.dist") || name.Equals(_phpUnitConfigFileTmp, StringComparison.InvariantCultureIgnoreCase)))
                {
                    xml = name;
                }
                else if (test == null && name == "PhpTools_TestSuite")
                {
                    test = name;
                }
                else if (cls == null && (name.IndexOf('\\') >= 0 || test != null))
                {
                    cls = name;
                }
            }

            // Falls back to the loaded config's file name when no config suite is open.
            phpunitxml = xml ?? _config.PhpUnitConfig?.FileName;
            suitename = test;
            classname = cls;
        }

        void _testStarted(string name, string location = null)
        {
            // A data-provider run such as "testAdd with data set #1" is cut at the last " with "
            // to "testAdd", so all its runs map to one test.
            var idx = name.LastIndexOf(" with ");
            if (idx >= 0)
            {
                name = name.Substring(0, idx); // name without data set name
            }

            GetCurrentSuite(out var xml, out var suite, out var cls);
            // The name becomes "<config path>.<class>.<normalized name>" in lower case. A null
            // config or class leaves its part empty, e.g. "..testadd".
            var test = new TestCase(string.Format("{0}{1}{2}{3}{4}", _config.PhpUnitConfig?.FileName, '.', cls, '.', name.NormalizeTestNameForFQN()).ToLowerInvariant()/*lower because of different drive[:] sensitivity*/, Constants.ExecutorUri, _config.Source)
            {
                DisplayName = name,
            };

            // A pending result that never finished is replaced here and is never reported.
            _current = new TestResult(test);
            _current.StartTime = DateTimeOffset.Now;

            // HandleLine passes group 4, which is an empty string when no hint is present, so
            // calls from there always record a start.
            if (location != null)
            {
                _handle.RecordStart(test);
            }
        }

        void _testFinished(string name, long duration_ms, TestOutcome outcome, TestMessage? error = default, TestMessage? message = default)
        {
            // Nothing is recorded without a pending test or when the config's Source is null.
            if (_current?.TestCase is TestCase test && test.Source != null)
            {
                _current.EndTime = DateTimeOffset.Now;
                // Duration comes from the message in milliseconds, while the start and end times
                // are the local clock times at which the lines were read.
                _current.Duration = TimeSpan.FromMilliseconds(duration_ms);
                _current.Outcome = outcome;
                if (error.HasValue)
                {
                    _current.ErrorMessage = error.Value.message;
                    _current.ErrorStackTrace = error.Value.stacktrace;
                }
                if (message.HasValue)
                {
                    _current.Messages.Add(new TestResultMessage(TestResultMessage.StandardOutCategory, message.Value.message));
                }

                _handle.RecordResult(_current);
                _handle.RecordEnd(_current.TestCase, _current.Outcome);

                // Clearing the pending result makes any later finishing line for the same test a
                // no-op.
                _current = null;
            }
        }

        void _suiteFinished(string name)
        {
            // Suites normally close in reverse order, so the last entry is removed. Otherwise the
            // last occurrence of the name goes; an unknown name is reported as an error and
            // parsing continues.
            var lastsuite = _suites.LastOrDefault();
            if (name == lastsuite)
            {
                _suites.RemoveAt(_suites.Count - 1); // last
            }
            else
            {
                var idx = _suites.LastIndexOf(name);
                if (idx >= 0)
                {
                    _suites.RemoveAt(idx);
                }
                else
                {
                    _handle.SendMessage(TestMessageLevel.Error, $"Unexpected finished suite '{name}'.");
                } 
            }
        }

        void IDisposable.Dispose()
        {
            // Only sets a flag, so the next TryReadLine returns false and Parse ends; the reader
            // is not closed here.
            _disposed = true;
        }
    }
}
