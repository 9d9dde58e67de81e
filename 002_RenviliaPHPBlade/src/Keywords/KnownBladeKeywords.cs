/*
 * Describes each known directive and exposes a fixed catalog of them. Each entry has a name, a
 * documentation address, optional tab-completion and surround-with snippets, and a flag for
 * conditional directives. BladeKeywordMeta is an immutable struct. Its constructor stores the name
 * and address, parses both snippet strings through SnippetDefinition.FromTexMate, and records the
 * flag. Its summary text is looked up in the BladeKeywords resource manager on every read, using
 * the name as the key. KnownBladeKeywords keeps all entries in one static array and hands it out
 * through a read-only list view, in declaration order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Renvilia.PHP.Blade.Keywords
{
    /// <summary>
    /// Directive info.
    /// </summary>
    public struct BladeKeywordMeta
    {
        /// <summary>
        /// Array for zero count.
        /// </summary>
        public static BladeKeywordMeta[] EmptyArray => PHP.Syntax.EmptyArray<BladeKeywordMeta>.Instance;

        /// <summary>
        /// Checks whether the structure is default ie. not initialized.
        /// </summary>
        public bool IsDefault => Name == null;

        /// <summary>
        /// Directive identifier.
        /// E.g. section, foreach...
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Url to docs.
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// HTML-formatted short description.
        /// </summary>
        public string Summary => BladeKeywords.ResourceManager.GetString(Name);

        /// <summary>
        /// A snippet that will be used to enable tab completion on this directive.
        /// </summary>
        public Renvilia.Text.Snippets.SnippetDefinition Snippet { get; }

        /// <summary>
        /// A snippet that will be used to enable code generation wrapping code.
        /// </summary>
        public Renvilia.Text.Snippets.SnippetDefinition SurroundWithSnippet { get; }

        /// <summary>
        /// Set for the directives marked as conditional. In the catalog these are exactly if, auth,
        /// guest, session and error. Their companions, such as elseif, else, unless, isset, empty
        /// and every closing form, keep the default false.
        /// </summary>
        public bool IsIfDirective { get; }

        /// <summary>
        /// Only name and url are required. A snippet left null is still passed to FromTexMate, so
        /// what Snippet and SurroundWithSnippet hold for a missing snippet is up to that parser.
        /// Because this is a struct, default(BladeKeywordMeta) skips this constructor and leaves
        /// Name null, which is what IsDefault detects.
        /// </summary>
        public BladeKeywordMeta(
            string name,
            string url,
            string snippet = null,
            string surroundWith = null,
            bool isIfDirective = false
        ) {
            // A real entry needs a non-null name: IsDefault treats a null name as an unfilled
            // value, and Summary uses the exact name, case included, as its resource key.
            this.Name = name;
            this.Url = url;

            // Snippet texts use TextMate syntax. $1, $2 and $3 are tab stops visited in order, and
            // $0 is the final cursor position. For example, "@for ($1)\n$0\n@endfor" first places
            // the cursor inside the parentheses, then Tab moves it to the empty line above
            // @endfor.
            this.Snippet = Renvilia.Text.Snippets.SnippetDefinition.FromTexMate(snippet);
            // In the surround-with form, $TM_SELECTED_TEXT is replaced by the text being wrapped.
            // For example, wrapping a selection with the section entry puts the selection between
            // @section( ) and @endsection, with the first stop at the section argument. Both
            // snippets are parsed here, once per entry, when the static catalog is built rather
            // than on each request.
            this.SurroundWithSnippet = Renvilia.Text.Snippets.SnippetDefinition.FromTexMate(surroundWith);
            // Stored as given. The catalog decides which directives count as conditional; nothing
            // here derives it from the name.
            this.IsIfDirective = isIfDirective;
        }
    }

    public static class KnownBladeKeywords
    {
        /// <summary>
        /// Returns the backing array itself, typed as a read-only list. No copy is made per call,
        /// and the order matches the array.
        /// </summary>
        public static IReadOnlyList<BladeKeywordMeta> Keywords => s_keywords;

        /// <summary>
        /// Names are stored without the @ prefix; the snippet texts write it themselves. An opening
        /// directive is usually followed by its closing form (section then endsection, if then
        /// endif). Only some entries carry snippets; the rest provide just a name and an address.
        /// Adding a directive means appending an entry here and, for Summary to return text, adding
        /// a resource string with the same name to BladeKeywords. Listing a name twice would put
        /// both entries in the list.
        /// </summary>
        static readonly BladeKeywordMeta[] s_keywords = new BladeKeywordMeta[] {
            new BladeKeywordMeta("section", "https://laravel.com/docs/5.6/blade#defining-a-layout", snippet:"@section($1)\n$0\n@endsection", surroundWith: "@section($1)\n$TM_SELECTED_TEXT$0\n@endsection"),
            new BladeKeywordMeta("endsection", "https://laravel.com/docs/5.6/blade#defining-a-layout"),
            new BladeKeywordMeta("yield", "https://laravel.com/docs/5.6/blade#defining-a-layout"),
            new BladeKeywordMeta("extends", "https://laravel.com/docs/5.6/blade#extending-a-layout"),
            new BladeKeywordMeta("show", "https://laravel.com/docs/5.6/blade#extending-a-layout"),
            new BladeKeywordMeta("parent", "https://laravel.com/docs/5.6/blade#extending-a-layout"),
            new BladeKeywordMeta("component", "https://laravel.com/docs/5.6/blade#components-and-slots", snippet:"@component($1)\n$0\n@endcomponent", surroundWith: "@component($1)\n$TM_SELECTED_TEXT$0\n@endcomponent"),
            new BladeKeywordMeta("endcomponent", "https://laravel.com/docs/5.6/blade#components-and-slots"),
            new BladeKeywordMeta("slot", "https://laravel.com/docs/5.6/blade#components-and-slots"),
            new BladeKeywordMeta("endslot", "https://laravel.com/docs/5.6/blade#components-and-slots"),
            new BladeKeywordMeta("json", "https://laravel.com/docs/5.6/blade#displaying-data", snippet:"@json($0)"),
            new BladeKeywordMeta("js", "https://github.com/laravel/framework/discussions/46609", snippet:"@js($0)"),
            new BladeKeywordMeta("if", "https://laravel.com/docs/5.6/blade#if-statements", snippet:"@if ($1)\n$0\n@endif", surroundWith: "@if ($1)\n$TM_SELECTED_TEXT$0\n@endif", isIfDirective: true),
            new BladeKeywordMeta("elseif", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("else", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("endif", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("unless", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("endunless", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("isset", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("endisset", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("empty", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("endempty", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("auth", "https://laravel.com/docs/5.6/blade#if-statements", isIfDirective: true),
            new BladeKeywordMeta("endauth", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("guest", "https://laravel.com/docs/5.6/blade#if-statements", isIfDirective: true),
            new BladeKeywordMeta("endguest", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("hasSection", "https://laravel.com/docs/5.6/blade#if-statements"),
            new BladeKeywordMeta("switch", "https://laravel.com/docs/5.6/blade#switch-statements"),
            new BladeKeywordMeta("case", "https://laravel.com/docs/5.6/blade#switch-statements"),
            new BladeKeywordMeta("default", "https://laravel.com/docs/5.6/blade#switch-statements"),
            new BladeKeywordMeta("endswitch", "https://laravel.com/docs/5.6/blade#switch-statements"),
            new BladeKeywordMeta("for", "https://laravel.com/docs/5.6/blade#loops", snippet:"@for ($1)\n$0\n@endfor", surroundWith: "@for ($1;$2;$3)\n$TM_SELECTED_TEXT\n@endfor"),
            new BladeKeywordMeta("endfor", "https://laravel.com/docs/5.6/blade#loops"),
            new BladeKeywordMeta("foreach", "https://laravel.com/docs/5.6/blade#loops", snippet:"@foreach ($1 as $2)\n$0\n@endforeach", surroundWith: "@foreach ($1 as $2)\n$TM_SELECTED_TEXT\n@endforeach"),
            new BladeKeywordMeta("endforeach", "https://laravel.com/docs/5.6/blade#loops"),
            new BladeKeywordMeta("while", "https://laravel.com/docs/5.6/blade#loops", snippet:"@while ($1)\n$0\n@endwhile", surroundWith: "@while ($1)\n$TM_SELECTED_TEXT\n@endwhile"),
            new BladeKeywordMeta("endwhile", "https://laravel.com/docs/5.6/blade#loops"),
            new BladeKeywordMeta("forelse", "https://laravel.com/docs/5.6/blade#loops"),
            new BladeKeywordMeta("endforelse", "https://laravel.com/docs/5.6/blade#loops"),
            new BladeKeywordMeta("continue", "https://laravel.com/docs/5.6/blade#loops"),
            new BladeKeywordMeta("can", "https://laravel.com/docs/"),
            new BladeKeywordMeta("endcan", "https://laravel.com/docs/"),
            new BladeKeywordMeta("break", "https://laravel.com/docs/5.6/blade#loops"),
            new BladeKeywordMeta("php", "https://laravel.com/docs/5.6/blade#php", snippet:"@php\n$0\n@endphp", surroundWith: "@php\n$TM_SELECTED_TEXT\n@endphp"),
            new BladeKeywordMeta("endphp", "https://laravel.com/docs/5.6/blade#php"),
            new BladeKeywordMeta("include", "https://laravel.com/docs/5.6/blade#including-sub-views"),
            new BladeKeywordMeta("includeIf", "https://laravel.com/docs/5.6/blade#including-sub-views"),
            new BladeKeywordMeta("includeWhen", "https://laravel.com/docs/5.6/blade#including-sub-views"),
            new BladeKeywordMeta("includeFirst", "https://laravel.com/docs/5.6/blade#including-sub-views"),
            new BladeKeywordMeta("each", "https://laravel.com/docs/5.6/blade#rendering-views-for-collections"),
            new BladeKeywordMeta("stack", "https://laravel.com/docs/5.6/blade#stacks"),
            new BladeKeywordMeta("push", "https://laravel.com/docs/5.6/blade#stacks"),
            new BladeKeywordMeta("endpush", "https://laravel.com/docs/5.6/blade#stacks"),
            new BladeKeywordMeta("prepend", "https://laravel.com/docs/5.6/blade#stacks"),
            new BladeKeywordMeta("endprepend", "https://laravel.com/docs/5.6/blade#stacks"),
            new BladeKeywordMeta("inject", "https://laravel.com/docs/5.6/blade#rendering-views-for-collections"),
            new BladeKeywordMeta("verbatim", "https://laravel.com/docs/5.6/blade#blade-and-javascript-frameworks"),
            new BladeKeywordMeta("endverbatim", "https://laravel.com/docs/5.6/blade#blade-and-javascript-frameworks"),
            new BladeKeywordMeta("use", "https://laravel.com/docs/11.x/blade#raw-php", snippet:"@use('$0')"),
            new BladeKeywordMeta("livewire", "https://livewire.laravel.com/"), // https://livewire.laravel.com/docs/installation#optional-step-1-set-up-custom-blade-directives
            new BladeKeywordMeta("lang", "https://laravel.com/docs/localization"),
            new BladeKeywordMeta("props", "https://laravel.com/docs/blade#data-properties-attributes"),
            new BladeKeywordMeta("aware", "https://laravel.com/docs/blade#accessing-parent-data"),
            new BladeKeywordMeta("session", "https://laravel-news.com/laravel-10-38-0", snippet:"@session($0)\n@endsession", isIfDirective: true),
            new BladeKeywordMeta("endsession", "https://laravel-news.com/laravel-10-38-0"),
            new BladeKeywordMeta("error", "https://laravel.com/docs/11.x/validation#the-at-error-directive", snippet:"@error($0)\n@enderror", isIfDirective: true),
            new BladeKeywordMeta("enderror", "https://laravel.com/docs/11.x/validation#the-at-error-directive"),
        };
    }
}
