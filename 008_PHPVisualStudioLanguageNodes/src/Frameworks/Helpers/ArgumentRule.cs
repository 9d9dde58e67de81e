/*
 * Identifies one argument position of a PHP call as a declaring type, a function name and an
 * argument place. Rules are built through the Create overloads or found from an AST expression by
 * FromAstElement. Equality and hashing cover all three fields, so rules can serve as keys in
 * hashed collections.
 */
using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Helpers
{
    readonly struct ArgumentRule : IEquatable<ArgumentRule>
    {
        readonly ExpectedArgumentPlace Argument;
        /// <summary>
        /// For global functions this holds a QualifiedName made from Name.EmptyBaseName, which
        /// keeps function rules apart from method rules that share a name.
        /// </summary>
        readonly QualifiedName MemberOf;
        readonly QualifiedName FunctionName;

        /// <summary>
        /// Parses the string into a QualifiedName. The argument place defaults to index 0 with no
        /// particular place.
        /// </summary>
        public static ArgumentRule Create(string funcname, int argIndex = 0, ExpectedArgumentPlace.ArgumentPlace place = ExpectedArgumentPlace.ArgumentPlace.None)
        {
            return Create(QualifiedName.Parse(funcname, true), ExpectedArgumentPlace.Create(argIndex, place));
        }

        public static ArgumentRule Create(QualifiedName funcname, int argIndex = 0, ExpectedArgumentPlace.ArgumentPlace place = ExpectedArgumentPlace.ArgumentPlace.None)
        {
            return Create(funcname, ExpectedArgumentPlace.Create(argIndex, place));
        }

        public static ArgumentRule Create(QualifiedName memberOf, Name funcName, int argIndex = 0, ExpectedArgumentPlace.ArgumentPlace place = ExpectedArgumentPlace.ArgumentPlace.None)
        {
            return Create(memberOf, funcName, ExpectedArgumentPlace.Create(argIndex, place));
        }

        public static ArgumentRule Create(QualifiedName memberOf, string funcName, int argIndex = 0, ExpectedArgumentPlace.ArgumentPlace place = ExpectedArgumentPlace.ArgumentPlace.None)
        {
            return Create(memberOf, new Name(funcName), ExpectedArgumentPlace.Create(argIndex, place));
        }

        public static ArgumentRule Create(QualifiedName funcname, ExpectedArgumentPlace place)
        {
            return new ArgumentRule(place, new QualifiedName(Name.EmptyBaseName), funcname);
        }

        public static ArgumentRule Create(QualifiedName memberOf, Name funcName, ExpectedArgumentPlace place)
        {
            return new ArgumentRule(place, memberOf, new QualifiedName(funcName));
        }

        /// <summary>
        /// Type members are keyed by their declaring type and member name. Any other function is
        /// keyed by its qualified name with an empty declaring type.
        /// </summary>
        public static ArgumentRule Create(ITableFunction func, ExpectedArgumentPlace place)
        {
            if (func is ITableTypeMember method)
                return Create(method.MemberOf, method.MemberName, place);
            else
                return Create(func.QualifiedName, place);
        }

        /// <summary>
        /// Walks up from the expression to its enclosing call and reports which argument the
        /// expression is. The walk fails if it meets a statement, a call other than DirectFcnCall,
        /// or no call within three containing elements.
        /// </summary>
        public static bool FromAstElement(ILangElement element, out ArgumentRule rule)
        {
            if (element != null)
            {
                // Limits the upward search to the first three ancestors of element.
                int level = 3;
                // Search for the expression parent function and parameter place
                for (ILangElement exprContainer = element.ContainingElement; exprContainer != null & level > 0; exprContainer = exprContainer.ContainingElement, level--)
                {
                    if (exprContainer is IFcnCall fcn)
                    {
                        // Any other call kind ends the search, so an argument of such a call is
                        // never credited to a call further out.
                        if (exprContainer is not DirectFcnCall directFcnCall)
                            break;  // not supported

                        int argIndex;
                        // A negative result means the expression is not one of this call's
                        // arguments, and the break that follows returns false.
                        if ((argIndex = SemanticUtils.GetParamByExpression(directFcnCall.CallSignature, element as IExpression, out _)) >= 0)
                        {
                            // Uses the call name as written and an empty declaring type, so the
                            // result equals only rules made for global functions.
                            rule = Create(directFcnCall.FullName.OriginalName, argIndex);
                            return true;
                        }

                        // The nearest call decides. An expression nested inside an inner call's
                        // argument is never matched to an outer call.
                        break;
                    }
                    else if (exprContainer is IStatement)
                        break;
                }
            }

            // On failure, rule is left as the default value, with every field defaulted.
            rule = default(ArgumentRule);
            return false;
        }

        /// <summary>
        /// Keeps the declaring type and function name and replaces only the argument place.
        /// </summary>
        public ArgumentRule WithArgument(ExpectedArgumentPlace arg)
        {
            return new ArgumentRule(arg, MemberOf, FunctionName);
        }

        ArgumentRule(ExpectedArgumentPlace arg, in QualifiedName memberOf, in QualifiedName method)
        {
            this.Argument = arg;
            this.MemberOf = memberOf;
            this.FunctionName = method;
        }

        #region IEquatable<ArgumentRule>

        public bool Equals(ArgumentRule other)
        {
            return
                other.Argument.Equals(this.Argument) &&
                other.FunctionName.Equals(this.FunctionName) &&
                other.MemberOf.Equals(this.MemberOf);
        }

        public override int GetHashCode()
        {
            // Equal rules have equal fields and therefore equal hashes. The XOR only affects how
            // often different rules collide.
            return MemberOf.GetHashCode() ^ FunctionName.GetHashCode() ^ Argument.GetHashCode();
        }

        public override bool Equals(object other)
        {
            // A boxed ArgumentRule compares by value; any other object compares unequal.
            return other is ArgumentRule && Equals((ArgumentRule)other);
        }

        #endregion
    }
}
