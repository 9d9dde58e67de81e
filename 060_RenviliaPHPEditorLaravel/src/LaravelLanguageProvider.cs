/*
 * Exports, through MEF, a provider of Blade support: keyword colors for the "blade" language and a
 * LaravelBlocks scanner for Blade view files. Each method returns null for input it does not
 * handle.
 */
using System.ComponentModel.Composition;
using Renvilia.PHP.Editor.Language;
using Renvilia.PHP.Nodes.Project;
using System;
using System.Linq;

namespace Renvilia.PHP.Editor.Laravel
{
    [Export(typeof(IEditorLanguageProvider))]
    sealed class LaravelLanguageProvider : IEditorLanguageProvider
    {
        const string FileSuffix = ".blade.php";

        /// <summary>
        /// Keywords are listed without the leading '@', and each is mapped to the "keyword" color.
        /// </summary>
        public EditorWordColor[] GetBlockColors(string language)
        {
            if (language == "blade")
            {
                return new[]
                {
                    "if", "for", "foreach", "unless", "include", "overwrite", "lang", "choice", "extends", "section",
                    "endif", "elseif", "endunless", "endforeach", "endfor", "forelse", "empty", "yield", "show",
                    "endforelse", "stop"
                }.Select(keyword => new EditorWordColor(keyword, "keyword")).ToArray();
            }

            return null;
        }

        public IEditorBlocks CreateBlocksProcessor(IProject project, string filename)
        {
            // The suffix test ignores case, so "Home.BLADE.PHP" qualifies, while a plain ".php"
            // file or a null name gets no processor.
            if (filename == null || !filename.EndsWith(FileSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return new LaravelBlocks();
        }
    }
}
