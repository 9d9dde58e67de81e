using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Well-known names the code model uses on top of the syntax tree.
    /// </summary>
    public static partial class AstExtension
    {
        /// <summary>
        /// Name of the constructor method, <c>__construct</c>.
        /// </summary>
        public static readonly string ConstructorName = Name.SpecialMethodNames.Construct.Value;

        /// <summary>
        /// Constants PHP declares itself and that cannot be declared again (case-insensitive).
        /// </summary>
        public static readonly HashSet<string> ReservedConstName = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "true", "false", "null" };

        /// <summary>
        /// The collection interface of Doctrine ORM relations, <c>Doctrine\Common\Collections\Collection</c>.
        /// </summary>
        public static readonly QualifiedName ORM_Collection = QualifiedName.Parse(@"Doctrine\Common\Collections\Collection", true);

        /// <summary>
        /// Reads the Doctrine ORM mapping attributes of a declaration: the target entity of a
        /// to-many relation (<c>OneToMany</c>, <c>ManyToMany</c>) and a <c>repositoryClass</c>
        /// argument. Returns whether any of them was found; missing ones are empty.
        /// </summary>
        public static bool TryResolve_ORM(this LangElement element, out QualifiedName relatedEntity, out QualifiedName repositoryClass)
        {
            relatedEntity = default;
            repositoryClass = default;

            foreach (var group in element.GetAttributes())
            {
                foreach (var attr in group.Attributes)
                {
                    var attrName = attr.ClassRef?.QualifiedName?.Name.Value;
                    var isToMany = string.Equals(attrName, "OneToMany", StringComparison.OrdinalIgnoreCase) || string.Equals(attrName, "ManyToMany", StringComparison.OrdinalIgnoreCase);

                    foreach (var arg in attr.CallSignature.Parameters ?? Array.Empty<ActualParam>())
                    {
                        var argName = arg.Name?.Value;
                        if (isToMany && string.Equals(argName, "targetEntity", StringComparison.Ordinal))
                        {
                            relatedEntity = ClassNameArgument(arg.Expression);
                        }
                        else if (string.Equals(argName, "repositoryClass", StringComparison.Ordinal))
                        {
                            repositoryClass = ClassNameArgument(arg.Expression);
                        }
                    }
                }
            }

            return !SyntaxFacts.IsEmpty(relatedEntity) || !SyntaxFacts.IsEmpty(repositoryClass);
        }

        /// <summary>
        /// Gets the <c>repositoryClass</c> of a Doctrine entity declaration (<c>#[ORM\Entity(repositoryClass: ...)]</c>).
        /// </summary>
        public static bool TryGetORMRepositoryClass(this LangElement element, out QualifiedName repositoryClass)
            => element.TryResolve_ORM(out _, out repositoryClass) && !SyntaxFacts.IsEmpty(repositoryClass);

        /// <summary>
        /// The type of an expression in the type context of its routine's analysis.
        /// </summary>
        public sealed class InferedTypeProvider
        {
            public InferedTypeProvider(TypeRefContext typeRefContext, TypeRefMask type)
            {
                this.TypeRefContext = typeRefContext;
                this.Type = type;
            }

            public TypeRefContext TypeRefContext { get; }

            public TypeRefMask Type { get; }

            /// <summary>Gets the class name when the type is exactly one class.</summary>
            public bool TryGetSingleTypeName(out QualifiedName qname)
            {
                qname = default;
                int count = 0;
                foreach (var t in TypeRefContext.GetObjectTypes(Type))
                {
                    qname = t.QualifiedName;
                    count++;
                }

                return count == 1 && !qname.IsEmpty();
            }
        }

        /// <summary>
        /// Infers the type of the expression from the analysis of its containing routine (analysed on demand).
        /// With <paramref name="downtop"/>, an expression the analysis gave no type gets the type of its
        /// own form (literals, arrays, concatenation). With <paramref name="throwOnCycle"/>, asking while
        /// the routine's own analysis is pending throws instead of returning <c>false</c>.
        /// </summary>
        public static bool TryInferType(this Expression expr, out InferedTypeProvider inferer, bool downtop = false, bool throwOnCycle = false)
        {
            inferer = null;
            var routine = expr?.GetContainingRoutine();
            if (routine == null || expr.GetProject() is not Nodes.Project.IProjectContainer project)
            {
                return false;
            }

            if (RoutineAnalysis.IsAnalysisPending(routine))
            {
                return throwOnCycle ? throw new InvalidOperationException("Cyclic type inference.") : false;
            }

            var ctx = new AnalysisContext();
            var locals = project.Analysis.EnsureRoutineAnalysed(routine, ref ctx);
            if (locals == null)
            {
                return false;
            }

            TypeRefMask type = expr.TypeInfoValue;
            if (type.IsUninitialized && downtop)
            {
                type = expr.GetExpressionType(locals.TypeRefContext, null);
            }

            inferer = new InferedTypeProvider(locals.TypeRefContext, type);
            return !type.IsUninitialized;
        }

        /// <summary>A class name given as <c>X::class</c> or as a string literal; empty otherwise.</summary>
        static QualifiedName ClassNameArgument(Expression expr) => expr switch
        {
            PseudoClassConstUse { Type: PseudoClassConstUse.Types.Class } pseudo when pseudo.TargetType?.QualifiedName is QualifiedName qname => qname,
            StringLiteral literal when !string.IsNullOrEmpty(literal.Value) => QualifiedName.Parse(literal.Value, true),
            _ => default,
        };
    }
}
