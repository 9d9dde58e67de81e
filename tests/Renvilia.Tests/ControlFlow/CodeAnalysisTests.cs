/*
 * Tests the error analysis of a single PHP function. Analyse runs
 * TypeAnalysisTests.AnalyseFunction with the given flags, collects the errors through ErrorList
 * and requires the handler to have been called. Most tests pick an error by the id in its
 * ErrorInfo and use At to compare the source text under its span with the expected name. The
 * parentheses tests add ReportUnnecessaryParentheses to All and look for
 * UnnecessaryParenthesesError.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Xunit;

namespace Renvilia.Tests.ControlFlow
{
    public class CodeAnalysisTests
    {
        /// <summary>
        /// Records every error list passed to HandleErrors. Handled tells a run that reported no
        /// errors apart from one that never reached the handler.
        /// </summary>
        sealed class ErrorList : IErrorsHandler
        {
            public readonly List<CommonError> Errors = new List<CommonError>();

            public bool Handled { get; private set; }

            public void HandleErrors(IRoutine routine, IList<CommonError> errors)
            {
                Handled = true;
                Errors.AddRange(errors);
            }
        }

        static List<CommonError> Analyse(string code, ErrorAnalysisSettings.Flags flags = ErrorAnalysisSettings.Flags.All)
        {
            var errors = new ErrorList();
            TypeAnalysisTests.AnalyseFunction(code, errors, flags);
            Assert.True(errors.Handled);
            return errors.Errors;
        }

        /// <summary>
        /// Cuts the error's span out of the code, so a test checks where an error points and not
        /// only that it exists.
        /// </summary>
        static string At(string code, CommonError error) => error.Span.GetText(code);

        [Fact]
        public void UnknownFunctionIsReportedAtItsName()
        {
            const string code = "<?php function f() { return undefined_function(1); }";
            // Single requires exactly one error of any kind and returns it.
            var error = Assert.Single(Analyse(code));

            Assert.Equal(417, error.ErrorInfo.Id);
            Assert.Equal("undefined_function", At(code, error));
            Assert.Contains("undefined_function", error.ToString());
        }

        [Fact]
        public void UnknownClassIsReportedAtItsName()
        {
            const string code = "<?php function f() { return new UnknownClass(); }";
            // Other errors may come as well. Single requires only one error with this id.
            var error = Assert.Single(Analyse(code), e => e.ErrorInfo.Id == 413);

            Assert.Equal("UnknownClass", At(code, error));
        }

        [Fact]
        public void UndefinedVariableIsReportedAtTheVariable()
        {
            const string code = "<?php function f() { return $undefined; }";
            var error = Assert.Single(Analyse(code));

            Assert.Equal(1412, error.ErrorInfo.Id);
            Assert.Equal("$undefined", At(code, error));
        }

        [Fact]
        public void VariableDefinedOnOneBranchOnlyMayBeUndefined()
        {
            // $x is assigned only when $c is truthy, so the return may read it while it is unset.
            const string code = "<?php function f($c) { if ($c) { $x = 1; } return $x; }";
            var error = Assert.Single(Analyse(code));

            Assert.Equal(1412, error.ErrorInfo.Id);
        }

        [Fact]
        public void TooFewArgumentsAreReportedAtTheCalledName()
        {
            // The closure needs two arguments but gets one, and the test expects the error on the
            // variable that holds the closure.
            const string code = "<?php function f() { $g = function ($a, $b) { return $a; }; return $g(1); }";
            var error = Assert.Single(Analyse(code), e => e.ErrorInfo.Id == 423);

            Assert.Equal("$g", At(code, error));
        }

        [Fact]
        public void EndlessLoopAfterReturnIsAnalysed()
        {
            // Runs on the thread pool with a 30-second limit, so a hang fails the test instead of
            // blocking the run. The endless loop sits after the return.
            var analysis = System.Threading.Tasks.Task.Run(() => Analyse("<?php function f() { return 1; for (;;) { } }"));

            Assert.True(analysis.Wait(System.TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ParenthesesAroundOrInsideAndAreKept()
        {
            const ErrorAnalysisSettings.Flags flags = ErrorAnalysisSettings.Flags.All | ErrorAnalysisSettings.Flags.ReportUnnecessaryParentheses;

            // && binds tighter than ||. The parentheses around || inside && change the grouping,
            // while those around && inside || do not.
            Assert.DoesNotContain(Analyse("<?php function f($a, $b, $c) { return ($a || $b) && $c; }", flags), e => e is UnnecessaryParenthesesError);
            Assert.Contains(Analyse("<?php function f($a, $b, $c) { return ($a && $b) || $c; }", flags), e => e is UnnecessaryParenthesesError);
        }

        [Fact]
        public void ParenthesesThatChangeTheResultAreKept()
        {
            const ErrorAnalysisSettings.Flags flags = ErrorAnalysisSettings.Flags.All | ErrorAnalysisSettings.Flags.ReportUnnecessaryParentheses;

            // Bitwise | binds looser than &, and a - (b + c) differs from a - b + c, so neither
            // pair of parentheses may be reported.
            Assert.DoesNotContain(Analyse("<?php function f($a, $b, $c) { return ($a | $b) & $c; }", flags), e => e is UnnecessaryParenthesesError);
            Assert.DoesNotContain(Analyse("<?php function f($a, $b, $c) { return $a - ($b + $c); }", flags), e => e is UnnecessaryParenthesesError);
        }

        [Fact]
        public void CleanCodeHasNoErrors()
        {
            // Every variable is defined and every path returns, so with all flags on no error of
            // any kind is expected.
            Assert.Empty(Analyse("<?php function f($a) { $b = $a + 1; if ($b > 2) { return $b; } return 0; }"));
        }
    }
}
