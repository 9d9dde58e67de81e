/*
 * Holds one Laravel route's name, description, URI and source location. It also offers two static
 * helpers for analysis. One pulls "{name}" and "{name?}" placeholders out of a URI string, with
 * their spans. The other recognizes a static Route call in the PHP syntax tree. It returns that
 * call's URI argument and, when the call sits in a closure inside a chain containing a prefix
 * call, that call's constant prefix string.
 */
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    public class LaravelRoute
    {
        [JsonIgnore]
        public string FilePath { get; set; }

        [JsonIgnore]
        public ShortPosition FilePosition { get; set; }

        [JsonPropertyName("name")]
        public string RouteName { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// Recomputed from Uri on each enumeration; nothing is cached.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<RouteParameter> Parameters => GetRouteParametersFromUri(Uri);

        public struct RouteParameter
        {
            public string name;
            public bool optional;
            /// <summary>
            /// Covers the whole placeholder, including both braces and any "?".
            /// </summary>
            public Span span;
        }

        /// <summary>
        /// For "user/{id}/post/{slug?}" this yields id (required, span 5..9) and slug (optional,
        /// span 15..22). A null or empty uri yields nothing.
        /// </summary>
        public static IEnumerable<RouteParameter> GetRouteParametersFromUri(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            { 
                yield break;
            }

            for (int i = 0; i < uri.Length;)
            {
                var brace = uri.IndexOf('{', i);
                if (brace < 0)
                {
                    break;
                }

                // Moving past the brace before validating means a malformed placeholder is skipped
                // and the scan always advances.
                i = brace + 1;

                var nameStart = brace + 1;
                var nameEnd = nameStart;

                var optional = false;

                // Names contain only letters and underscores. In "{id2}" the name stops at '2', no
                // '}' follows, and nothing is yielded.
                for (; nameEnd < uri.Length && (char.IsLetter(uri[nameEnd]) || uri[nameEnd] == '_'); nameEnd++)
                {
                    // empty loop
                }

                // Requires a non-empty name and at least one more character. "{}" and a name
                // running to the end of the string are ignored.
                if (nameEnd < uri.Length && nameEnd > nameStart)
                {
                    i = nameEnd;

                    if (uri[nameEnd] == '?')
                    {
                        optional = true;
                        ++i;
                    }

                    // A parameter is yielded only when '}' comes right after the name or its '?'.
                    // Otherwise scanning resumes from i.
                    if (i < uri.Length && uri[i] == '}')
                    {
                        yield return new RouteParameter { name = uri.Substring(nameStart, nameEnd - nameStart), optional = optional, span = Span.FromBounds(brace, i + 1) };
                    }
                }
            }
        }

        /// <summary>
        /// Matches only when the class is named Route and is either unqualified or the Illuminate
        /// facade, there are at least two arguments, and the method name is in the URI index map.
        /// The URI is taken by that position or by the name "uri".
        /// </summary>
        public static bool IsRouteCall(DirectStMtdCall stcall, out IExpression uriExpression, out string prefix)
        {
            uriExpression = null;
            prefix = null;

            if (stcall is StaticMtdCall route && route.TargetType is INamedTypeRef typeRef)
            {
                if (typeRef.ClassName.Name.Equals("Route"))
                {
                    if (typeRef.ClassName.Namespaces.Length == 0 || typeRef.ClassName.Equals(LaravelFrameworkExtensions.s_Illuminate_Support_Facades_Route))
                    {
                        if (route.CallSignature.Parameters.Length >= 2)
                        {
                            if (LaravelFrameworkExtensions.s_RouteMethods_UriIndex.TryGetValue(stcall.MethodName.Name.Value, out var paramIndex))
                            {
                                uriExpression = SyntaxFacts.GetParamExpr(route.CallSignature, paramIndex, "uri");

                                // find if the route is within "Route::prefix" call
                                var func = stcall.LookupContainingElement<IFunctionDeclaration>();
                                // A prefix is looked for only when the nearest enclosing function
                                // is a closure. The walk starts at the call holding the closure
                                // and follows IsMemberOf outward through call chains.
                                if (func is LambdaFunctionExpr lambda)
                                {
                                    for (var callWithLambda = lambda.LookupContainingElement<FunctionCall>(); callWithLambda != null; callWithLambda = callWithLambda.IsMemberOf as FunctionCall)
                                    {
                                        if (callWithLambda is DirectFcnCall dfc && dfc.IsMemberOf != null)
                                        {
                                            // Each matching link overwrites prefix, so the last
                                            // match found in the outward walk wins. A non-constant
                                            // or non-string argument sets it to null.
                                            if (dfc.SimpleName.Equals("prefix"))
                                            {
                                                // Route::prefix(stuff)

                                                prefix = ExpressionValue.TryGetValue(SyntaxFacts.GetParamExpr(dfc.CallSignature.Parameters, 0, "prefix"), out var value)
                                                    ? value as string
                                                    : null;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The result depends only on the URI argument being found; a missing prefix does not
            // affect it.
            return uriExpression != null;
        }
    }
}
