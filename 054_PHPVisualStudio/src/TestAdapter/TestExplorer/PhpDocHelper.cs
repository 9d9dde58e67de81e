/*
 * Turns PHPDoc annotations on a PHP test method into Test Explorer "Group" traits. GetGroupTraits
 * hands the method's doc block to GetGroups, which lazily yields names from group tags and maps
 * size tags to fixed names; it drops blank names before adding traits.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.TestAdapter.Common;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    public static class PhpDocHelper
    {
        public static void GetGroupTraits(MethodDecl method, TraitCollection traits)
        {
            // A method without a doc block gets no traits.
            if (method.PHPDoc == null)
            {
                return;
            }

            foreach (var group in GetGroups(method.PHPDoc))
            {
                // Group tags can yield empty or whitespace-only names, which are skipped.
                if (!string.IsNullOrWhiteSpace(group))
                {
                    traits.Add(new Trait("Group", group));
                }
            }
        }

        public static IEnumerable<string> GetGroups(PHPDocBlock phpDocBlock)
        {
            foreach (PHPDocBlock.Element element in phpDocBlock.Elements)
            {
                if (element is PHPDocBlock.GroupTag groupTag)
                {
                    yield return groupTag.Group;
                }
                else if (element is PHPDocBlock.UnknownTextTag unknownTextTag)
                {
                    // Size tags match case-insensitively, so "@LARGE" yields "large"; any other
                    // unknown tag yields nothing.
                    if (String.Equals(unknownTextTag.TagName, "@large", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return "large";
                    }
                    else if (String.Equals(unknownTextTag.TagName, "@medium", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return "medium";
                    }
                    else if (String.Equals(unknownTextTag.TagName, "@small", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return "small";
                    }
                }
            }
        }
    }
}
