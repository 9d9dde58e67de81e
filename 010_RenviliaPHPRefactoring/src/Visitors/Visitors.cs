/*
 * Two tree walkers support extracting a selected range of PHP code into a new function.
 * ExtractCheckVisitor is given the selection span, picks the elements that best match it into
 * Elements, records the scopes holding its start and end, and decides from the first picked
 * element's context whether the result is a function, method or static method. Namespace and use
 * declarations mark an error that stops the walk. ExtractAnalyzeVisitor walks a list such as
 * Elements and gathers used and assigned variable names and whether a value is returned.
 */
using Renvilia.PHP.Refactoring.Visitors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.Visitors
{
    internal class ExtractAnalyzeVisitor : TreeVisitor
    {
        public bool ContainsReturnValue { get; private set; }

        /// <summary>
        /// Names of variables written directly, like $x; as a set, each name appears once however
        /// often it is used.
        /// </summary>
        public HashSet<VariableName> UsedVars = new HashSet<VariableName>();

        /// <summary>
        /// Only targets that are a plain variable are recorded, so $a[0] = 1 or $o-&gt;p++ adds no
        /// name here.
        /// </summary>
        public HashSet<VariableName> AssignedVars = new HashSet<VariableName>();

        /// <summary>
        /// All elements share the same sets, so their variables are merged.
        /// </summary>
        public void VisitElements(LangElementList list)
        {
            foreach (var el in list)
            {
                this.VisitElement(el);
            }
        }

        public override void VisitValueAssignEx(ValueAssignEx x)
        {
            if (x.LValue is DirectVarUse dvu)
            {
                this.AssignedVars.Add(dvu.VarName);
            }

            base.VisitValueAssignEx(x);
        }

        /// <summary>
        /// Increments and decrements count as assignments, so $i++ records i.
        /// </summary>
        public override void VisitIncDecEx(IncDecEx x)
        {
            if (x.Variable is DirectVarUse dvu)
            {
                this.AssignedVars.Add(dvu.VarName);
            }

            base.VisitIncDecEx(x);
        }

        /// <summary>
        /// Records the name without calling the base, so the walk does not go below a variable use.
        /// </summary>
        public override void VisitDirectVarUse(DirectVarUse x)
        {
            this.UsedVars.Add(x.VarName);
        }


        /// <summary>
        /// Only a return with an expression sets the flag; a bare return or a break leaves it, and
        /// once true it stays true.
        /// </summary>
        public override void VisitJumpStmt(JumpStmt x)
        {
            if ((JumpStmt.Types.Return == x.Type) && (x.Expression != null))
            {
                this.ContainsReturnValue = true;
            }
            base.VisitJumpStmt(x);
        }
    }
}

namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Run with the selection span; the two Contains flags report why a selection was refused.
    /// </summary>
    internal class ExtractCheckVisitor : ContextVisitor
    {
        public LangElementList Elements = new LangElementList();

        /// <summary>
        /// Span of the last visited function, method, type or block holding the selection's start;
        /// EndBlock does the same for its end.
        /// </summary>
        public Span StartBlock = Span.Invalid;

        public Span EndBlock = Span.Invalid;

        private Span _span;

        /// <summary>
        /// Is at first member of Elements
        /// </summary>
        private bool _firstElement = true;

        /// <summary>
        /// if the element is not completely enclosed by _span
        /// </summary>
        private bool _error = false;

        /// <summary>
        /// Fixed when the first element is stored, or forced to Invalid by an error.
        /// </summary>
        public ExtractMethodType ExtractMethodType { get; private set; }

        /// <summary>
        /// When true, a child's smaller overlap does not cause the pending block-like element to be
        /// stored.
        /// </summary>
        private bool _lastElementIsBlock = false;

        /// <summary>
        /// Possible element that can be added to the Elements list
        /// </summary>
        private LangElement _lastElement = null;

        /// <summary>
        /// Previously added element, which we use to check whether we can extract
        /// </summary>
        private LangElement _lastAddedElement = null;

        /// <summary>
        /// Overlap of the selection with the pending element; Invalid when nothing is pending.
        /// </summary>
        private Span _intersect = Span.Invalid;

        // used to check whether we're still in the same context (type declaration),
        // if not, extraction is invalid (for now)
        private TypeDecl _lastContext = null;

        // same as _lastContext but for the method
        private MethodDecl _lastMethodContext = null;

        /// <summary>
        /// Is the call inside a function
        /// </summary>
        private bool _insideFunction = false;

        /// <summary>
        /// Set when a namespace declaration is met in the selection, which refuses extraction.
        /// </summary>
        public bool ContainsNamespaceDecl = false;

        public bool ContainsUseStatement = false;

        public ExtractCheckVisitor(Span span, ITypeProvider types) : base(types)
        {
            this._span = span;
        }

        /// <summary>
        /// Picks candidates by overlap size: a pending non-block element with larger overlap than
        /// the current child is stored and descent stops. Example: selecting the whole 7-character
        /// statement '$a = 1;' remembers it and descends, since it is not shorter than the
        /// selection; its child '$a = 1' overlaps only 6, so the statement is stored.
        /// </summary>
        public override void VisitElement(ILangElement element)
        {
            if (_error || element == null)
            {
                return;
            }

            Span? intersection = _span.Intersection(element.Span);

            if ((intersection != null) && (!intersection.Value.IsEmpty))
            {
                if (this._lastElement != null && !this._lastElementIsBlock)
                {
                    if (this._intersect.Length > intersection.Value.Length)
                    {
                        // this means that the last element was the better option
                        this.StoreLastElement();

                        // kaboom, stop the recursive descent
                        return;
                    }
                }

                // store the new intersection we found
                this._intersect = intersection.Value;

                // An element overlapping the last stored one by less than that one's length, such
                // as one nested in it, is skipped so no part of a stored element is added again.
                if (_lastAddedElement != null &&
                    (_lastAddedElement.Span.Intersection(element.Span)) is Span lastToCurrentIntersection)
                {
                    if (lastToCurrentIntersection.IsValid &&
                        !lastToCurrentIntersection.IsEmpty)
                    {
                        if (lastToCurrentIntersection.Length < _lastAddedElement.Span.Length)
                        {
                            _intersect = Span.Invalid;
                            return;
                        }
                    }
                }

                this.RememberElement((LangElement)element);

                // Elements shorter than the selection are taken whole without descending, e.g.
                // each of two statements inside a longer selection.
                if (_span.Length <= element.Span.Length)
                {
                    base.VisitElement(element);
                }
            }
            else
            {
                // forget the last element as we reached an invalid element
                this.ForgetLastElement();
            }

            // store the last element from previous branch
            if (_lastElement != null)
            {
                // A candidate its children neither stored, replaced nor cleared is added here,
                // which is how elements not descended into reach Elements.
                this.StoreLastElement();
            }
        }

        /// <summary>
        /// Saves the type and method context at this point; _insideFunction is true only when the
        /// element itself is a function declaration.
        /// </summary>
        private void RememberElement(LangElement element)
        {
            _lastElement = element;

            _lastElementIsBlock =
                (element is TypeDecl) ||
                (element is MethodDecl) ||
                (element is FunctionDecl) ||
                (element is BlockStmt);

            _lastContext = base.TypeContext;

            _lastMethodContext = base.MethodContext;

            _insideFunction = element is FunctionDecl;

            // After SetError every later visit returns at once.
            if (element is NamespaceDecl)
            {
                this.SetError();
                this.ContainsNamespaceDecl = true;

                return;
            }

            if (element is UseStatement)
            {
                this.SetError();
                this.ContainsUseStatement = true;

                return;
            }
        }

        /// <summary>
        /// Only the first stored element decides ExtractMethodType; later ones are just appended.
        /// </summary>
        private void StoreLastElement()
        {
            this.Elements.Add(_lastElement);

            this._lastAddedElement = _lastElement;

            // at first element check whether a valid extraction
            if (this._firstElement)
            {
                this.FigureOutMethodType();
                this._firstElement = false;
            }

            this.ForgetLastElement();
        }

        private void ForgetLastElement()
        {
            this._intersect = Span.Invalid;
            this._lastElement = null;
        }

        /// <summary>
        /// Code outside any type gives Function; inside a type but outside a method, such as a
        /// property, is an error. Otherwise a function declaration gives Function, and the method's
        /// Static modifier picks Method or StaticMethod.
        /// </summary>
        private void FigureOutMethodType()
        {
            if (this._error)
            {
                this.ExtractMethodType = ExtractMethodType.Invalid;

                return;
            }

            if (null == this._lastContext)
            {
                this.ExtractMethodType = ExtractMethodType.Function;

                return;
            }

            if (null == this._lastMethodContext)
            {
                this.ExtractMethodType = ExtractMethodType.Invalid;
                this._error = true;

                return;
            }

            if (this._insideFunction)
            {
                this.ExtractMethodType = ExtractMethodType.Function;

                return;
            }

            if (0 == (this._lastMethodContext.Modifiers & PhpMemberAttributes.Static))
            {
                this.ExtractMethodType = ExtractMethodType.Method;

                return;
            }

            this.ExtractMethodType = ExtractMethodType.StaticMethod;
        }


        #region Visits overrides

        /// <summary>
        /// Each scope records its span before descending, so deeper scopes overwrite StartBlock and
        /// EndBlock set by outer ones.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl x)
        {
            if (this._error)
            {
                return;
            }

            this.RememberScope(x);
            
            base.VisitFunctionDecl(x);
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (this._error)
            {
                return;
            }

            this.RememberScope(x);
            
            base.VisitMethodDecl(x);
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            if (this._error)
            {
                return;
            }

            this.RememberScope(x);
            
            base.VisitTypeDecl(x);
        }

        public override void VisitBlockStmt(BlockStmt x)
        {
            if (this._error)
            {
                return;
            }

            this.RememberScope(x);
            
            base.VisitBlockStmt(x);
        }

        #endregion


        private void RememberScope(LangElement x)
        {
            if (x.Span.Contains(_span.Start))
            {
                this.StartBlock = x.Span;
            }
            if (x.Span.Contains(_span.End))
            {
                this.EndBlock = x.Span;
            }
        }

        /// <summary>
        /// Also forces ExtractMethodType to Invalid, even if the first element had already set it.
        /// </summary>
        private void SetError()
        {
            this._error = true;
            this.ExtractMethodType = ExtractMethodType.Invalid;
        }


    }
}
