using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.DocComments.Tags;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Bit flags start at 1 &lt;&lt; 2, so lower bits stay unused; a file can set several at once.
    /// </summary>
    [Flags]
    public enum FoundSpecialElements
    {
        /// <summary>
        /// Tells whether the file contains direct static method calls. <br/>
        /// <c>Foo::bar($args)</c> <br/>
        /// </summary>
        DirectStMtdCall = 1 << 2,

        /// <summary>
        /// Tells whether the file calls direct static method <c>Illuminate\View\Compilers\BladeCompiler.#saveCompiledPath</c>. <br/>
        /// This helps to find location of dynamically generated files.
        /// </summary>
        Blade_StMtdCall = 1 << 3,

        /// <summary>
        /// Tells whether the file uses `view` helpers from Laravel framework. <br/>
        /// </summary>
        View_StMtdCall = 1 << 4,

        /// <summary>
        /// Tells whether the file is called by <c>Illuminate\View\FileViewFinder\loadFrom</c> method. <br/>
        /// Important for obtaining correct namespaces for autoloading. <br/>
        /// </summary>
        Laravel_loadFrom_MtdCall = 1 << 5,
        /// <summary>
        /// <c>Boolean configurePackage(Spatie\LaravelPackageTools\Package $Package);</c> method.
        /// </summary>
        configurePackage_Mtd = 1 << 6
    }

    public interface ICodeComments : IDocBlocksContainer
    {
        (Span, Span)[] PhpOpenTags { get; }

        IReadOnlyList<Span> PhpLineComments { get; }

        /// <summary>
        /// List of directives found in non-phpdoc comments.
        /// </summary>
        IReadOnlyList<CodeCommentDirective> Directives { get; }

        IReadOnlyList<Span> PhpBlockComments { get; }
    };

    public interface ICodeCommentsProvider
    {
        ICodeComments CodeComments { get; }
    }

    public interface IPhpSourceUnit : ICodeCommentsProvider, IDocBlocksContainer, ISourceUnitWithTypeDefs, IPropertyCollection
    {
        /// <summary>
        /// Settable so an analysis pass can record the special calls it finds in this file.
        /// </summary>
        FoundSpecialElements SpecialElementsMask { get; set; }

        /// <summary>
        /// Whether the file declares strict typing.
        /// </summary>
        bool StrictTypes { get; set; }

        GlobalCode Ast { get; }
        string FilePath { get; }
        /// <summary>
        /// Returns false when no text snapshot of the file is available.
        /// </summary>
        bool TryGetSnapshot(out string snapshot);
    }
}
