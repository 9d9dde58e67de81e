/*
 * Turns parsed Twig tags (set, with, from, import, macro, embed, filter) into PHP syntax trees
 * built through _factory. Most of the generated code works on the template's context variable: it
 * saves the context under "_parent", replaces or merges it, and restores it afterwards, or it
 * captures rendered output with ob_start and wraps non-empty text in Twig_Markup. The methods
 * share parser state: _aliases maps macro aliases to macro names, _filters receives each macro
 * signature, and _template collects macros, imports, embedded templates and parent-display code.
 * Embed fills the parent fields of _template before calling RemoveTemplate, then adds the returned
 * object to _template.EmbededTemplates under a generated suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser.FilterInterface;
using PHP.VisualStudio.Language.Nodes;

namespace Renvilia.Twig.Parser
{
    /// <summary>
    /// Represents Twig language parser
    /// </summary>
    public partial class TwigParser : ShiftReduceParser<SemanticValueType, Span>
    {
        #region Expressions

        /// <summary>
        /// Normalizes an array key before building the item: a bare name becomes a string literal,
        /// a context item use is reduced to its index, and an encapsed expression is unwrapped. For
        /// example, key foo becomes the literal "foo", and context["foo"] becomes its index.
        /// </summary>
        private ArrayItem Item(Span position, Expression keyOpt, Expression value)
        {
            string key;
            if (TwigAstUtils.IsName(keyOpt, out key))
            {
                // The literal's source text wraps the key in double quotes, so the key foo is
                // written as "foo".
                keyOpt = Literal(keyOpt.Span, key, '"' + key + '"');
            }
            else if (keyOpt is ItemUse use && use.Array is DirectVarUse arrayUse &&
                StringUtils.EqualsOrdinalIgnoreCase(arrayUse.VarName.Value, "context"))
                keyOpt = use.Index;
            else if (keyOpt is EncapsedExpression)
                keyOpt = ((EncapsedExpression) keyOpt).Expression;
            return _factory.ArrayItemValue(position, keyOpt, value);
        }

        /// <summary>
        /// Emits one expression statement that assigns value to the target built by VariableName
        /// for name.
        /// </summary>
        private LangElement SingleSet(
            Span position,
            string name,
            Expression value)
        {
            return _factory.ExpressionStmt(position, (BinaryOperation(
                position, Operations.Assign, VariableName(position, name), value).Expression));
        }

        /// <summary>
        /// Emits a single list assignment for a multi-target set. Names and values are paired by
        /// position and no count check is made here. For example, set a, b = 1, 2 becomes
        /// list(context["a"], context["b"]) = [1, 2].
        /// </summary>
        private List<LangElement> Set(
            Span position,
            List<string> names,
            List<Expression> values)
        {
            return new List<LangElement> {
                _factory.ExpressionStmt(position, (BinaryOperation(
                position, Operations.Assign, 
                (Expression)_factory.List(position, names.SelectToArray(n => Item(position, null, ArrayItem(position, ContextVariable(position), Literal(position, n, '"' + n + '"')))), true),
                Array(position, values.Select(v => Item(position, null, v)).ToArray())).Expression))
            };
        }

        /// <summary>
        /// Captures the output of a set block into a variable.
        /// </summary>
        private List<LangElement> SetComplex(Span position, string variable, List<LangElement> content)
        {
            // Shortcut: if the block is exactly one echo of a single string literal, that literal
            // is assigned directly and no output buffering is emitted.
            if (content.Count == 1 && content[0] is EchoStmt &&
                ((EchoStmt)content[0]).Parameters.Length == 1 &&
                ((EchoStmt)content[0]).Parameters[0] is StringLiteral)
                return SetComplex(position, variable, ((EchoStmt)content[0]).Parameters[0] as StringLiteral);

            // ob_start must come before the content so that everything the content echoes goes
            // into the buffer. ob_get_clean then both reads and closes that buffer.
            var result = new List<LangElement>{_factory.ExpressionStmt(position, Call(position, "ob_start", null))};
            result.AddRange(content);
            result.AddRange(SetComplex(Span.Invalid, variable, Call(Span.Invalid, "ob_get_clean", null)));
            return result;
        }

        /// <summary>
        /// Emits name = ('' === ($tmp = value)) ? '' : new Twig_Markup($tmp, charset). Assigning
        /// inside the comparison evaluates value only once. An empty result stays a plain '', and
        /// any other result is wrapped as markup using the charset from env on $this.
        /// </summary>
        private List<LangElement> SetComplex(Span position, string variable, Expression value)
        {
            var statement = new List<LangElement>();
            statement.Add(SingleSet(position, variable, (Expression)_factory.ConditionalEx(position,
                (BinaryOperation(
                    position, Operations.Identical, Literal(position, string.Empty, "''"),
                    BinaryOperation(position, Operations.Assign, Variable(position, "tmp", null), value).Expression)),
                    Literal(position, string.Empty, "''"),
                    New(position, "Twig_Markup", Param(position, Variable(position, "tmp", null)),
                    Param(position, Call(position, "getCharset", Variable(position, "env", ThisVariable(position)))))
                )));
            return statement;
        }
        #endregion

        #region Statements

        /// <summary>
        /// Represents with block behavior
        /// </summary>
        /// <param name="position">Position of start</param>
        /// <param name="array">Has to be array</param>
        /// <param name="body">Block</param>
        /// <param name="only">Only passed variables or with global context</param>
        /// <returns>List of Php statements</returns>
        private List<LangElement> WithBlock(Span position, Expression array, List<LangElement> body, bool only)
        {
            // The with-array is stored in a temporary whose name carries a GenerateHash suffix, so
            // it can be read twice at runtime: once for the check and once for the merge.
            var variable = "__internal_" + GenerateHash();
            var result = new List<LangElement>();
            result.Add(_factory.ExpressionStmt(position, (BinaryOperation(
                position, Operations.Assign, Variable(position, variable, null), array).Expression)));
            // Runtime guard: if the value is not an array, the generated code throws before the
            // context is touched.
            result.Add(_factory.If(Span.Invalid, UnaryOperation(Span.Invalid, Operations.LogicNegation, Call(Span.Invalid, "is_array", null,
                Param(Span.Invalid, Variable(Span.Invalid, variable, null)))),
                Span.Invalid, _factory.Block(Span.Invalid, new List<LangElement> {
                    Throw(Span.Invalid, Literal(Span.Invalid, "Variables passed to the \"with\" tag must be a hash.", 
                        "'Variables passed to the \"with\" tag must be a hash.'"))
                }), null));
            // With only, the context is replaced by an array holding just _parent, which is the
            // old context. Otherwise the old context is stored under its own _parent key and all
            // existing variables stay visible.
            if (only)
                result.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(
                    Span.Invalid, Operations.Assign, ContextVariable(Span.Invalid), Array(Span.Invalid,
                    Item(Span.Invalid, Literal(Span.Invalid, "_parent", @"'_parent'"), ContextVariable(Span.Invalid)))).Expression));
            else
                result.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(
                    Span.Invalid, Operations.Assign, ArrayItem(Span.Invalid, ContextVariable(Span.Invalid),
                    Literal(Span.Invalid, "_parent", @"'_parent'")), ContextVariable(Span.Invalid)).Expression));
            // array_merge lets later string keys win, so variables passed to with override
            // same-named context entries.
            result.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(
                    Span.Invalid, Operations.Assign, ContextVariable(Span.Invalid),
                    Call(Span.Invalid, "array_merge", null, Param(Span.Invalid, ContextVariable(Span.Invalid)),
                    Param(Span.Invalid, Variable(Span.Invalid, variable, null)))).Expression));
            result.AddRange(body);
            // After the body runs, the context is restored from _parent. This undoes both branches
            // above.
            result.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(
                    Span.Invalid, Operations.Assign, ContextVariable(Span.Invalid),
                    ArrayItem(Span.Invalid, ContextVariable(Span.Invalid), Literal(Span.Invalid, "_parent", "'_parent'"))).Expression));
            return result;
        }

        /// <summary>
        /// Mutates and returns the same body list. It saves the context into _parent first and
        /// restores it from _parent last.
        /// </summary>
        private List<LangElement> BasicWithBlock(Span position, List<LangElement> body)
        {
            body.Insert(0, _factory.ExpressionStmt(position, Assign(position, ArrayItem(position, ContextVariable(position),
                Literal(position, "_parent", "'_parent'")), ContextVariable(position))));
            body.Add(_factory.ExpressionStmt(Span.Invalid, Assign(Span.Invalid, ContextVariable(Span.Invalid),
                ArrayItem(Span.Invalid, ContextVariable(Span.Invalid), Literal(Span.Invalid, "_parent", "'_parent'")))));
            return body;
        }

        private Expression Attribute(Span position, List<Expression> expressions)
        {
            // Builds a twig_get_attribute call whose arguments come from CopyParamsWithPrefix,
            // given the env variable, the source and the parsed expressions.
            return Call(position, "twig_get_attribute", null,
                CopyParamsWithPrefix(position, expressions, EnvVariable(position), GetSource(position)));
        }

        private Expression Constant(Span position, List<Expression> expressions)
        {
            return Call(position, "twig_constant", null, CopyParams(position, expressions));
        }

        private Statement From(Span position, Expression file, List<Tuple<string, string>> parameters, int line)
        {
            // Registers each imported macro under its alias, or under its own name when no alias
            // is given. The first registration of an alias wins and later duplicates are ignored.
            // For example, import input as field maps field to input.
            foreach (var parameter in parameters)
            {
                var name = parameter.Item1;
                var alias = parameter.Item2 != null ? parameter.Item2 : parameter.Item1;
                if (!_aliases.ContainsKey(alias)) _aliases.Add(alias, name);
            }
            // The imported template is kept in the context under a generated __internal_ key.
            // _self stores $this instead of loading a template.
            var variable = "__internal_" + GenerateHash();
            if (TwigAstUtils.IsSelf(file))
                return ExprStatement(position, Assign(position, ArrayItem(position, ContextVariable(position),
                    Literal(position, variable, '"' + variable + '"')), ThisVariable(position)));
            else
                return ExprStatement(position, Assign(position, ArrayItem(position, ContextVariable(position),
                    Literal(position, variable, '"' + variable + '"')), LoadTemplate(position, file, line)));
        }

        /// <summary>
        /// Compiles a macro into a PHP method and registers it with the template, the aliases and
        /// the filters.
        /// </summary>
        private void AddMacro(Span position, string name, Span nameSpan, List<Tuple<string, Expression>> parametersOpt, Span parametersSpan, List<LangElement> body)
        {
            // closure (added argument __varargs__)
            var varArgsParam = _factory.Parameter(position, new VariableNameRef(position, "__varargs__"), null, Renvilia.PHP.Syntax.Ast.FormalParam.Flags.IsVariadic, null);
            var varArgsArrayItem = Item(Span.Invalid, Literal(Span.Invalid, "varargs", "\"varargs\""), Variable(Span.Invalid, "__varargs__", null));
            FormalParam[] parameters;
            ArrayItem[] varargs; 
            if (parametersOpt is null)
            {
                parameters = new[] { varArgsParam };
                varargs = new[] { varArgsArrayItem, null };
            }
            else
            {
                parameters = new FormalParam[parametersOpt.Count + 1];
                varargs = new ArrayItem[parametersOpt.Count + 2];
                for (int i = 0; i < parametersOpt.Count; ++i)
                {
                    // Each declared parameter is renamed to __name__, and its default is the
                    // parsed default or a null literal. For input(name, value), this yields
                    // $__name__, $__value__ and ...$__varargs__.
                    parameters[i] = _factory.Parameter(position, new VariableNameRef(position, "__" + parametersOpt[i].Item1 + "__"), null, 0, parametersOpt[i].Item2 ?? Literal(position, null, "null"));
                    // The same parameters are collected into a name-to-value array, for example
                    // "name" => $__name__, which becomes the macro's context.
                    varargs[i] = Item(Span.Invalid, Literal(Span.Invalid, parametersOpt[i].Item1, "\"" + parametersOpt[i].Item1 + "\""), Variable(Span.Invalid, "__" + parametersOpt[i].Item1 + "__", null));
                }
                parameters[parametersOpt.Count] = varArgsParam;
                varargs[parametersOpt.Count] = varArgsArrayItem;
                varargs[parametersOpt.Count + 1] = null;
            }
            // Method body: the context is built by mergeGlobals over the argument array, blocks is
            // set to an empty array, and output buffering starts before the macro body runs.
            var newBody = new List<LangElement>();
            newBody.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.Assign, ContextVariable(Span.Invalid),
                Call(Span.Invalid, "mergeGlobals", EnvVariable(Span.Invalid), Param(Span.Invalid,Array(Span.Invalid, varargs)))).Expression));
            newBody.Add(_factory.ExpressionStmt(Span.Invalid, BinaryOperation(Span.Invalid, Operations.Assign, Variable(Span.Invalid, "blocks", null), Array(Span.Invalid)).Expression));
            newBody.Add(_factory.ExpressionStmt(Span.Invalid, Call(Span.Invalid, "ob_start", null)));
            // The body is followed by a return of the buffered output, which yields '' when empty
            // and Twig_Markup otherwise. The finally clause calls ob_end_clean, so the buffer is
            // closed on every exit, including the return and any exception.
            newBody.Add(_factory.TryCatch(Span.Invalid, _factory.Block(Span.Invalid,
                body.Concat(new[] { _factory.Jump(Span.Invalid, JumpStmt.Types.Return,_factory.ConditionalEx(Span.Invalid,
                    (BinaryOperation(Span.Invalid, Operations.Identical, Literal(Span.Invalid, string.Empty, "''"),
                    BinaryOperation(Span.Invalid, Operations.Assign, Variable(Span.Invalid, "tmp", null), Call(Span.Invalid, "ob_get_contents", null)).Expression)),
                    Literal(Span.Invalid, string.Empty, "''"),
                    New(Span.Invalid, "Twig_Markup", Param(Span.Invalid, Variable(Span.Invalid, "tmp", null)),
                    Param(Span.Invalid, Call(Span.Invalid, "getCharset", EnvVariable(Span.Invalid)))))) })), null, _factory.Finally(Span.Invalid, _factory.Block(Span.Invalid, new[] {
                    _factory.ExpressionStmt(Span.Invalid, Call(Span.Invalid, "ob_end_clean", null))}))));
            // The macro name is also aliased to itself unless that alias already exists, for
            // example from an earlier from-import.
            if (!_aliases.ContainsKey(name)) _aliases.Add(name, name);
            var method = (MethodDecl)_factory.Method(position, false, 0, null, Span.Invalid, TwigAstUtils.FullMacroName(name),
                nameSpan, null, parameters, parametersSpan, null, _factory.Block(position, newBody));
            // The filter registry is keyed by the method name, which comes from
            // TwigAstUtils.FullMacroName, so it holds that name and not the Twig name.
            _filters.AddMacro(method.Name.Name.Value, method.Signature);
            AddDebugInfo(method);
            _template.Macros.Add(method);
        }

        private LangElement Import(Span position, Expression template, string alias)
        {
            // Records what each alias refers to in _template.Imported, then stores the template
            // object in the context under the alias.
            Expression template2;
            if (TwigAstUtils.IsSelf(template))
            {
                // For _self, the import is recorded as a literal of this template's file path and
                // the runtime value is $this.
                _template.Imported[alias] = Literal(position, _template.FilePath, '"' + _template.FilePath + '"');
                template2 = ThisVariable(position);
            }
            else
            {
                _template.Imported[alias] = template;
                template2 = LoadTemplate(position, template, GetLine(position) + 1);
            }
            return _factory.ExpressionStmt(position, Assign(position, 
                ArrayItem(position, ContextVariable(position), Literal(position, alias, '"' + alias + '"')), template2));
        }

        /// <summary>
        /// Emits $this-&gt;loadTemplate(template, "index", line).
        /// </summary>
        private Expression LoadTemplate(Span position, Expression template, int line)
        {
            return Call(position, "loadTemplate", ThisVariable(position), new ActualParam[]{ Param(position, template), 
                Param(position, Literal(position, "index", "\"index\"")),
                Param(position, Literal(position, line, line.ToString())) });
        }

        private List<LangElement> Embed(Span position, Expression name, Span contentPos, List<LangElement> content)
        {
            // For a literal parent name, the body displays $this->parent directly, and
            // DisplayParent returns the name, which is loaded up front through LoadParent.
            _template.Position = position;
            if (name is StringLiteral)
            {
                _template.Body = (BlockStmt)_factory.Block(contentPos, new List<LangElement>
                {
                    DisplayDirectParentBlocks(position)
                });
                _template.DisplayParent = DisplayParentBody(position, name);
                _template.LoadParent = LoadTemplate(position, name, GetLine(position) + 1);
                AddDebugInfo(_template.LoadParent);
            }
            else
            {
                // For a dynamic parent, the body resolves the parent through getParent(context) at
                // display time, DisplayParent returns the loadTemplate call, and LoadParent is
                // cleared.
                _template.Body = (BlockStmt)_factory.Block(contentPos, new List<LangElement>
                {
                    DisplayIndirectParentBlocks(position)
                });
                _template.DisplayParent = DisplayParentBody(position,
                    LoadTemplate(position, name, GetLine(position) + 1));
                _template.LoadParent = null;
            }
            // The finished embedded template is detached through RemoveTemplate. Its suffix is one
            // hash, an underscore, and rand.
            var result = RemoveTemplate();
            var rand = GenerateHash();
            result.Suffix = GenerateHash() + "_" + rand;
            _template.EmbededTemplates.Add(result);
            var list = new List<LangElement>();
            // The emitted call is loadTemplate("index", "index", line, rand)->display(context).
            // The same rand ends the embedded template's suffix, which ties the call to that
            // template.
            list.Add(_factory.ExpressionStmt(position, Call(
                position, "display", Call(position, "loadTemplate", ThisVariable(position), new ActualParam[] {
                    Param(position, Literal(position, "index", "\"index\"")),
                    Param(position, Literal(position, "index", "\"index\"")),
                    Param(position, Literal(position, GetLine(position) + 1, (GetLine(position) + 1).ToString())),
                    Param(position, Literal(position, rand, '"' + rand + '"')) }),
                new ActualParam[] { Param(position, ContextVariable(position)) })));
            return list;
        }

        private BlockStmt DisplayParentBody(Span position, Expression name)
        {
            // The parent body is a single return of the given expression, with debug info attached
            // to that return.
            var jumpTo = _factory.Jump(position, JumpStmt.Types.Return, name);
            AddDebugInfo(jumpTo);
            return (BlockStmt) _factory.Block(Span.Invalid, new[] { jumpTo });
        }

        private LangElement DisplayIndirectParentBlocks(Span position)
        {
            // Calls display on getParent(context), passing the context and
            // array_merge($this->blocks, $blocks). Later keys win, so local blocks override the
            // template's own blocks.
            return _factory.ExpressionStmt(Span.Invalid, Call(Span.Invalid, "display",
                Call(position, "getParent", ThisVariable(position), Param(position, ContextVariable(position))),
                Param(Span.Invalid, ContextVariable(Span.Invalid)), Param(Span.Invalid, Call(Span.Invalid, 
                    "array_merge", null, Param(Span.Invalid, Variable(Span.Invalid, "blocks", ThisVariable(Span.Invalid))), 
                    Param(Span.Invalid, Variable(Span.Invalid, "blocks", null))))));
        }

        private LangElement DisplayDirectParentBlocks(Span position)
        {
            // Same as the indirect form, but display is called on $this->parent instead of
            // resolving the parent at runtime.
            return _factory.ExpressionStmt(Span.Invalid, Call(Span.Invalid, "display",
                Variable(position, "parent", ThisVariable(position)),
                Param(Span.Invalid, ContextVariable(Span.Invalid)), Param(Span.Invalid, Call(Span.Invalid,
                    "array_merge", null, Param(Span.Invalid, Variable(Span.Invalid, "blocks", ThisVariable(Span.Invalid))),
                    Param(Span.Invalid, Variable(Span.Invalid, "blocks", null))))));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Interpolates (string concatenation) of body and combination of left and right expressions
        /// </summary>
        /// <param name="position">Start position of an interpolation</param>
        /// <param name="left">Left expression (before interpolation</param>
        /// <param name="body">Inner expression to interpolate</param>
        /// <param name="right">Right expression (after interpolation)</param>
        /// <returns>A new expression with interpolated results</returns>
        private Expression Interpolate(Span position, Expression left, Expression body, string right)
        {
            // With right present, this builds (left . body) . "right". The right text is escaped
            // for a double-quoted literal and marked by NotEscape, so it is not output-escaped.
            // Without right, the result is just left . body.
            if (right != null)
            {
                Expression r = Literal(position, EscapeString(right), '"' + EscapeString(right) + '"');
                NotEscape(r);
                return BinaryOperation(position, Operations.Concat,
                    BinaryOperation(position, Operations.Concat, left, body), r);
            }
            return BinaryOperation(position, Operations.Concat, left, body);
        }

        private List<LangElement> FilterBlock(Span position, List<string> filters, List<LangElement> content)
        {
            // The filter tag's content becomes a separate block with a generated name. That block
            // is rendered, and the filters are applied to the rendered string.
            var name = "__internal_" + GenerateHash();
            AddBlock(position, name, content, -1);
            Expression expression = RenderBlock(position, Literal(position, name, '"' + name + '"'));
            AddDebugInfo(expression);
            // Each filter wraps the previous expression, so the first listed filter is innermost.
            // For example, filters upper and trim give trim(upper(rendered block)).
            foreach (var filter in filters)
                expression = Filter(position, filter, expression);
            return new List<LangElement>{
                EscapedExpression(position, expression)
            };
        }

        #endregion
    }
}
