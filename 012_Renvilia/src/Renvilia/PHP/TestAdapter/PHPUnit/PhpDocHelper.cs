/*
 * Turns a PHP doc block into PHPUnit-style group names, yielding each group tag's value and
 * mapping unknown tags named large, medium or small to those names.
 */
using Renvilia.PHP.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using System.Collections.Generic;

namespace Renvilia.PHP.TestAdapter.PHPUnit
{
    public static class PhpDocHelper
    {
        public static IEnumerable<string> GetGroups(IDocBlock docblock)
        {
            // Because this is an iterator, a null doc block yields an empty sequence when
            // enumerated.
            if (docblock != null)
            {
                var entries = docblock.GetEnumerator();
                while (entries.MoveNext())
                {
                    // Unknown size tags match case-insensitively and yield lowercase, so @Large
                    // gives "large"; other tags are skipped.
                    var e = entries.Current;
                    // Names follow doc block order without removing duplicates.
                    if (e is GroupTag group) yield return group.Group;
                    else if (e is UnknownTag unkown)
                    {
                        // @large
                        if (string.Equals(unkown.Name, "large", System.StringComparison.OrdinalIgnoreCase)) yield return "large";

                        // @medium
                        else if (string.Equals(unkown.Name, "medium", System.StringComparison.OrdinalIgnoreCase)) yield return "medium";

                        // @small
                        else if (string.Equals(unkown.Name, "small", System.StringComparison.OrdinalIgnoreCase)) yield return "small";
                    }
                }
            }
        }
    }
}
