/*
 * Holds PHP function signatures by function name, so callers can look up the parameter list for a
 * name. It is preloaded with four Twig runtime helpers and can be extended through AddMacro. Every
 * built-in parameter is built with Span.Invalid, since none has a source location.
 * GetFilterSignature returns null for names never registered, and IsAddedFilter ignores the
 * registry.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.Twig.Parser.FilterInterface
{
    public class BuiltInFilterInterface : IFilterInterface
    {

        /// <summary>
        /// Keys use the default string comparer, so lookups are exact and case-sensitive.
        /// </summary>
        private Dictionary<string, Signature> _register = new Dictionary<string, Signature>();

        public BuiltInFilterInterface()
        {
            // Parameter order follows the PHP function, and env is typed as the Twig environment
            // class. A null last argument to FormalParam.Create marks a required parameter, while
            // a literal there is its default. So date is required, and format and timezone default
            // to null.
            _register["twig_date_format_filter"] = new Signature(byReference: false, new[] {
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "env"), new ClassTypeRef(Span.Invalid, TwigParser.Twig_Environment_2), FormalParam.Flags.None, null),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "date"), null, FormalParam.Flags.None, null),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "format"), null, FormalParam.Flags.None, new NullLiteral(Span.Invalid)),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "timezone"), null, FormalParam.Flags.None, new NullLiteral(Span.Invalid))
            }, Span.Invalid);

            // Here date is optional too, defaulting to null, so only env is required.
            _register["twig_date_converter"] = new Signature(byReference: false, new[] {
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "env"), new ClassTypeRef(Span.Invalid, TwigParser.Twig_Environment_2), FormalParam.Flags.None, null),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "date"), null, FormalParam.Flags.None, new NullLiteral(Span.Invalid)),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "timezone"), null, FormalParam.Flags.None, new NullLiteral(Span.Invalid)),
            }, Span.Invalid);

            // The first three parameters are required. variables defaults to an empty array, and
            // the three flags default to the boolean literals shown in the PHP comment.
            _register["twig_include"] = new Signature(byReference: false, new[] {
                /*
                 * function twig_include(Environment $env, $context, $template, $variables = array(), $withContext = true, $ignoreMissing = false, $sandboxed = false)
                 */
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "env"), new ClassTypeRef(Span.Invalid, TwigParser.Twig_Environment_2), FormalParam.Flags.None, null),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "context"), null, FormalParam.Flags.None, null),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "template"), null, FormalParam.Flags.None, null),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "variables"), null, FormalParam.Flags.None, ArrayEx.CreateArray(Span.Invalid, new ArrayItem[0], false)),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "withContext"), null, FormalParam.Flags.None, new BoolLiteral(Span.Invalid, true)),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "ignoreMissing"), null, FormalParam.Flags.None, new BoolLiteral(Span.Invalid, false)),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "sandboxed"), null, FormalParam.Flags.None, new BoolLiteral(Span.Invalid, false)),
            }, Span.Invalid);


            // Unlike the date helpers, this one takes no environment parameter; side defaults to
            // the string literal both.
            _register["twig_trim_filter"] = new Signature(byReference: false, new[] {
                /*
                 * function twig_trim_filter($string, $characterMask = null, $side = 'both')
                 */
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "string"), null, FormalParam.Flags.None, null),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "characterMask"), null, FormalParam.Flags.None, new NullLiteral(Span.Invalid)),
                FormalParam.Create(Span.Invalid, new VariableNameRef(Span.Invalid, "side"), null, FormalParam.Flags.None, StringLiteral.Create(Span.Invalid, "both")),
            }, Span.Invalid);
        }

        /// <summary>
        /// Returns false for every name, including names registered by the constructor or by
        /// AddMacro.
        /// </summary>
        public bool IsAddedFilter(string filterName)
        {
            return false;
        }

        /// <summary>
        /// Adds or replaces by name, so a macro with the same name as a built-in overwrites the
        /// built-in signature.
        /// </summary>
        public void AddMacro(string name, Signature signature)
        {
            _register[name] = signature;
        }

        /// <summary>
        /// Returns the stored signature, or null when the name was never registered.
        /// </summary>
        public Signature? GetFilterSignature(string filterName)
        {
            if (_register.TryGetValue(filterName, out var func))
            {
                return func;
            }
            return null;
        }
    }
}
