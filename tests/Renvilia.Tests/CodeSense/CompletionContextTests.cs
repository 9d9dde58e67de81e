/*
 * These tests check what the code-sense layer decides at the caret: the usage (member access,
 * variable, new, doc tag and so on), which element kinds completion should offer, and the typed
 * prefix with its spans. At removes the caret marker and parses the rest with errors ignored,
 * because unfinished code is the normal input. It wraps the tree in a bare IFileInfo, builds a
 * token buffer over the same text and asks ParserFactory.FindNodeAt. One test calls the token
 * buffer directly to find where a call signature starts.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Xunit;

namespace Renvilia.Tests.CodeSense
{
    public class CompletionContextTests
    {
        /// <summary>
        /// This sink swallows every error, since snippets such as "$obj-&gt;" never parse cleanly.
        /// </summary>
        sealed class IgnoreErrors : IErrorSink<Span>
        {
            public void Error(Span span, ErrorInfo info, params string[] argsOpt) { }
        }

        /// <summary>
        /// This IFileInfo carries only the file name and the syntax tree; its declaration lists are
        /// empty and it has no project.
        /// </summary>
        sealed class File : IFileInfo
        {
            public string FileName { get; set; }
            public GlobalCode Ast { get; set; }
            public IFunctionNode[] Functions => Array.Empty<IFunctionNode>();
            public IConstantNode[] Constants => Array.Empty<IConstantNode>();
            public ITypeNode[] Types => Array.Empty<ITypeNode>();
            public IProject Project => null;
        }

        [Fact]
        public void MemberAccessAfterArrow()
        {
            // Nothing is typed after the arrow, so the element name is empty, and IsMemberOf is
            // the variable the member is read from.
            var node = At("<?php $obj->|");

            Assert.Equal(NodeUsage.InstanceTypeMember, node.Usage);
            Assert.Equal(NodeKind.Method | NodeKind.Property, node.NodeKind);
            Assert.Equal("", node.ElementName);
            Assert.Equal("obj", Assert.IsType<DirectVarUse>(node.IsMemberOf).VarName.Value);
        }

        [Fact]
        public void NamePrefixIsFunctionClassOrConstantName()
        {
            var node = At("<?php str|");

            Assert.Equal("str", node.ElementName);
            // "<?php " takes 6 characters, so the prefix "str" starts at offset 6 with length 3.
            // Before anything qualifies it, a bare name can be a function, a class or a constant.
            Assert.Equal(new Span(6, 3), node.ElementSpan);
            Assert.Equal(NodeUsage.Local, node.Usage);
            Assert.True(node.NodeKind.HasFlag(NodeKind.Function));
            Assert.True(node.NodeKind.HasFlag(NodeKind.Class));
            Assert.True(node.NodeKind.HasFlag(NodeKind.Constant));
        }

        [Fact]
        public void VariableAfterDollar()
        {
            var node = At("<?php echo $|;");

            Assert.Equal(NodeUsage.LocalVariable, node.Usage);
            Assert.Equal(NodeKind.Variable, node.NodeKind);
            Assert.Equal("", node.ElementName);
        }

        [Fact]
        public void ClassNameAfterNew()
        {
            var node = At("<?php $x = new Fo|");

            Assert.Equal(NodeUsage.New, node.Usage);
            Assert.Equal(NodeKind.Class, node.NodeKind);
            Assert.Equal("Fo", node.ElementName);
        }

        [Fact]
        public void StaticMemberAfterDoubleColon()
        {
            var node = At("<?php Foo::|");

            Assert.Equal(NodeUsage.StaticTypeMember, node.Usage);
            Assert.Equal(NodeKind.Method | NodeKind.ClassConstant, node.NodeKind);
            Assert.Equal("Foo", Assert.Single(node.TypeNames).ToString());
        }

        [Fact]
        public void NamespaceInUseStatement()
        {
            // In C#, "App\\" is App followed by one backslash. The code is 6 + 4 + 4 = 14
            // characters long, so NameSpan is the empty span at offset 14, right after the
            // separator.
            var node = At("<?php use App\\|");

            Assert.Equal(NodeUsage.Use, node.Usage);
            Assert.Equal("App\\", node.ElementName);
            Assert.Equal(new Span(14, 0), node.NameSpan);
        }

        [Fact]
        public void TagInDocComment()
        {
            var node = At("<?php /** @ret| */ function f() {}");

            Assert.Equal(NodeUsage.PHPDoc, node.Usage);
            Assert.Equal(NodeKind.Keyword, node.NodeKind);
            Assert.Equal("@ret", node.ElementName);
        }

        [Fact]
        public void TypeNameInDocComment()
        {
            var node = At("<?php /** @param Fo| */ function f($a) {}");

            Assert.Equal(NodeUsage.PHPDoc, node.Usage);
            Assert.Equal(NodeKind.Type, node.NodeKind);
            Assert.Equal("Fo", node.ElementName);
        }

        [Fact]
        public void ThrowNewIsMatchedBeforeNew()
        {
            // "throw new" has to be recognized as a whole before the plain "new" case can apply.
            Assert.Equal(NodeUsage.ThrowNew, At("<?php throw new |").Usage);
        }

        [Fact]
        public void ExtendsOfClassAndOfInterface()
        {
            Assert.Equal(NodeUsage.TypeReference, At("<?php class A extends |").Usage);
            Assert.Equal(NodeUsage.ITypeReference, At("<?php class A implements |").Usage);
            Assert.Equal(NodeUsage.ITypeReference, At("<?php interface I extends |").Usage);
        }

        [Fact]
        public void NextTokenTellsMethodFromProperty()
        {
            // In default mode the caret sits inside a name that is already written, and the token
            // after it decides the kind: "(" means a method, while ";" means a property after "->"
            // or a class constant after "::".
            Assert.Equal(NodeKind.Method, At("<?php $obj->na|me();", MatchMode.Default).NodeKind);
            Assert.Equal(NodeKind.Property, At("<?php $obj->na|me;", MatchMode.Default).NodeKind);
            Assert.Equal(NodeKind.Method, At("<?php Foo::ba|r();", MatchMode.Default).NodeKind);
            Assert.Equal(NodeKind.ClassConstant, At("<?php Foo::BA|R;", MatchMode.Default).NodeKind);
        }

        [Fact]
        public void MemberOfCallChain()
        {
            var node = At("<?php $a->b()->|");

            // In a chain, the owner is the call expression b(), not the variable $a.
            var call = Assert.IsType<DirectFcnCall>(node.IsMemberOf);
            Assert.Equal("b", call.SimpleName.Value);
        }

        [Fact]
        public void GlobalStatementOnlyInsideFunction()
        {
            // Except lists "$a", the variable the statement already names, which can then be left
            // out of the offered list.
            var node = At("<?php function f() { global $a, $| }");

            Assert.Equal(NodeUsage.GlobalVariable, node.Usage);
            Assert.Contains("$a", node.Except);

            // The same text at the top level, outside any function, does not count as a global
            // statement.
            Assert.NotEqual(NodeUsage.GlobalVariable, At("<?php global $a, $|").Usage);
        }

        [Fact]
        public void WhitespaceIsIgnoredOnRequest()
        {
            // With IgnoreWhitespace, a caret that sits in whitespace gives no node at all.
            Assert.Null(At("<?php $a = 1;   |   $b = 2;", MatchMode.MouseMode | MatchMode.IgnoreWhitespace));
        }

        [Fact]
        public void GotoLabel()
        {
            var node = At("<?php goto |");

            Assert.Equal(NodeUsage.Label, node.Usage);
            Assert.Equal(NodeKind.Label, node.NodeKind);
        }

        [Fact]
        public void SignatureAroundAnArrayArgumentIsTheCall()
        {
            const string code = "<?php foo(array(1, 2), ";
            // The token buffer reads a snapshot of the same text, parsed with the latest language
            // features.
            var tokens = new TokensBuffer(TextSnapFactory.CreateTextSnapshot(null, code), LanguageFeatures.Latest);

            // The token at Length - 1 is the last character of the code. FindSignatureStart walks
            // back to the name of the enclosing call and reports argument 1: the commas inside
            // array(1, 2) belong to the nested call, so only the comma after it counts.
            int start = tokens.FindSignatureStart(tokens.FindTokenAt(code.Length - 1), out var argument, out _, out _);

            Assert.Equal("foo", tokens.GetText(tokens[start].Span));
            Assert.Equal(1, argument);
        }

        /// <summary>
        /// The completion context at the caret, written as <c>|</c> in <paramref name="code"/>.
        /// </summary>
        internal static ICodeSenseNodeInfo At(string code, MatchMode mode = MatchMode.CompletionMode | MatchMode.CaretMode)
        {
            // The index of '|' becomes the caret offset once the marker is removed, because no
            // character before it moves. The same offset is then passed both as the position and
            // as the caret.
            int position = code.IndexOf('|');
            code = code.Remove(position, 1);
            var unit = CodeSourceUnit.ParseCode(code, "/src/file.php", new IgnoreErrors(), null, LanguageFeatures.Latest, Lexer.LexicalStates.INITIAL, 0);
            var file = new File { FileName = "/src/file.php", Ast = unit.Ast };
            var tokens = new TokensBuffer(TextSnapFactory.CreateTextSnapshot(null, code), LanguageFeatures.Latest);
            return ParserFactory.FindNodeAt(file, position, tokens, position, mode);
        }
    }
}
