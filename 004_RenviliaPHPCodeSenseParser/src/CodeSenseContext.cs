/*
 * Holds the completion state for one cursor position: file, enclosing routine, position, enclosing
 * type and property declarations, token buffer with an index, and naming context.
 * IsInTypeDeclaration uses the type declaration, the routine's body span and the position to tell
 * a class body from initializer code.
 */
using System;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.CodeSense.Parser
{
    /// <summary>
    /// Contains current context for code completion.
    /// </summary>
    public struct CodeSenseContext
    {
        #region Source AST

        public IFileInfo File;
        public ControlFlow.Analysis.IRoutine Routine;
        /// <summary>
        /// Reads through Routine, so Routine must be set before this is used.
        /// </summary>
        public ILangElement RoutineElement => Routine.Element;
        public int Position;

        /// <summary>
        /// The type declaration that contains the cursor.
        /// </summary>
        public TypeDecl TypeDecl;

        /// <summary>
        /// The property declaration that contains the cursor.
        /// </summary>
        public PropertyDecl Property;

        #endregion

        #region Tokens

        public TokensBuffer Tokens;
        /// <summary>
        /// Index of the token above the current position.
        /// </summary>
        public int TokensPosition;

        #endregion

        #region NamingContext

        public NamingContext Naming;

        #endregion

        /// <summary>
        /// Determines whether the cursor position is inside the <see cref="TypeDecl"/> and outside a function.
        /// </summary>
        public bool IsInTypeDeclaration
        {
            get
            {
                // The type declaration counts only when its start lies inside the routine's body
                // span. Routine must be non-null whenever TypeDecl is set, or this throws.
                if (TypeDecl != null && Routine.BodySpan.Contains(TypeDecl.Span.Start))
                {
                    foreach (var member in TypeDecl.Members)
                    {
                        var span = member.Span;
                        // Only a member whose span contains the position is checked further. A
                        // position between members falls through to true.
                        if (span.Contains(this.Position))
                        {
                            {
                                var fieldlist = member as FieldDeclList;
                                if (fieldlist != null)
                                {
                                    foreach (var fld in fieldlist.Fields)
                                    {
                                        // initializer
                                        if (fld.Initializer != null)
                                        {
                                            // The span variable is reused for the initializer. A
                                            // cursor inside a field's default value is in
                                            // expression code, so the answer is false.
                                            span = fld.Initializer.Span;
                                            if (span.Contains(this.Position))
                                                return false;
                                        }
                                    }
                                }
                            }

                            {
                                var constlist = member as ConstDeclList;
                                if (constlist != null)
                                {
                                    foreach (var constant in constlist.Constants)
                                    {
                                        if (constant.Initializer != null)
                                        {
                                            // Constants are handled like fields: a cursor inside a
                                            // constant's value expression gives false.
                                            span = constant.Initializer.Span;
                                            if (span.Contains(this.Position))
                                                return false;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // No initializer held the cursor, including the case where no member contained
                    // it.
                    return true;
                }

                return false;
            }
        }
    }
}
