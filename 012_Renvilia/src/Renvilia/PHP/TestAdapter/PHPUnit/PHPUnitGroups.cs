/*
 * Collects PHPUnit group names for a test element into a set passed in by the caller. It reads two
 * sources: PHP attributes from the PHPUnit\Framework\Attributes namespace, and docblock tags. The
 * LangElement overload reads the attributes first. It then passes the element's PHPDoc to the
 * docblock overload. Last, it recurses into the containing type, so a method also picks up its
 * class's groups. The set is only ever added to, so duplicates collapse and results build up
 * across calls.
 */
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using System.Collections.Generic;
using System.Linq;
using System;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.TestAdapter.PHPUnit
{
    public static class PHPUnitGroups
    {
        public static void GetGroups(HashSet<string> result, IDocBlock docblock)
        {
            if (docblock != null)
            {
                foreach (var tag in docblock)
                {
                    GroupTag gt = tag as GroupTag;
                    if (gt != null)
                    {
                        result.Add(gt.Group);
                    }
                    else
                    {
                        var ugt = tag as UnknownTag;
                        if (ugt != null)
                        {
                            // SizeTest
                            if (string.Equals(ugt.Name, "large", StringComparison.OrdinalIgnoreCase))
                            {
                                result.Add("large");
                            }
                            else if (string.Equals(ugt.Name, "medium", StringComparison.OrdinalIgnoreCase))
                            {
                                result.Add("medium");
                            }
                            else if (string.Equals(ugt.Name, "small", StringComparison.OrdinalIgnoreCase))
                            {
                                result.Add("small");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Namespace segments that an attribute's class name must match, checked with
        /// EnumerationUtils.ArrayValueEquals. A Group attribute whose class lives in another
        /// namespace is skipped.
        /// </summary>
        readonly static Name[] s_PHPUnit_Framework_Attributes = new Name[] { new Name("PHPUnit"), new Name("Framework"), new Name("Attributes") };

        public static void GetGroups(HashSet<string> result, LangElement element)
        {
            if (element == null)
            {
                return;
            }

            // Attributes, can either derive from GroupAttribute or Test Attribute.
            var attributeGroups = element.GetAttributes();
            for (int i = 0; i < attributeGroups.Count; i++)
            {
                // Null attribute-group entries and empty groups are skipped.
                var groups = attributeGroups[i]?.Attributes;
                if (groups != null && groups.Length != 0)
                {
                    for (var j = 0; j < groups.Length; j++)
                    {
                        var attr = groups[j];

                        // Only attributes that reference a named class can qualify. Other class
                        // references are ignored.
                        if (attr.ClassRef is INamedTypeRef namedClassRef
                            && EnumerationUtils.ArrayValueEquals(namedClassRef.ClassName.Namespaces, s_PHPUnit_Framework_Attributes))
                        {
                            var name = namedClassRef.ClassName.Name;
                            // [PHPUnit\Framework\Attributes\Group(name: 'a')]
                            if (name.Equals("Group"))
                            {
                                // The argument is looked up by position 0 and by the name "name".
                                // A group is added only when that argument is a string literal, so
                                // a constant or an expression adds nothing.
                                if (attr.CallSignature.Parameters.GetParamExpr(0, "name").IsStringLiteral(out var group))
                                {
                                    result.Add(group);
                                }
                            }
                            // [PHPUnit\Framework\Attributes\Small | Medium | Large]
                            else if (name.Equals("Small") || name.Equals("Medium") || name.Equals("Large"))
                            {
                                // Lower-casing makes the attribute form match the docblock form:
                                // both Large and @large give "large".
                                result.Add(name.Value.ToLowerInvariant());
                            }
                        }
                    }
                }
            }

            // PHPDoc
            GetGroups(result, element.GetPHPDoc());

            // containing type has same groups ?
            var type = element.ContainingType;
            // This check ends the recursion when an element is its own containing type. A method's
            // call goes on to its class, and a null containing type returns at once in the next
            // call.
            if (ReferenceEquals(type, element) == false)
            {
                GetGroups(result, type);
            }
        }
    }
}
