/*
 * Offers and builds the extract-interface refactoring for a PHP class. TryCreate returns a code
 * action that carries only data: the document, the class heading span and the class name. Resolve
 * later finds that class again in the latest valid parse of the opened document and fills in the
 * workspace edit. The edit generates a new interface file from the class's qualifying methods.
 * That file's text is parsed, stripped of unused use aliases and formatted, and the interface is
 * then added to the class's implements list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Renvilia.LanguageServer.Helpers;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.Text.Snapshot;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax.CodeGenerator;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Errors;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.Refactoring.CodeActions;
using LangElement = Renvilia.PHP.Syntax.Ast.LangElement;
using PhpTextDocument = Renvilia.PHP.LanguageServer.Text.PhpTextDocument;
using PhpSourceUnit = Renvilia.PHP.LanguageServer.Text.PhpSourceUnit;
using Range = Renvilia.LanguageServer.Protocol.Range;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Validation;
using PHP.VisualStudio.Language.Nodes.Ast;
using NamingContext = Renvilia.PHP.Syntax.NamingContext;

namespace Renvilia.PHP.LanguageServer.CodeActions
{
    /// <summary>
    /// Payload serialized into the code action's data and read back when the action is resolved;
    /// the JsonPropertyName values are the wire keys.
    /// </summary>
    internal class ExtractInterfaceData
    {
        [System.Text.Json.Serialization.JsonPropertyName("document")]
        public OptionalVersionedTextDocumentIdentifier TextDocument { get; set; }

        /// <summary>
        /// Heading span of the class when the action was offered; Resolve accepts any class whose
        /// current heading span intersects it.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("span")]
        public Renvilia.PHP.Text.Span Span { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("class")]
        public string ClassName { get; set; }

        /// <summary>
        /// Resolve acts only when this is true; when the key is absent from the JSON, the
        /// initializer leaves it true.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("refactor.extract.interface")]
        public bool refactorExtractInterface { get; set; } = true;
    }

    internal class ExtractInterfaceCodeAction
    {
        /// <summary>
        /// Only methods qualify: the visibility must be PhpMemberAttributes.None and
        /// IsPhp5Constructor must not report the method. Properties, constants and any other member
        /// kinds return false.
        /// </summary>
        public static bool CanBeMovedToInterface(TypeMemberDecl member)
        {
            if (member is MethodDecl method)
            {
                if ((method.Modifiers.Visibility() == PhpMemberAttributes.None) && !method.IsPhp5Constructor())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns an action only for a non-null type with neither the Interface nor the Trait bit,
        /// and with at least one qualifying member. The loop stops at the first such member. No
        /// edit is built here; the serialized data carries the uri, version, heading span and class
        /// name that Resolve needs.
        /// </summary>
        public static bool TryCreate(TypeDecl typeDecl, PhpTextDocument document, out CodeAction action)
        {
            if (typeDecl != null && ((typeDecl.MemberAttributes & (PhpMemberAttributes.Interface | PhpMemberAttributes.Trait)) == PhpMemberAttributes.None))
            {
                var members = typeDecl.Members;
                for (int i = 0; i < members.Count; i++)
                {
                    if (CanBeMovedToInterface(members[i]))
                    {
                        action = new CodeAction()
                        {
                            title = "Extract interface",
                            kind = "refactor.extract.interface",
                            IsPreferred = false,
                            Info = KnownCodeActions.ExtractInterface,
                            data = System.Text.Json.JsonSerializer.SerializeToElement(new ExtractInterfaceData()
                            {
                                TextDocument = new OptionalVersionedTextDocumentIdentifier()
                                {
                                    Uri = document.Uri.Uri,
                                    Version = document.Version.Version,
                                },
                                Span = typeDecl.HeadingSpan,
                                ClassName = typeDecl.Name.Name.Value,
                            }, Protocol.RpcContext.Writer.ExtractInterfaceData)
                        };
                        return true;
                    }
                }
            }

            // No qualifying type or member: the action is null and false tells the caller to offer
            // nothing.
            action = null;
            return false;
        }

        /// <summary>
        /// Returns false when data is null, the flag is off, or NodeUtils.TryGetOpenedDocument
        /// finds no opened document for the uri.
        /// </summary>
        public static bool Resolve(CodeAction action, ExtractInterfaceData data, IWorkspaceHost host)
        {
            if (data?.refactorExtractInterface == true && NodeUtils.TryGetOpenedDocument(host, data.TextDocument.Uri, out PhpTextDocument document))
            {
                IFileInfo file = document.GetOrParse(AstVersionContract.LatestValid, nameof(ExtractInterfaceCodeAction));

                foreach (var node in file.Types)
                {
                    // Both the name and an intersecting heading span must match, so two types with
                    // the same name in one file are told apart by position; the first match wins.
                    if (node is TypeNode typeNode && typeNode.QualifiedName.Name.Equals(data.ClassName) && typeNode.TypeDecl.HeadingSpan.IntersectsWith(data.Span))
                    {
                        Resolve(action, data, document, typeNode, host.Options.GetFormatSettings(null, file));
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes every alias the analysis reports unused by replacing its span with empty text.
        /// When nothing is unused, the same snapshot instance is returned, and the caller's
        /// reference comparison relies on that to skip reparsing.
        /// </summary>
        private static ITextSnap WithoutUnusedAliases(ITextSnap snapshot, GlobalCode globalCode)
        {
            var usageAnalysis = new UnusedAliasAnalysis();
            usageAnalysis.VisitGlobalCode(globalCode);

            var unusedAliases = usageAnalysis.GetUnusedAliases;

            if (unusedAliases.Length != 0)
            {
                var edits = unusedAliases.SelectToArray(span => new TextEdit(span.ToRange(snapshot), ""));
                snapshot = snapshot.WithEdits(edits);
            }

            return snapshot;
        }

        /// <summary>
        /// Wraps generated text in a new document and source unit of the target project and parses
        /// it. A null AST means the generated code did not parse, and ErrorResponseException is
        /// thrown.
        /// </summary>
        private static PhpSourceUnit CreateSourceUnit(IProjectContainer project, ClientUri uri, ITextSnap snapshot)
        {
            var unit = new PhpSourceUnit(new PhpTextDocument(project, uri, snapshot, project.LanguageFeatures, default), snapshot);
            unit.Parse(new BasicNodesFactory(unit), null);

            if (unit.Ast == null)
            {
                throw new ErrorResponseException("Internal error: failed to generate valid code.");
            }

            return unit;
        }

        /// <summary>
        /// Tries the class name plus "Interface" first, then inserts 1, 2 and so on, within the
        /// class's namespace, and returns the first name the project tables have no class for. For
        /// class Foo with FooInterface taken, i=1 gives Foo1Interface. The loop has no upper bound.
        /// </summary>
        private static string GetNewInterfaceName(PhpTextDocument document, TypeNode targetClass)
        {
            var targetInterfaceName = targetClass.QualifiedName.Name.Value;
            for (int i = 0; true; ++i)
            {
                var name = i == 0 ? targetInterfaceName + "Interface" : $"{targetInterfaceName}{i}Interface";
                var qualifiedName = new QualifiedName(new Name(name), targetClass.QualifiedName.Namespaces);
                if (document.Project.Tables.GetClass(qualifiedName) is null)
                {
                    // make sure that the new interface name doesn't conflict with any
                    // other declarations in the namespace.
                    return name;
                }
            }
        }

        /// <summary>
        /// Writes the interface source: the opening tag, the class's naming context, then one
        /// signature per qualifying method, each preceded by a rebuilt doc comment. The text is
        /// parsed, cleaned and formatted, and the edit that creates the file and updates the class
        /// is stored on the action.
        /// </summary>
        private static void Resolve(CodeAction action, ExtractInterfaceData data, PhpTextDocument document, TypeNode targetClass, IFormatSettings format)
        {
            // The same naming context is written at the top of the file and passed to
            // HeaderString, so type names in signatures are printed against the namespace and
            // aliases the file will declare.
            var nearbyNamingContext = targetClass.TypeDecl.GetNamingContext();

            // Pooled builder; GetStringAndFree below returns it to the pool.
            StringBuilder sb = StringBuilderPool.Allocate();
            var name = GetNewInterfaceName(document, targetClass);
            
            sb.AppendLine("<?php");
            sb.AppendLine();
            sb.GenerateCode(nearbyNamingContext);

            // The doubled brace in the interpolated string emits a single literal {.
            sb.AppendLine($"interface {name} {{");

            var funcs = targetClass.GetMethods();
            foreach (var member in funcs)
            {
                // Only methods backed by a MethodDecl that passes CanBeMovedToInterface are
                // written; other entries from GetMethods are skipped.
                if (member is INodeWithElement nodeWithElement && nodeWithElement.Element is MethodDecl f && CanBeMovedToInterface(f))
                {
                    // A method with PHPDoc gets a fresh doc comment that holds its summary plus
                    // each TypeVarDescTag; every other tag kind is dropped.
                    var doc = f.PHPDoc;
                    if (doc != null)
                    {
                        var summary = new PHPDocSnippet.SnippetContent("\n");
                        summary.AddStart();
                        summary.AddSummary(doc.GetSummary(), null);
                        var descriptions = doc.GetEnumerator();
                        while (descriptions.MoveNext())
                        {
                            if (descriptions.Current is Renvilia.PHP.DocComments.Tags.TypeVarDescTag tag)
                            {
                                summary.AddLine($" * {tag}");
                            }
                        }
                        summary.AddEnd();
                        
                        sb.AppendLine(summary.ToString());
                    }

                    // Prints the method header with the signature attributes masked to everything
                    // except Abstract. The remaining arguments are positional, so their order must
                    // stay as the HeaderString signature expects.
                    sb.Append(FunctionHelpers.HeaderString(member,
                        true,
                        TypeHintKind.Declaration,
                        TypeHintKind.Declaration,
                        true,
                        false,
                        false,
                        ~PhpMemberAttributes.Abstract, // signature attributes
                        true,
                        false,
                        true,
                        false,
                        int.MaxValue,
                        nearbyNamingContext,
                        TypeRefContext.QualifiedNameToStringType.Default,
                        null));
                    // The semicolon ends the declaration, because the header is written without a
                    // body.
                    sb.Append(';');
                    sb.AppendLine();
                }
            }

            sb.AppendLine("}");

            // The file goes in the current document's directory, named after the interface; for
            // example, class User gives UserInterface.php beside it.
            string path = PathUtils.GetDirectoryName(document.Uri.Uri.AsSpan()).ToString() + "/" + name + ".php";
            string text = sb.GetStringAndFree();

            // Parse the file first to format.
            var newFile = CreateSourceUnit(document.Project, path, TextSnapFactory.CreateTextSnapshot(null, text, 0));
            // The generated text is parsed first so that unused aliases can be found. If any were
            // removed, the snapshot instance changed and is reparsed, because the formatter takes
            // the AST together with the tokens of newSnapshot and the two must match.
            var newSnapshot = WithoutUnusedAliases(newFile.TextSnapshot, newFile.Ast);
            if (newSnapshot != newFile.TextSnapshot)
            {
                newFile = CreateSourceUnit(document.Project, path, newSnapshot);
            }

            // Format the file.
            text = PhpFormatter.Format(newFile.Ast, new TokensBuffer(newSnapshot), format);

            (int pos, string insertText) insertInterface;
            // With no implements list, " implements Name" is inserted at the end of the heading
            // span. Otherwise ", Name" is inserted after the last listed interface, so class A
            // implements X becomes class A implements X, AInterface.
            if (targetClass.TypeDecl.ImplementsList.Length == 0)
            {
                var arg = targetClass.TypeDecl.HeadingSpan;
                insertInterface = (arg.End, $" implements {name}");
            }
            else
            {
                var arg = targetClass.TypeDecl.ImplementsList[targetClass.TypeDecl.ImplementsList.Length - 1].Span;
                insertInterface = (arg.End, $", {name}");
            }

            // One workspace edit with three document changes. It creates the file, keeping an
            // existing file and never overwriting it. It inserts the formatted text at the default
            // range of the new file. It then inserts the implements text into the class at a
            // zero-length range. The shared annotation groups all three under one label that needs
            // no confirmation.
            action.edit = new WorkspaceEdit()
            {
                DocumentChanges = new object[]
                {
                    new CreateFile()
                    {
                        Uri = path,
                        Options = new CreateFileOptions()
                        {
                            IgnoreIfExists = true,
                            Overwrite = false
                        },
                        AnnotationId = "ExtractInterface"
                    },
                    new TextDocumentEdit(path, new AnnotatedAndSnippetTextEdit()
                    {
                        Range = new(),
                        NewText = text,
                        AnnotationId = "ExtractInterface"
                    }),
                    new TextDocumentEdit(document.Uri.Uri, new AnnotatedAndSnippetTextEdit()
                    {
                        Range = new(insertInterface.pos.ToPosition(document.CurrentSnapshot), 0),
                        NewText = insertInterface.insertText,
                        AnnotationId = "ExtractInterface"
                    })
                },
                ChangeAnnotations = new Dictionary<string, ChangeAnnotation>()
                {
                    {
                        "ExtractInterface", new ChangeAnnotation()
                        {
                            Label = "Extract interface",
                            NeedsConfirmation = false
                        }
                    }
                }
            };
        }
    }
}
