/*
 * Supplies completion and evaluation data for PHP magic constants such as __FILE__, __LINE__ and
 * __CLASS__. Each instance holds one pseudo-constant kind and a CodeSenseContext describing the
 * current file, routine and type. TryGetValue derives the value from that context, and KnownValue
 * formats it as literal text. KnownType and GetType give int for __LINE__ and string for the other
 * listed kinds. Summaries come from the optional summary tables and are null when none were given.
 */
using System;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using System.Globalization;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    sealed class PseudoConstNode : IConstantNode
    {
        /// <summary>
        /// Pseudoconstant type.
        /// </summary>
        readonly PseudoConstUse.Types _type;

        /// <summary>
        /// Summaries table.
        /// </summary>
        readonly ISummaryTables _summaries;

        /// <summary>
        /// Current context.
        /// </summary>
        readonly CodeSenseContext _ctx;

        public PseudoConstNode(PseudoConstUse.Types type, ISummaryTables summaries, CodeSenseContext ctx)
        {
            _type = type;
            _summaries = summaries;
            _ctx = ctx;
        }

        #region IConstantNode, Name

        public QualifiedName QualifiedName
        {
            get
            {
                switch (_type)
                {
                    // An unlisted kind throws, and because Name is read from this qualified name,
                    // Name throws for it as well.
                    default: throw new ArgumentException();
                    case PseudoConstUse.Types.Line: return new QualifiedName(new Name("__LINE__"));
                    case PseudoConstUse.Types.File: return new QualifiedName(new Name("__FILE__"));
                    case PseudoConstUse.Types.Function: return new QualifiedName(new Name("__FUNCTION__"));
                    case PseudoConstUse.Types.Dir: return new QualifiedName(new Name("__DIR__"));
                    case PseudoConstUse.Types.Method: return new QualifiedName(new Name("__METHOD__"));
                    case PseudoConstUse.Types.Class: return new QualifiedName(new Name("__CLASS__"));
                    case PseudoConstUse.Types.Trait: return new QualifiedName(new Name("__TRAIT__"));
                    case PseudoConstUse.Types.Namespace: return new QualifiedName(new Name("__NAMESPACE__"));
                    case PseudoConstUse.Types.Property: return new QualifiedName(new Name("__PROPERTY__"));
                }
            }
        }

        public string KnownType
        {
            get
            {
                switch (_type)
                {
                    case PseudoConstUse.Types.Line:
                        return QualifiedName.Int.ToString();

                    case PseudoConstUse.Types.File:
                    case PseudoConstUse.Types.Dir:
                    case PseudoConstUse.Types.Class:
                    case PseudoConstUse.Types.Trait:
                    case PseudoConstUse.Types.Method:
                    case PseudoConstUse.Types.Function:
                    case PseudoConstUse.Types.Namespace:
                    case PseudoConstUse.Types.Property:
                        return QualifiedName.String.ToString();
                }

                //
                return null;
            }
        }

        /// <summary>
        /// Formats the value as literal text: null becomes NULL, strings are single-quoted,
        /// integers and doubles become digits, and booleans become TRUE or FALSE. A false return
        /// from TryGetValue, as for __LINE__, gives null instead. For example, __TRAIT__ outside a
        /// trait yields '' and __NAMESPACE__ with no current namespace yields NULL.
        /// </summary>
        public string KnownValue
        {
            get
            {
                object value;
                if (TryGetValue(out value))
                {
                    if (value == null)
                    {
                        return "NULL";
                    }
                    else if (value is string)
                    {
                        return '\'' + (string)value + '\'';
                    }
                    else if (value is int)
                    {
                        return ((int)value).ToString();
                    }
                    else if (value is long)
                    {
                        return ((long)value).ToString();
                    }
                    else if (value is bool)
                    {
                        return ((bool)value) ? "TRUE" : "FALSE";
                    }
                    else if (value is double)
                    {
                        // Invariant culture keeps '.' as the decimal separator whatever the
                        // machine's locale, so 1.5 is never written as 1,5.
                        return ((double)value).ToString(CultureInfo.InvariantCulture);
                    }
                }

                //
                return null;
            }
        }

        /// <summary>
        /// Get's constant's name.
        /// </summary>
        public string Name => this.QualifiedName.Name.Value;

        /// <summary>
        /// Gets constant's summary.
        /// </summary>
        public string Summary => _summaries?.GetPseudoConstantSummary(_type);

        /// <summary>
        /// Gets <see cref="NodeKind.Const"/>.
        /// </summary>
        public NodeKind Kind => NodeKind.Const;

        /// <summary>
        /// Gets type of the constant.
        /// </summary>
        public TypeRefMask GetType(ITypeRefContext ctx, ICallSiteContext binding)
        {
            // Mirrors KnownType: __LINE__ maps to the int mask, the string-valued kinds to the
            // string mask, and anything else to any type.
            switch (_type)
            {
                case PseudoConstUse.Types.Line:
                    return ctx.GetIntTypeMask();

                case PseudoConstUse.Types.File:
                case PseudoConstUse.Types.Dir:
                case PseudoConstUse.Types.Class:
                case PseudoConstUse.Types.Trait:
                case PseudoConstUse.Types.Method:
                case PseudoConstUse.Types.Function:
                case PseudoConstUse.Types.Namespace:
                case PseudoConstUse.Types.Property:
                    return ctx.GetStringTypeMask();
            }

            //
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Gets evaluated value of the constant at compile time.
        /// </summary>
        public bool TryGetValue(out object value)
        {
            // The value starts as null, so a kind that returns true without setting it reports a
            // known null value.
            value = null;

            switch (_type)
            {
                // Uses the context's file name after TrimFileScheme; __DIR__ takes the same path,
                // so the two constants agree.
                case PseudoConstUse.Types.File:
                    // Hardwired in Zend
                    value = _ctx.File.FileName.TrimFileScheme();
                    return true;

                // Path.GetDirectoryName drops the last path segment, so /src/app/index.php gives
                // /src/app.
                case PseudoConstUse.Types.Dir:
                    // Hardwired in Zend
                    value = System.IO.Path.GetDirectoryName(_ctx.File.FileName.TrimFileScheme());
                    return true;

                // The line is not evaluated here, so __LINE__ never has a known value.
                case PseudoConstUse.Types.Line:
                    return false;

                // Inside a function or method the value is the routine's full qualified name.
                // Elsewhere it stays null but the result is still true, so KnownValue shows NULL.
                case PseudoConstUse.Types.Function:
                    if (_ctx.RoutineElement is MethodDecl || _ctx.RoutineElement is FunctionDecl)
                    {
                        value = _ctx.Routine.Name.QualifiedName.ToString();
                    }

                    return true;

                // Needs both a method and an enclosing type, giving Foo::bar for type Foo and
                // method bar; otherwise the value is a known null.
                case PseudoConstUse.Types.Method:
                    if (_ctx.RoutineElement is MethodDecl && _ctx.TypeDecl != null)
                    {
                        value = _ctx.TypeDecl.QualifiedName.ToString() + "::" + _ctx.Routine.Name.QualifiedName.Name.Value;
                    }

                    return true;

                // Outside a type, or inside a trait, this kind returns false, leaving the value
                // unknown rather than a known null.
                case PseudoConstUse.Types.Class:
                    if (_ctx.TypeDecl != null && ((_ctx.TypeDecl.MemberAttributes & PhpMemberAttributes.Trait) == 0))
                    {
                        value = _ctx.TypeDecl.QualifiedName.ToString();
                        return true;
                    }
                    return false;

                // Outside a trait the value is known to be an empty string, so KnownValue shows
                // ''.
                case PseudoConstUse.Types.Trait:
                    if (_ctx.TypeDecl != null && ((_ctx.TypeDecl.MemberAttributes & PhpMemberAttributes.Trait) != 0))
                    {
                        value = _ctx.TypeDecl.QualifiedName.ToString();
                    }
                    else
                    {
                        value = string.Empty;
                    }

                    return true;

                // Uses the PHP-form name of the current namespace when a naming context with a
                // current namespace exists; otherwise the value is a known null.
                case PseudoConstUse.Types.Namespace:
                    if (_ctx.Naming != null && _ctx.Naming.CurrentNamespace.HasValue) value = _ctx.Naming.CurrentNamespace.Value.NamespacePhpName;
                    return true;

                // Only a property hook routine yields a value: the name of the property that
                // SyntaxFacts resolves for that hook. Anywhere else the value is unknown.
                case PseudoConstUse.Types.Property:
                    {
                        var hook = _ctx.RoutineElement as PropertyHookDecl;
                        if (hook != null && SyntaxFacts.TryGetPropertyDesc(hook, out var property, out var type))
                        {
                            value = property.Name.Value;
                            return true;
                        }

                        //
                        return false;
                    }
            }

            // Unknown pseudoconstant value
            return false;
        }

        #endregion
    }
}
