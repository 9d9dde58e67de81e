/*
 * Turns PhpUnit's marker-based text output into test platform results. Parse first skips to "TESTS
 * START", logging earlier non-blank lines. It then handles each line by prefix: "test:" opens a
 * new current case whose result defaults to passed, "line:" and "time:" fill details, and FAIL and
 * SKIPPED regions, "TEST END" or a fatal error line complete it. ParseError and ParseRegion
 * consume lines through the same ReadNextLine, sharing the line, current and currentResult fields.
 */
using System;
using System.Globalization;
using System.Text;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

namespace PHP.TestAdapter
{
    public class PhpUnitOutputParser
    {
        private readonly System.IO.StreamReader reader;
        private readonly IFrameworkHandle handle;
        private readonly PhpTestingConfig config;

        /// <summary>
        /// Replaced at each "test:" line and used by every later branch until the next one.
        /// </summary>
        private TestCase current;
        private TestResult currentResult;
        /// <summary>
        /// Latest line read, shared by Parse and the helpers; after a helper returns it holds the
        /// end token, or null at end of output.
        /// </summary>
        private string line;
        /// <summary>
        /// Latches true at end of output or on cancellation, so later reads return false without
        /// touching the reader.
        /// </summary>
        private bool done = false;

        public PhpUnitOutputParser(System.IO.StreamReader reader, IFrameworkHandle handle, PhpTestingConfig config)
        {
            this.reader = reader;
            this.handle = handle;
            this.config = config;
        }

        /// <summary>
        /// Must be set before Parse: ReadNextLine invokes it before every read.
        /// </summary>
        public Func<bool> Canceled { get; set; }
        public string[] PathsToStrip { get; set; }

        public void Parse()
        {
            Logger.Log("ParseOutput: stripping paths: " + string.Join(", ", PathsToStrip));

            ParseInit();

            while (ReadNextLine())
            {
                // E.g. "test:App\FooTest::testBar;..." gives arr[0] "App\FooTest::testBar" and
                // then "App.FooTest.testBar"; fields after the first ';' are ignored.
                if (line.StartsWith("test:", StringComparison.Ordinal))
                {
                    line = line.Substring("test:".Length);
                    string[] arr = line.Split(';');
                    string testFQN = arr[0].Replace('\\', '.').Replace("::", ".");

                    var testCase = config.GetTestCaseByQualifiedName(testFQN);

                    // A new TestCase is created rather than reusing the discovered one, so the
                    // result is matched by name; the name stands in as the source when it is unknown.
                    this.current = new TestCase(testFQN, Constants.ExecutorUri, testCase != null ? testCase.Source : testFQN);

                    // A test stays passed unless a FAIL region or fatal error line changes the
                    // outcome before it is recorded.
                    this.currentResult = new TestResult(current)
                    {
                        Outcome = TestOutcome.Passed
                    };

                    handle.RecordStart(this.current);
                }
                else if (line.StartsWith("line:", StringComparison.Ordinal))
                {
                    int lineNumber;
                    // An unparsable value is ignored and the line number stays as it was.
                    if (Int32.TryParse(line.Substring("line:".Length), NumberStyles.Any, CultureInfo.InvariantCulture, out lineNumber))
                    {
                        this.current.LineNumber = lineNumber;
                    }
                }
                else if (line.StartsWith("time:", StringComparison.Ordinal))
                {
                    double seconds;
                    // E.g. "time:0.25" gives a duration of 250 milliseconds.
                    if (double.TryParse(line.Substring("time:".Length), NumberStyles.Any, CultureInfo.InvariantCulture, out seconds))
                    {
                        this.currentResult.Duration = TimeSpan.FromSeconds(seconds);
                    }
                }
                else if (line.StartsWith("FAIL START", StringComparison.Ordinal))
                {
                    ParseError();
                }
                else if (StringUtils.StartsWithOrdinal(line, "SKIPPED START"))
                {
                    // The skip text becomes the message, and the result and end are recorded right
                    // away.
                    this.currentResult.ErrorMessage = ParseRegion("SKIPPED END");
                    this.currentResult.Outcome = TestOutcome.Skipped;
                    this.handle.RecordResult(this.currentResult);
                    this.handle.RecordEnd(this.current, this.currentResult.Outcome);
                }
                else if (line.StartsWith("TEST END", StringComparison.Ordinal))
                {
                    // Records whatever outcome and messages have accumulated since the "test:"
                    // line.
                    this.handle.RecordResult(this.currentResult);
                    this.handle.RecordEnd(this.current, this.currentResult.Outcome);
                }
                else if (line.IndexOf("Fatal Error", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // A fatal error before any "test:" line has no result yet, so it goes to the
                    // log as an error.
                    if (this.currentResult == null)
                    {
                        handle.SendMessage(TestMessageLevel.Error, line);
                        continue;
                    }
                    // The fatal line, matched case-insensitively anywhere in the line, fails and
                    // records the current test.
                    currentResult.Outcome = TestOutcome.Failed;
                    this.currentResult.ErrorMessage = line + "\nDue to fatal error PhpUnit might not finish execution of some other tests. \nPlease correct the error above and re-run the tests.";
                    this.handle.RecordResult(this.currentResult);
                    this.handle.RecordEnd(this.current, this.currentResult.Outcome);
                }
            }
        }

        /// <summary>
        /// If "TESTS START" never appears, all output goes to the log as information and Parse's
        /// loop then ends at once, because done is latched.
        /// </summary>
        private void ParseInit()
        {
            while (ReadNextLine())
            {
                if (line.StartsWith("TESTS START", StringComparison.Ordinal))
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(line))
                {
                    handle.SendMessage(TestMessageLevel.Informational, line);
                }
            }
        }

        private void ParseError()
        {
            // Failed is set before reading, so it holds even if output ends inside the region.
            this.currentResult.Outcome = TestOutcome.Failed;
            StringBuilder errors = new StringBuilder();

            while (ReadNextLine())
            {
                if (line.StartsWith("FAIL END", StringComparison.Ordinal))
                {
                    if (errors.Length > 0)
                    {
                        // Loose lines go in as one standard-error message; clearing the buffer
                        // keeps the check after the loop from adding them twice.
                        this.currentResult.Messages.Add(new TestResultMessage(TestResultMessage.StandardErrorCategory, errors.ToString()));
                        errors.Clear();
                    }
                    break;
                }

                if (StringUtils.StartsWithOrdinal(line, "ASSERTION EXCEPTION START"))
                {
                    // A later exception region overwrites the message of an earlier one.
                    this.currentResult.ErrorMessage = ParseRegion("ASSERTION EXCEPTION END");
                }
                else if (StringUtils.StartsWithOrdinal(line, "EXCEPTION START"))
                {
                    this.currentResult.ErrorMessage = ParseRegion("EXCEPTION END");
                }
                else if (StringUtils.StartsWithOrdinal(line, "STACK TRACE START"))
                {
                    this.currentResult.ErrorStackTrace = ParseRegion("STACK TRACE END");
                }
                else if (!string.IsNullOrWhiteSpace(line))
                {
                    // Configured path prefixes are removed only from these loose lines; region
                    // text is kept verbatim.
                    errors.AppendLine(StringUtils.RemovePaths(line, this.PathsToStrip));
                }
            }

            // Reached with text only when output ended or was canceled before "FAIL END".
            if (errors.Length > 0)
            {
                this.currentResult.Messages.Add(new TestResultMessage(TestResultMessage.StandardErrorCategory, errors.ToString()));
            }
        }

        /// <summary>
        /// Collects lines up to an end token matched case-insensitively at line start; the end line
        /// is excluded. If output ends first, it returns what was gathered.
        /// </summary>
        private string ParseRegion(string endToken)
        {
            StringBuilder result = new StringBuilder();

            while (ReadNextLine())
            {
                if (line.StartsWith(endToken, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                result.AppendLine(line);
            }

            return result.ToString();
        }

        private bool ReadNextLine()
        {
            // Cancellation is checked before every read, so a cancel stops parsing mid-region as
            // well.
            if (Canceled() || done)
            {
                done = true;
                return false;
            }

            line = reader.ReadLine();
            done = line == null;

            Logger.Log("PhpTestExecutor: PhpUnit output line: " + line);

            return !done;
        }
    }
}
