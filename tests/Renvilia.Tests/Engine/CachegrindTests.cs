/*
 * Parses an in-memory xdebug-style profile and checks the resulting model: header values,
 * per-function costs summed over repeated entries, each caller's calls in file order, reverse
 * lookup of callers, and a depth-first walk from the root. Both tests parse the same shared line
 * array afresh.
 */
using System.Linq;
using Renvilia.PHP.Profiler.Cachegrind;
using Renvilia.PHP.Profiler.Cachegrind.Query;
using Xunit;

namespace Renvilia.Tests.Engine
{
    public class CachegrindTests
    {
        // xdebug writes the callees' entries before the caller's, which then lists its calls.
        static readonly string[] Profile =
        {
            "version: 1",
            "creator: xdebug 3.3.0 (PHP 8.3.0)",
            "cmd: /var/www/index.php",
            "events: Time_(10ns) Memory_(bytes)",
            "",
            "fl=(1) /var/www/index.php",
            "fn=(1) helper",
            "10 5 100",
            "",
            "fl=(2) php:internal",
            "fn=(2) php::strlen",
            "0 2 8",
            "",
            "fl=(1)",
            "fn=(2)",
            "0 3 16",
            "",
            "fl=(1)",
            "fn=(3) {main}",
            "1 20 300",
            "cfl=(1)",
            "cfn=(1)",
            "calls=1 0 0",
            "12 5 100",
            "cfl=(2)",
            "cfn=(2)",
            "calls=1 0 0",
            "13 2 8",
            "cfl=(2)",
            "cfn=(2)",
            "calls=1 0 0",
            "14 3 16",
        };

        [Fact]
        public void ParsesFunctionsCostsAndCalls()
        {
            var model = CachegrindFileParser.Parse("cachegrind.out.1", Profile);

            Assert.Equal("xdebug 3.3.0 (PHP 8.3.0)", model.Creator());
            Assert.Equal("/var/www/index.php", model.Cmd());

            // The uppercase query still finds php::strlen, so the lookup matches
            // case-insensitively on part of the name.
            var strlen = model.SelectFunctions("STRLEN").Single();
            Assert.True(strlen.IsPhpInternal);
            // The internal function reports Line -1 even though its cost line begins with 0.
            Assert.Equal(-1, strlen.Line);
            Assert.Equal(2, strlen.CallCount);
            // fn=(2) occurs twice, once under php:internal with 2 and 8 and once under fl=(1) with
            // 3 and 16, and both entries merge into one function: 2+3=5 time and 8+16=24 memory.
            // CallCount 2 comes from the two calls= blocks in {main}.
            Assert.Equal(5, strlen.SelfCost);
            Assert.Equal(24, strlen.SelfMemory);

            var main = model.SelectFunctions("{main}").Single();
            Assert.Equal(20, main.SelfCost);
            var calls = main.EnumerateCalls(model).ToList();
            Assert.Equal(new[] { "helper", "php::strlen", "php::strlen" }, calls.Select(c => c.Callee.Name));
            Assert.Equal(new[] { 12, 13, 14 }, calls.Select(c => c.Line));
            Assert.Equal(new long[] { 5, 2, 3 }, calls.Select(c => c.Cost));

            // {main} calls strlen twice, so Distinct is needed to reduce the callers to one name.
            var callers = model.SelectCallsTo(strlen).Select(c => c.Item1.Name).Distinct();
            Assert.Equal(new[] { "{main}" }, callers);
            // Only three functions result, because the repeated fn=(2) does not create a new one.
            Assert.Equal(3, model.SelectFunctions().Count());
        }

        [Fact]
        public void DepthFirstSearchWalksFromTheRootAndStopsWhereTheCallbackSays()
        {
            var model = CachegrindFileParser.Parse("cachegrind.out.1", Profile);

            var visited = new System.Collections.Generic.List<string>();
            // The callback gets the caller, the call and the callee. Returning true descends into
            // that callee's calls. Visiting is per call edge, so strlen is seen twice.
            model.DepthFirstSearch((caller, call, fn) => { visited.Add(fn.Name); return fn.Name == "{main}"; });
            Assert.Equal(new[] { "{main}", "helper", "php::strlen", "php::strlen" }, visited);
        }
    }
}
