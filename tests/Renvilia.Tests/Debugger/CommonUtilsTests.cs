/*
 * Checks the debugger helpers that recognize a whole object-id expression such as "$12", rewrite
 * ids in larger expressions through a callback, and compare file paths.
 */
using System;
using System.Collections.Generic;
using PHP.Project;
using Xunit;

namespace Renvilia.Tests.Debugger
{
    public class CommonUtilsTests
    {
        /// <summary>
        /// Surrounding spaces are allowed around an id. "$1-&gt;name" fails because more follows
        /// the id, "$a" has no digits and "$" is too short; whenever the result is false, the id
        /// comes back as 0.
        /// </summary>
        [Theory]
        [InlineData(" $12 ", true, 12)]
        [InlineData("$1->name", false, 0)]
        [InlineData("$a", false, 0)]
        [InlineData("$", false, 0)]
        public void IsObjectIdExpression_AcceptsOnlyAWholeObjectId(string expression, bool expected, long expectedId)
        {
            Assert.Equal(expected, CommonUtils.IsObjectIdExpression(expression.AsSpan(), out long id));
            Assert.Equal(expectedId, id);
        }

        [Fact]
        public void ReplaceObjectIdExpression_ReplacesIdsOutsideStringsOnly()
        {
            var seen = new List<long>();
            // $1 and $23 are replaced. '$4' and "$5" lie inside string literals and $$6 follows a
            // second dollar sign, so all three stay. The callback sees the ids in order: 1, then
            // 23.
            var resolver = new CommonUtils.ObjectIDExpressionResolver("$1->a + $23['x'] . '$4' . \"$5\" . $$6");

            Assert.True(resolver.ReplaceObjectIdExpression(id => { seen.Add(id); return "O" + id; }, out string result));

            Assert.Equal("O1->a + O23['x'] . '$4' . \"$5\" . $$6", result);
            Assert.Equal(new long[] { 1, 23 }, seen);
        }

        [Fact]
        public void ReplaceObjectIdExpression_WithoutIds_KeepsTheExpression()
        {
            var resolver = new CommonUtils.ObjectIDExpressionResolver("$a . 'it\\'s $1'");

            // The escaped quote does not end the single-quoted string, so $1 remains inside it.
            // With nothing replaced, the method returns false and gives the text back unchanged.
            Assert.False(resolver.ReplaceObjectIdExpression(id => "X", out string result));
            Assert.Equal("$a . 'it\\'s $1'", result);
        }

        /// <summary>
        /// A trailing separator and letter case do not matter; two nulls count as the same path,
        /// and a path against null does not.
        /// </summary>
        [Theory]
        [InlineData("/var/www/site/", "/var/www/site", true)]
        [InlineData("/var/www/Site", "/var/www/site", true)]
        [InlineData("/var/www/site", "/var/www/other", false)]
        [InlineData(null, null, true)]
        [InlineData("/var/www", null, false)]
        public void IsSamePath_IgnoresTrailingSeparatorAndCase(string path1, string path2, bool expected)
        {
            Assert.Equal(expected, CommonUtils.IsSamePath(path1, path2));
        }
    }
}
