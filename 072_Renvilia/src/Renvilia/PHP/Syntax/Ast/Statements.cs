using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// Base class of statements.
    /// </summary>
    public abstract class Statement : LangElement, IStatement
    {
        protected Statement(Span span)
            : base(span)
        {
        }
    }

    /// <summary>
    /// The whole parsed file.
    /// </summary>
    public sealed class GlobalCode : LangElement
    {
        /// <summary>Top-level statements.</summary>
        public Statement[] Statements { get; }

        /// <summary>The source unit this code was parsed from.</summary>
        public override SourceUnit ContainingSourceUnit { get; }

        public GlobalCode(Span span, IList<Statement> statements, SourceUnit sourceUnit)
            : base(span)
        {
            Statements = statements is Statement[] arr ? arr : new List<Statement>(statements).ToArray();
            ContainingSourceUnit = sourceUnit;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitGlobalCode(this);
    }

    /// <summary>
    /// <c>namespace A\B;</c> or <c>namespace A\B { ... }</c>.
    /// </summary>
    public sealed class NamespaceDecl : Statement
    {
        /// <summary>Name of the namespace; no value for the global namespace <c>namespace { }</c>.</summary>
        public QualifiedNameRef QualifiedName { get; }

        /// <summary>Whether this is the unnamed (global) namespace <c>namespace { }</c>.</summary>
        public bool IsAnonymous { get; }

        /// <summary>Whether written without braces (<c>namespace A;</c>).</summary>
        public bool IsSimpleSyntax { get; }

        /// <summary>The statements of the namespace.</summary>
        public BlockStmt Body { get; internal set; }

        /// <summary>Current namespace and aliases in effect in the namespace.</summary>
        public NamingContext Naming { get; }

        /// <summary>PHPDoc block of the declaration.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc();

        public NamespaceDecl(Span span, QualifiedNameRef name, bool isAnonymous, bool isSimpleSyntax, NamingContext naming)
            : base(span)
        {
            QualifiedName = name;
            IsAnonymous = isAnonymous;
            IsSimpleSyntax = isSimpleSyntax;
            Naming = naming;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitNamespaceDecl(this);
    }

    static class NamespaceDeclExtensions
    {
        /// <summary>Fully qualified name of <paramref name="name"/> declared in the namespace (or globally when <c>null</c>).</summary>
        public static QualifiedName MakeQualifiedName(this NamespaceDecl ns, Name name)
        {
            if (ns == null || ns.IsAnonymous)
            {
                return new QualifiedName(name, Name.EmptyNames, true);
            }

            var qn = ns.QualifiedName.QualifiedName;
            var names = qn.Namespaces;
            if (!string.IsNullOrEmpty(qn.Name.Value))
            {
                names = new Name[qn.Namespaces.Length + 1];
                qn.Namespaces.CopyTo(names, 0);
                names[names.Length - 1] = qn.Name;
            }

            return new QualifiedName(name, names, true);
        }
    }

    /// <summary><c>{ statements }</c>, or the statements of an alternative syntax block.</summary>
    public sealed class BlockStmt : Statement, IBlockStatement
    {
        public Statement[] Statements { get; }

        IList<Statement> IBlockStatement.Statements => Statements;

        /// <summary>Token opening the block: <c>{</c>, or <c>:</c> of an alternative syntax block.</summary>
        public Tokens OpeningToken { get; internal set; } = Tokens.T_LBRACE;

        /// <summary>Token closing the block: <c>}</c>, or the <c>endxxx</c> keyword of an alternative syntax block.</summary>
        public Tokens ClosingToken { get; internal set; } = Tokens.T_RBRACE;

        public BlockStmt(Span span, IList<Statement> statements)
            : base(span)
        {
            Statements = statements == null ? EmptyArray<Statement>.Instance : statements is Statement[] arr ? arr : new List<Statement>(statements).ToArray();
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitBlockStmt(this);
    }

    /// <summary>A statement made of an expression.</summary>
    public interface IExpressionStatement : IStatement
    {
        /// <summary>The expression.</summary>
        IExpression Expression { get; }
    }

    /// <summary><c>expr;</c></summary>
    public sealed class ExpressionStmt : Statement, IExpressionStatement
    {
        public Expression Expression { get; }

        IExpression IExpressionStatement.Expression => Expression;

        public ExpressionStmt(Span span, Expression expression)
            : base(span)
        {
            Expression = expression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitExpressionStmt(this);
    }

    /// <summary><c>;</c></summary>
    public sealed class EmptyStmt : Statement
    {
        public EmptyStmt(Span span)
            : base(span)
        {
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitEmptyStmt(this);
    }

    /// <summary>A doc comment that documents no declaration.</summary>
    public sealed class PHPDocStmt : Statement
    {
        public IDocBlock PHPDoc { get; }

        public PHPDocStmt(IDocBlock phpdoc)
            : base(phpdoc.Span)
        {
            PHPDoc = phpdoc;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitPHPDocStmt(this);
    }

    /// <summary><c>echo a, b;</c>, <c>&lt;?= a ?&gt;</c>, or inline HTML.</summary>
    public sealed class EchoStmt : Statement
    {
        public Expression[] Parameters { get; }

        /// <summary>Whether this is text outside the PHP tags.</summary>
        public bool IsHtmlCode { get; }

        public EchoStmt(Span span, IList<Expression> parameters, bool isHtmlCode = false)
            : base(span)
        {
            Parameters = new List<Expression>(parameters).ToArray();
            IsHtmlCode = isHtmlCode;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitEchoStmt(this);
    }

    /// <summary><c>if</c> with its <c>elseif</c> and <c>else</c> branches.</summary>
    public sealed class IfStmt : Statement
    {
        /// <summary>The branches in order; the last has no condition when there is an <c>else</c>.</summary>
        public List<ConditionalStmt> Conditions { get; }

        /// <summary>Whether written with <c>:</c> ... <c>endif;</c>.</summary>
        public bool IsSimpleSyntax { get; }

        public IfStmt(Span span, List<ConditionalStmt> conditions, bool isSimpleSyntax = false)
            : base(span)
        {
            Conditions = conditions;
            IsSimpleSyntax = isSimpleSyntax;

            for (int i = 0; i < conditions.Count; i++)
            {
                conditions[i].Else = i + 1 < conditions.Count ? conditions[i + 1] : null;
            }
        }

        /// <summary>The branches in order, <c>if</c> first.</summary>
        public IEnumerable<ConditionalStmt> FlatternConditions() => Conditions;

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIfStmt(this);
    }

    /// <summary>A branch of <see cref="IfStmt"/>.</summary>
    public sealed class ConditionalStmt : LangElement
    {
        /// <summary>The condition, <c>null</c> for <c>else</c>.</summary>
        public Expression Condition { get; }

        public Statement Statement { get; }

        /// <summary>The next branch of the same <c>if</c>, <c>null</c> on the last; set by <see cref="IfStmt"/>.</summary>
        public ConditionalStmt Else { get; internal set; }

        /// <summary>Span of the parenthesized condition, invalid for <c>else</c>.</summary>
        public Span ParenthesesSpan { get; internal set; } = Span.Invalid;

        public ConditionalStmt(Span span, Expression condition, Statement statement)
            : base(span)
        {
            Condition = condition;
            Statement = statement;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitConditionalStmt(this);
    }

    /// <summary><c>while</c> and <c>do ... while</c>.</summary>
    public sealed class WhileStmt : Statement
    {
        public enum Type
        {
            While,
            Do,
            DoCond = Do,
            DoWhile = Do,
        }

        public Type LoopType { get; }

        /// <summary>Span of the parenthesized condition.</summary>
        public Span ParenthesesSpan { get; internal set; } = Span.Invalid;

        /// <summary>Span of the <c>while</c> keyword (after the body in <c>do ... while</c>).</summary>
        public Span WhileSpan { get; internal set; } = Span.Invalid;

        public Expression CondExpr { get; }

        public Statement Body { get; }

        public WhileStmt(Span span, Type loopType, Expression condExpr, Statement body)
            : base(span)
        {
            LoopType = loopType;
            CondExpr = condExpr;
            Body = body;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitWhileStmt(this);
    }

    /// <summary><c>for (init; cond; action) body</c></summary>
    public sealed class ForStmt : Statement
    {
        public List<Expression> InitExList { get; }

        public List<Expression> CondExList { get; }

        public List<Expression> ActionExList { get; }

        /// <summary>Span of the condition expressions in the header.</summary>
        public Span ConditionSpan { get; internal set; } = Span.Invalid;

        public Statement Body { get; }

        public ForStmt(Span span, List<Expression> initExList, List<Expression> condExList, List<Expression> actionExList, Statement body)
            : base(span)
        {
            InitExList = initExList;
            CondExList = condExList;
            ActionExList = actionExList;
            Body = body;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitForStmt(this);
    }

    /// <summary>The key or value target of <see cref="ForeachStmt"/>.</summary>
    public sealed class ForeachVar : LangElement
    {
        /// <summary>The target: a variable, or a list to destructure into.</summary>
        public Expression Target { get; }

        /// <summary>Whether bound by reference.</summary>
        public bool Alias { get; }

        /// <summary>The target when it is a variable.</summary>
        public VarLikeConstructUse Variable => Target as VarLikeConstructUse;

        /// <summary>The target when it is a list.</summary>
        public ArrayEx List => Target as ArrayEx;

        public ForeachVar(Span span, Expression target, bool alias)
            : base(span)
        {
            Target = target;
            Alias = alias;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitForeachVar(this);
    }

    /// <summary><c>foreach (enumeree as key =&gt; value) body</c></summary>
    public sealed class ForeachStmt : Statement
    {
        public Expression Enumeree { get; }

        /// <summary>The key target, or <c>null</c>.</summary>
        public ForeachVar KeyVariable { get; }

        public ForeachVar ValueVariable { get; }

        public Statement Body { get; }

        public ForeachStmt(Span span, Expression enumeree, ForeachVar keyVariable, ForeachVar valueVariable, Statement body)
            : base(span)
        {
            Enumeree = enumeree;
            KeyVariable = keyVariable;
            ValueVariable = valueVariable;
            Body = body;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitForeachStmt(this);
    }

    /// <summary><c>switch (value) { items }</c></summary>
    public sealed class SwitchStmt : Statement
    {
        public Expression SwitchValue { get; }

        public SwitchItem[] SwitchItems { get; }

        /// <summary>Span of the parenthesized switch value.</summary>
        public Span ParenthesesSpan { get; internal set; } = Span.Invalid;

        /// <summary>The closing token, <c>}</c> or <c>endswitch</c>.</summary>
        public Tokens ClosingToken { get; internal set; } = Tokens.T_RBRACE;

        /// <summary>Span of <see cref="ClosingToken"/>.</summary>
        public Span ClosingTokenSpan { get; internal set; } = Span.Invalid;

        public SwitchStmt(Span span, Expression switchValue, IList<SwitchItem> switchItems)
            : base(span)
        {
            SwitchValue = switchValue;
            SwitchItems = new List<SwitchItem>(switchItems).ToArray();
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitSwitchStmt(this);
    }

    /// <summary>A <c>case</c> or <c>default</c> of <see cref="SwitchStmt"/>.</summary>
    public abstract class SwitchItem : LangElement
    {
        protected SwitchItem(Span span, IList<Statement> statements)
            : base(span)
        {
            Statements = new List<Statement>(statements).ToArray();
        }

        public Statement[] Statements { get; }
    }

    /// <summary><c>case value:</c></summary>
    public sealed class CaseItem : SwitchItem
    {
        public Expression CaseVal { get; }

        public CaseItem(Span span, Expression caseVal, IList<Statement> statements)
            : base(span, statements)
        {
            CaseVal = caseVal;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitCaseItem(this);
    }

    /// <summary><c>default:</c></summary>
    public sealed class DefaultItem : SwitchItem
    {
        public DefaultItem(Span span, IList<Statement> statements)
            : base(span, statements)
        {
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitDefaultItem(this);
    }

    /// <summary><c>break</c>, <c>continue</c>, <c>return</c>.</summary>
    public sealed class JumpStmt : Statement
    {
        public enum Types
        {
            Return,
            Continue,
            Break,
        }

        public Types Type { get; }

        /// <summary>The returned value or the loop level, or <c>null</c>.</summary>
        public Expression Expression { get; }

        public JumpStmt(Span span, Types type, Expression expression)
            : base(span)
        {
            Type = type;
            Expression = expression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitJumpStmt(this);
    }

    /// <summary><c>global $a, $b;</c></summary>
    public sealed class GlobalStmt : Statement
    {
        public List<SimpleVarUse> VarList { get; }

        public GlobalStmt(Span span, List<SimpleVarUse> varList)
            : base(span)
        {
            VarList = varList;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitGlobalStmt(this);
    }

    /// <summary><c>static $a = 1, $b;</c></summary>
    public sealed class StaticStmt : Statement
    {
        public List<StaticVarDecl> StVarList { get; }

        public StaticStmt(Span span, List<StaticVarDecl> stVarList)
            : base(span)
        {
            StVarList = stVarList;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitStaticStmt(this);
    }

    /// <summary>A variable of <see cref="StaticStmt"/>.</summary>
    public sealed class StaticVarDecl : LangElement
    {
        public VariableNameRef Variable { get; }

        /// <summary>Position of the variable name.</summary>
        public Span NameSpan => Variable.Span;

        /// <summary>The initial value, or <c>null</c>.</summary>
        public Expression Initializer { get; }

        public StaticVarDecl(Span span, VariableNameRef variable, Expression initializer)
            : base(span)
        {
            Variable = variable;
            Initializer = initializer;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitStaticVarDecl(this);
    }

    /// <summary><c>unset($a, $b);</c></summary>
    public sealed class UnsetStmt : Statement
    {
        public List<VarLikeConstructUse> VarList { get; }

        public UnsetStmt(Span span, List<VarLikeConstructUse> varList)
            : base(span)
        {
            VarList = varList;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitUnsetStmt(this);
    }

    /// <summary><c>try { } catch (...) { } finally { }</c></summary>
    public sealed class TryStmt : Statement
    {
        public BlockStmt Body { get; }

        public CatchItem[] Catches { get; }

        /// <summary>The <c>finally</c> block, or <c>null</c>.</summary>
        public FinallyItem FinallyItem { get; }

        public TryStmt(Span span, BlockStmt body, IList<CatchItem> catches, FinallyItem finallyItem)
            : base(span)
        {
            Body = body;
            Catches = catches == null ? EmptyArray<CatchItem>.Instance : new List<CatchItem>(catches).ToArray();
            FinallyItem = finallyItem;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitTryStmt(this);
    }

    /// <summary><c>catch (A|B $e) { }</c></summary>
    public sealed class CatchItem : LangElement
    {
        /// <summary>The caught type; a <see cref="MultipleTypeRef"/> for several types.</summary>
        public TypeRef TargetType { get; }

        /// <summary>The variable, or <c>null</c>.</summary>
        public DirectVarUse Variable { get; }

        public BlockStmt Body { get; }

        public CatchItem(Span span, TypeRef targetType, DirectVarUse variable, BlockStmt body)
            : base(span)
        {
            TargetType = targetType;
            Variable = variable;
            Body = body;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitCatchItem(this);
    }

    /// <summary><c>finally { }</c></summary>
    public sealed class FinallyItem : LangElement
    {
        public BlockStmt Body { get; }

        public FinallyItem(Span span, BlockStmt body)
            : base(span)
        {
            Body = body;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitFinallyItem(this);
    }

    /// <summary><c>throw expr;</c></summary>
    public sealed class ThrowStmt : Statement
    {
        public Expression Expression { get; }

        public ThrowStmt(Span span, Expression expression)
            : base(span)
        {
            Expression = expression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitThrowStmt(this);
    }

    /// <summary><c>declare(name=value) statement</c></summary>
    public sealed class DeclareStmt : Statement
    {
        /// <summary>The directives.</summary>
        public GlobalConstantDecl[] Decls { get; }

        /// <summary>The statement in scope of the directives, or an <see cref="EmptyStmt"/>.</summary>
        public Statement Statement { get; }

        public DeclareStmt(Span span, IList<GlobalConstantDecl> decls, Statement statement)
            : base(span)
        {
            Decls = new List<GlobalConstantDecl>(decls).ToArray();
            Statement = statement;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitDeclareStmt(this);
    }

    /// <summary><c>goto label;</c></summary>
    public sealed class GotoStmt : Statement
    {
        public VariableNameRef LabelName { get; }

        /// <summary>Position of the label name.</summary>
        public Span LabelSpan => LabelName.Span;

        public GotoStmt(Span span, VariableNameRef labelName)
            : base(span)
        {
            LabelName = labelName;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitGotoStmt(this);
    }

    /// <summary><c>label:</c></summary>
    public sealed class LabelStmt : Statement
    {
        public VariableNameRef Name { get; }

        /// <summary>The label.</summary>
        public string Label => Name.Name.Value;

        /// <summary>Position of the label name.</summary>
        public Span LabelSpan => Name.Span;

        public LabelStmt(Span span, VariableNameRef name)
            : base(span)
        {
            Name = name;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitLabelStmt(this);
    }

    #region use

    /// <summary><c>use A\B as C, D;</c>, <c>use function ...</c>, <c>use const ...</c>, <c>use A\{B, C}</c>.</summary>
    public sealed class UseStatement : Statement
    {
        /// <summary>The namespace the element is written in, <c>null</c> in the global code.</summary>
        public NamespaceDecl ContainingNamespace => ContainingElement?.LookupContainingElement<NamespaceDecl>();

        /// <summary>The imports.</summary>
        public UseBase[] Uses { get; }

        /// <summary>Kind of the imported names.</summary>
        public AliasKind Kind { get; }

        public UseStatement(Span span, IList<UseBase> uses, AliasKind kind)
            : base(span)
        {
            Uses = new List<UseBase>(uses).ToArray();
            Kind = kind;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitUseStatement(this);
    }

    /// <summary>An import of <see cref="UseStatement"/>.</summary>
    public abstract class UseBase
    {
        protected UseBase(Span span)
        {
            Span = span;
        }

        public Span Span { get; }
    }

    /// <summary><c>A\B</c> or <c>A\B as C</c>.</summary>
    public sealed class SimpleUse : UseBase
    {
        /// <summary>The imported name (fully qualified).</summary>
        public QualifiedNameRef QualifiedName { get; }

        /// <summary>The alias: the one written, else the last segment of the name.</summary>
        public NameRef Alias { get; }

        /// <summary>Position of the imported name.</summary>
        public Span NameSpan => QualifiedName.Span;

        /// <summary>Position of the alias.</summary>
        public Span AliasSpan => Alias.Span;

        /// <summary>Whether an alias is written (<c>as C</c>).</summary>
        public bool HasSeparateAlias { get; }

        /// <summary>Kind of this import inside a mixed group use, else the kind of the statement.</summary>
        public AliasKind Kind { get; }

        public SimpleUse(Span span, QualifiedNameRef name, NameRef alias, bool hasSeparateAlias, AliasKind kind)
            : base(span)
        {
            QualifiedName = name;
            Alias = alias;
            HasSeparateAlias = hasSeparateAlias;
            Kind = kind;
        }

        /// <summary>An import whose alias is written at <paramref name="aliasSpan"/> (invalid when none is written).</summary>
        public SimpleUse(Span span, Span aliasSpan, Span nameSpan, Alias alias, QualifiedName name)
            : this(span, new QualifiedNameRef(nameSpan, name), new NameRef(aliasSpan, alias.Name), aliasSpan.IsValid, alias.Kind)
        {
        }
    }

    /// <summary><c>A\{B, C as D}</c>.</summary>
    public sealed class GroupUse : UseBase
    {
        /// <summary>The common prefix.</summary>
        public QualifiedNameRef Prefix { get; }

        /// <summary>The imports, with the prefix prepended.</summary>
        public SimpleUse[] Uses { get; }

        public GroupUse(Span span, QualifiedNameRef prefix, IList<SimpleUse> uses)
            : base(span)
        {
            Prefix = prefix;
            Uses = new List<SimpleUse>(uses).ToArray();
        }
    }

    #endregion
}
