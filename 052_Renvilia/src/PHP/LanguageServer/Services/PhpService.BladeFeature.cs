/*
 * Supplies completion items and hover or definition data for caret positions in the HTML part of
 * Blade files. Both public entry points first map the client position to a buffer offset with
 * IsInBladeHtml. They then test for an @directive just before the caret, and otherwise tokenize
 * the HTML to find the enclosing tag, attribute and token. The token category picks the branch: x-
 * and livewire: component tags, component attributes, or wire: attribute values. Directive and
 * component metadata are gathered from the project's providers, and the source unit returned by
 * IsInBladeHtml must stay alive while spans sliced from its snapshot are in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Renvilia.Html.SimpleHtmlScaner;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Blade;
using Renvilia.PHP.Blade.Keywords;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Text;
using Renvilia.Text;
using Renvilia.Text.Snapshot;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Services
{
    internal sealed class BladeFeature
    {
        /// <summary>
        /// Fallback snippet list for attribute completion. It is offered only when no component
        /// attribute matched and HasLivewire finds the Livewire component class in the project.
        /// </summary>
        static readonly string[] s_wire_attributes =
        [
            "wire:click",
            "wire:submit",
            "wire:model",
            "wire:loading",
            "wire:navigate",
            "wire:current",
            "wire:dirty",
            "wire:confirm",
            "wire:transition",
            "wire:init",
            "wire:poll",
            "wire:offline",
            "wire:ignore",
            "wire:replace",
            "wire:stream",
        ];

        /// <returns>Returns true if there is a Livewire Component class in the project.</returns>
        private static bool HasLivewire(IProject project)
        {
            // A null project yields false before Tables is touched, so callers may pass
            // file.Project unchecked.
            return project != null && ((ITables)project.Tables).GetClass(LaravelFrameworkExtensions.s_Livewire_Component) != null;
        }

        /// <summary>
        /// Checks whether the position is located inside raw HTML section in a Blade file (off the secondary projection buffer).
        /// </summary>
        /// <param name="file">A file or null when the projection file is not linked with a file.</param>
        /// <param name="position">Original client-side position.</param>
        /// <param name="unit">The pinned source unit; caller MUST keep it alive until any <see cref="TextMapping"/> derived from it is no longer used.</param>
        /// <param name="secondaryOffset">Computed offset in the secondary buffer. -1 when false.</param>
        /// <returns>Returns false when the secondary offset is -1.</returns>
        private static bool IsInBladeHtml(IFileInfo file, Position position, out PhpSourceUnit unit, out int secondaryOffset)
        {
            // The short-circuit order matters: unit is assigned by TryGetSourceUnit before
            // unit.Code is read, and non-Blade files or files without code fall through to the
            // reset below.
            if (file != null && file.FileName.IsBladeFile() && file.TryGetSourceUnit(out unit) && unit.Code != null)
            {
                // The position counts as Blade HTML when the mapping says it is not in the
                // secondary snapshot. The offset that call produced is handed back to the caller.
                if (!unit.TextMapping.IsInSecondarySnapshot(position, out secondaryOffset, out _))
                {
                    return true;
                }
            }

            // Every false path resets both outputs, so callers never see a stale unit or offset.
            secondaryOffset = -1;
            unit = null;
            return false;
        }

        /// <summary>
        /// Attempts to find a tag within which the given <paramref name="offset"/> lies.
        /// </summary>
        /// <param name="unit">The pinned source unit; keeps any slice of the snapshot's rope alive while the slice is used.</param>
        /// <param name="offset">Offset within the secondary buffer.</param>
        /// <param name="tagname">The full tag name or prefix https://html.spec.whatwg.org/#start-tag-open-state. Null when an open angle bracket is missing.</param>
        /// <param name="attrname">The full attribute name including the dots (directives). Empty when the attribute is not present or recognized.</param>
        /// <param name="token">The token containing <paramref name="offset"/>.</param>
        /// <param name="curtoken">Raw text of the current token.</param>
        private static bool TryResolveInTagToken(PhpSourceUnit unit, int offset, out string tagname, out string attrname, out HtmlToken token, out string curtoken)
        {
            // A default token means nothing matched yet; the return value and the tag or attribute
            // branch below test for this.
            token = default;
            curtoken = null;

            var attrSlice = ReadOnlySpan<char>.Empty;
            var tagSlice = ReadOnlySpan<char>.Empty;

            // Token spans from the projection are used as indexes into the source snapshot text,
            // so slices below read the raw characters of each token.
            var snapBuffer = unit.Code.SourceSnapshot.GetTextAsSpan();
            foreach (var x in BladeProjectionUtils.TokenizeHtmlInProjection(unit.Code.Projection))
            {
                switch (x.Category)
                {
                    // A tag name starts a fresh attribute context, so an attribute seen on an
                    // earlier tag cannot leak into this one.
                    case HtmlTokenCategory.TagName:
                        tagSlice = snapBuffer.Slice(x.Span);
                        attrSlice = default;
                        break;
                    // A bare open bracket clears both slices until its name arrives. For a lone
                    // "<" the tag name stays null.
                    case HtmlTokenCategory.OpenTag:
                        tagSlice = default;
                        attrSlice = default;
                        break;
                    case HtmlTokenCategory.AttributeName:
                        attrSlice = snapBuffer.Slice(x.Span);
                        break;
                }

                // A token qualifies when it contains the offset or ends exactly at it, so a caret
                // right after "x-al" still resolves to that tag name. Whitespace, comments and
                // doctype never become the current token.
                if (x.Category is not HtmlTokenCategory.WhiteSpace
                    and not HtmlTokenCategory.Comment
                    and not HtmlTokenCategory.DoctypePreamble
                    && (x.Span.Contains(offset) || x.Span.End == offset))
                {
                    // When one token ends and the next starts at the caret, an already recorded
                    // tag or attribute name wins and the scan stops. Typing at the end of a name
                    // keeps that name as the target.
                    if (x.Span.Start == offset && token.Category is HtmlTokenCategory.AttributeName or HtmlTokenCategory.TagName)
                    {
                        break;
                    }

                    token = x;
                    curtoken = snapBuffer.Slice(x.Span).ToString();
                }

                // Tokens come in document order, so once a token reaches past the offset no later
                // token can contain it. A token ending exactly at the offset lets the loop look at
                // one more.
                if (offset < x.Span.End)
                {
                    break;
                }
            }

            // Null when no tag name was seen since the last open bracket; attrname is an empty
            // string rather than null when no attribute was seen.
            tagname = tagSlice.IsEmpty ? null : tagSlice.ToString();
            attrname = attrSlice.ToString();

            // True only when some token was recorded, judged by its category differing from the
            // default value.
            return token.Category != default;
        }

        public bool TryResolveCompletion(PhpCompletionContext comp, IFileInfo file, CompletionParams clangmsg)
        {
            if (IsInBladeHtml(file, clangmsg.Position, out var unit, out var secondaryOffset))
            {
                var snapSlice = unit.Code.SourceSnapshot.GetTextAsSpan();
                // The keyword scan is bounded to end at the caret, so completion replaces only the
                // typed part. For "@for|each" the span covers "for", not "foreach".
                var leftContext = Span.FromBounds(0, secondaryOffset);

                // @<keyword>
                if (IsAfterBladeKeyword(snapSlice, leftContext, secondaryOffset, out var keywordSpan))
                {
                    // The keyword span starts after '@', so the inserted text replaces only the
                    // name and the typed '@' stays in place.
                    comp.ResolveBladeCompletionItems(file, unit, keywordSpan, ResolveBladeKeywords(file));
                    return true;
                }

                // Every tag branch below needs the tag name; a position outside any named tag
                // falls through to return false.
                if (TryResolveInTagToken(unit, secondaryOffset, out var tagname, out var attr, out var token, out var curtoken) &&
                    tagname is not null)
                {
                    if (token.Category == HtmlTokenCategory.TagName || token.Category == HtmlTokenCategory.OpenTag)
                    {
                        // For a tag name the range runs from its start to the caret, capped at its
                        // end, so text after the caret is kept. For a bare "<" it is an empty span
                        // just after the bracket, where the new name is inserted.
                        var range = token.Category == HtmlTokenCategory.TagName
                            ? Span.FromBounds(token.Span.Start, Math.Min(token.Span.End, secondaryOffset))
                            : new Span(token.Span.End, 0);

                        IEnumerable<CompletionItem> candidates = null;

                        // The prefix test runs both ways. "x-al" starts with "x-", and a partly
                        // typed "x" is itself a prefix of "x-", so component tags are already
                        // offered after one letter.
                        if (tagname.StartsWith("x-", StringComparison.OrdinalIgnoreCase) ||
                            "x-".StartsWith(tagname, StringComparison.OrdinalIgnoreCase))
                        {
                            candidates = candidates.ConcatSafe(ResolveBladeComponentTags(file));
                        }
                        if (tagname.StartsWith("livewire:", StringComparison.OrdinalIgnoreCase) ||
                            "livewire:".StartsWith(tagname, StringComparison.OrdinalIgnoreCase))
                        {
                            candidates = candidates.ConcatSafe(ResolveLivewireTags(file));
                        }

                        // With no candidates from either source the method falls through to the
                        // final return false.
                        if (!candidates.IsEmptyForSure())
                        {
                            comp.ResolveBladeCompletionItems(file, unit, range, candidates);
                            return true;
                        }
                    }
                    else if (token.Category == HtmlTokenCategory.AttributeName || token.Category == HtmlTokenCategory.InTagText)
                    {
                        // Inside a tag but between attributes the edit is an empty insertion at
                        // the caret. On an attribute name the whole name token is replaced.
                        var range = token.Category == HtmlTokenCategory.InTagText
                            ? new Span(secondaryOffset, 0)
                            : token.Span;

                        // Each component attribute yields two items, a plain and a colon-bound
                        // form. An attribute "title" gives "title" and ":title".
                        var candidates = ResolveAttributes(file, tagname)
                            .SelectMany(
                                item =>
                                {
                                    return new[]
                                    {
                                        CreateAttributeCompletionItem(item.Name, item),
                                        CreateAttributeCompletionItem(":" + item.Name, item),
                                    };
                                });
                        // A leading colon in the typed text shows the user is writing a bound
                        // attribute, so plain forms are dropped.
                        if (!string.IsNullOrEmpty(curtoken) && curtoken[0] == ':')
                        {
                            // allow only :attr
                            candidates = candidates.Where(item => item.Label[0] == ':');
                        }

                        comp.ResolveBladeCompletionItems(file, unit, range, candidates);

                        // Count reflects what ResolveBladeCompletionItems added. Only when nothing
                        // was added does the Livewire fallback run.
                        if (comp.Count != 0)
                        {
                            return true;
                        }

                        // The wire: snippets are added on the same range and the method returns
                        // true even if they add nothing.
                        if (HasLivewire(file.Project))
                        {
                            // offer Livewire attributes
                            comp.ResolveBladeCompletionItems(file, unit, range, s_wire_attributes.Select(
                                (name) =>
                                {
                                    return new CompletionItem()
                                    {
                                        Label = name,
                                        Kind = CompletionItemKind.Snippet,
                                    };
                                }));
                            return true;
                        }
                    }
                    else if (token.Category == HtmlTokenCategory.AttributeValue)
                    {
                        // attr is the attribute name recorded before this value token, for example
                        // "wire:click". Only wire: attributes with known value kinds produce items
                        // here.
                        if (CollectWireAttributeValues(file, attr, out var rawcomps, out var nodesKind))
                        {
                            // wire:click(method), wire:model(props)
                            var range = token.Span;
                            comp.ResolveBladeCompletionItems(file, unit, range, rawcomps.Select(
                                (x) =>
                                {
                                    // FilterText and the edit both carry the name in double
                                    // quotes. The edit replaces the whole value token, quotes
                                    // included, so the quoted text the user typed matches and is
                                    // rewritten as one value.
                                    return new CompletionItem()
                                    {
                                        Label = x.Name,
                                        FilterText = $"\"{x.Name}\"",
                                        Kind = nodesKind,
                                        LabelDetails = nodesKind switch
                                        {
                                            CompletionItemKind.Function => new CompletionItemLabelDetails($"function {x.Name}()"),
                                            CompletionItemKind.Field => new CompletionItemLabelDetails($"var ${x.Name}"),
                                            _ => default
                                        },
                                        InsertTextFormat = InsertTextFormat.PlainText,
                                        TextEdit = new TextEdit(token.Span.ToRange(unit.Code.SourceSnapshot), $"\"{x.Name}\""),
                                    };
                                }));
                            // Returns whether any value item was actually added, so an empty
                            // result lets another feature handle the request.
                            return comp.Count != 0;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to resolve Blade object at the position and returns LSP Definition data.
        /// </summary>
        /// <param name="file">File associated with the position.</param>
        /// <param name="position">Client-location.</param>
        /// <param name="rangeResp">Range in client coordinates.</param>
        /// <param name="contentsResp">MarkedString of the object displayed on hover.</param>
        /// <param name="summary">Markdown string providing object Summary.</param>
        /// <returns>true when the range, contents and summary were correctly resolved.</returns>
        public bool TryResolveDefinition(IFileInfo file, Position position, out Range rangeResp, out object contentsResp, out string summary, out IReadOnlyList<Location> locations)
        {
            // All outputs are cleared first because every failure path simply returns false.
            contentsResp = null;
            summary = null;
            locations = null;
            rangeResp = default;

            if (IsInBladeHtml(file, position, out var unit, out var secondaryOffset))
            {
                var snapshot = unit.Code.SourceSnapshot;
                var snapSlice = snapshot.GetTextAsSpan();
                // Unlike completion, the keyword scan may run past the caret to the end of the
                // buffer. Hovering in the middle of "@foreach" therefore resolves the full name.
                var leftContext = Span.FromBounds(0, snapSlice.Length);

                // @<keyword>
                if (IsAfterBladeKeyword(snapSlice, leftContext, secondaryOffset, out var keywordSpan))
                {
                    var keywordName = snapSlice.Slice(keywordSpan).ToString();
                    // Directives from all providers are searched by name, ignoring case, and the
                    // first match wins.
                    var keywords = file.Project
                        .Collect((IBladeDirectivesProvider r) => r.Directives)
                        .FirstOrDefault(meta => string.Equals(meta.Name, keywordName, StringComparison.OrdinalIgnoreCase));

                    if (!keywords.IsDefault)
                    {
                        // The range covers the name without '@', while the hover text shows it
                        // with '@' in backticks.
                        rangeResp = keywordSpan.ToRange(snapshot);
                        contentsResp = "`@" + keywords.Name + "`";
                        summary = keywords.Summary;
                        return true;
                    }
                }
                else if (TryResolveInTagToken(unit, secondaryOffset, out var tagname, out var attr, out var token, out var curtoken))
                {
                    if (token.Category == HtmlTokenCategory.TagName && tagname is not null)
                    {
                        IEnumerable<BladeComponentMeta> provider = null;
                        ReadOnlySpan<char> componentName = default;
                        // The prefix is stripped from the full tag name. A tag "x-user-card" looks
                        // up components whose kebab or original id equals "user-card".
                        if (tagname.StartsWith("x-", StringComparison.OrdinalIgnoreCase))
                        {
                            componentName = tagname.AsSpan("x-".Length);
                            provider = file.Project.Collect((IBladeComponentsProvider provider) => provider.Components);
                        }
                        else if (tagname.StartsWith("livewire:", StringComparison.OrdinalIgnoreCase))
                        {
                            componentName = tagname.AsSpan("livewire:".Length);
                            provider = file.Project.Collect((IBladeComponentsProvider provider) => provider.LivewireViews);
                        }

                        // Any tag with one of the two prefixes returns true from this block, even
                        // when no component matches and the location list stays empty.
                        if (provider is not null)
                        {
                            var locs = new System.Collections.Generic.List<Location>(); locations = locs;
                            var componentNameSpan = componentName;
                            IEnumerable<BladeComponentMeta.CompletionItem> props = null;

                            rangeResp = token.Span.ToRange(snapshot);
                            locations = locs;

                            // Every matching component adds a location. The first non-empty
                            // attribute list and the first non-null summary are kept, and the
                            // displayed name comes from the last match's raw name.
                            foreach (var component in provider)
                            {
                                if (componentName.Equals(component.KebabCaseId, StringComparison.InvariantCultureIgnoreCase) ||
                                    componentName.Equals(component.OriginalCaseId, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    componentNameSpan = component.RawName.AsSpan();
                                    props = props.IsEmptyForSure() ? component.GetAttributes() : props;
                                    summary ??= component.LazySummary?.Value;
                                    locs.Add(new Location()
                                    {
                                        Uri = PathUtils2.ToUri(component.FilePath),
                                        Range = component.FilePosition.IsValid ? new(component.FilePosition, 0) : default
                                    });
                                }
                            }

                            // Without a match this shows the id as typed after the prefix, since
                            // componentNameSpan still holds it.
                            contentsResp = $"(component) `{componentNameSpan}`";
                            if (!props.IsEmptyForSure())
                            {
                                // params
                                if (!string.IsNullOrEmpty(summary))
                                {
                                    // A blank line separates the component summary from the
                                    // parameter list; an empty summary gets no leading gap.
                                    summary += "\n\n";
                                }

                                foreach (var prop in props)
                                {
                                    if (prop.Name is not null)
                                    {
                                        // Each named parameter becomes one markdown bullet, with
                                        // its summary appended after a colon when present.
                                        var param = $"- _param_ _`{prop.Name}`_";
                                        if (prop.Summary is not null)
                                        {
                                            param += ": " + prop.Summary;
                                        }

                                        summary += "\n" + param;
                                    }
                                }
                            }

                            return true;
                        }
                    }
                    else if (token.Category == HtmlTokenCategory.AttributeName && tagname is not null)
                    {
                        var attrProps = ResolveAttributes(file, tagname);

                        if (!attrProps.IsEmptyForSure())
                        {
                            // Surrounding whitespace and a leading colon are removed, so ":title"
                            // on the tag matches the attribute "title".
                            var attrNameSpan = curtoken.AsSpan().Trim().TrimStart(':');

                            foreach (var item in attrProps)
                            {
                                if (item.Name is not null && attrNameSpan.Equals(item.Name.AsSpan(), StringComparison.InvariantCultureIgnoreCase))
                                {
                                    rangeResp = token.Span.ToRange(snapshot);
                                    // Only the first attribute whose name matches, ignoring case,
                                    // is reported.
                                    contentsResp = "(attribute) $" + item.Name;
                                    summary = item.Summary;
                                    return true;
                                }
                            }
                        }
                    }
                    else if (token.Category == HtmlTokenCategory.AttributeValue)
                    {
                        if (CollectWireAttributeValues(file, attr, out var attrProps, out var kind))
                        {
                            var hasResolvedCompletion = false;
                            // Quotes and spaces are trimmed and any call arguments cut off, so
                            // "save(1)" looks up "save". A value starting with '(' is left whole
                            // because the index must be above zero.
                            var attrNameSpan = curtoken.AsSpan().Trim('"').Trim('\'').Trim();
                            var openParenIndex = attrNameSpan.IndexOf('(');
                            if (openParenIndex > 0)
                            {
                                attrNameSpan = attrNameSpan.Slice(0, openParenIndex);
                            }

                            // Every matching item marks success and resets the same range. Hover
                            // text and summary keep the first non-null values found.
                            foreach (var item in attrProps)
                            {
                                if (attrNameSpan.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    hasResolvedCompletion = true;

                                    rangeResp = token.Span.ToRange(snapshot);
                                    // The hover text is a PHP-style signature, function or
                                    // property by kind, inside a MarkedString for the "phpx"
                                    // language.
                                    contentsResp ??= new MarkedString("phpx", kind switch
                                    {
                                        CompletionItemKind.Function => $"function {item.Name}()",
                                        CompletionItemKind.Field => $"var ${item.Name}",
                                        _ => null
                                    });
                                    summary ??= item.Summary;
                                }
                            }

                            return hasResolvedCompletion;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to collect attributes marked with HTML attribute `wire:whatever` as a component URI.
        /// </summary>
        /// <param name="file">File that contains the span.</param>
        /// <param name="name">Attribute name.</param>
        /// <param name="items">Candidate attribute names.</param>
        /// <param name="kind">Kind of completion items to correctly render the highlight.</param>
        /// <returns>false when no candidate <paramref name="items"/> were resolved.</returns>
        private static bool CollectWireAttributeValues(IFileInfo file, string name, out IEnumerable<BladeComponentMeta.CompletionItem> items, out CompletionItemKind kind)
        {
            items = null;
            kind = default;

            // Names without the "wire:" prefix return false at once with empty outputs.
            if (!name.StartsWith("wire:", StringComparison.Ordinal))
            {
                return false;
            }

            // Matches the exact directive or the directive followed by a '.' modifier.
            // "wire:model.live" matches "wire:model", while "wire:modelx" does not.
            static bool Is(string m, string n)
            {
                return m.StartsWith(n, StringComparison.Ordinal) && (m.Length == n.Length || m[n.Length] == '.');
            }

            if (Is(name, "wire:model"))
            {
                // Finds the component registered for the current file, then collects attributes
                // from other entries that share its id. Those attribute names are offered as field
                // items.
                if (TryFindComponentByFilePath(file.Project, out var allcomps, file.FileName, out var comp))
                {
                    kind = CompletionItemKind.Field;
                    items = SelectOtherComponentsWithTheSameId(allcomps, comp).SelectMany(component => component.GetAttributes());
                }
            }
            else if (Is(name, "wire:click") || Is(name, "wire:submit") || Is(name, "wire:init") || Is(name, "wire:keydown") || Is(name, "wire:keyup") || Is(name, "wire:mouseenter") || Is(name, "wire:poll"))
            {
                // Event-style directives offer the actions of same-id entries. Entries without
                // lazy actions contribute nothing.
                if (TryFindComponentByFilePath(file.Project, out var allcomps, file.FileName, out var comp))
                {
                    kind = CompletionItemKind.Function;
                    items = SelectOtherComponentsWithTheSameId(allcomps, comp).SelectMany(component => component.LazyActions?.Value?.Select(BladeComponentMeta.CompletionItem.FromNode) ?? Enumerable.Empty<BladeComponentMeta.CompletionItem>());
                }
            }

            // Items stays null when no branch matched or no component was found for the file, and
            // the result is then false.
            return !items.IsEmptyForSure();
        }

        /// <param name="leftContext">Preceeding text of <paramref name="offset"/>.</param>
        /// <param name="keywordVisibleRange">Bounary for walking the keyword text string.</param>
        /// <param name="offset">Caret offset. May be beyond the end of the buffer.</param>
        /// <param name="keywordSpan">Whole keyword and its symbols marking it as a directive. {@foreach, @}.</param>
        private static bool IsAfterBladeKeyword(ReadOnlySpan<char> leftContext, Span keywordVisibleRange, int offset, out Span keywordSpan)
        {
            keywordSpan = Span.Invalid;

            // Walks backward from just before the caret over letters only, stopping at the start
            // bound. A non-letter before any '@' means the caret is not on a directive.
            for (int i = Math.Min(leftContext.Length, offset) - 1; i >= keywordVisibleRange.Start; i--)
            {
                var ch = leftContext[i];
                if (ch == '@')
                {
                    // A doubled "@@" is treated as not a directive, so "@@if" returns false.
                    if (i > 0 && leftContext[i - 1] == '@')
                    {
                        return false;
                    }

                    // Extends the end forward over letters, but never past the visible range end
                    // or the buffer. Completion passes the caret as that end, so no extension
                    // happens there.
                    while (offset < keywordVisibleRange.End && offset < leftContext.Length && char.IsLetter(leftContext[offset]))
                    {
                        offset++;
                    }

                    // For "x @if" with the caret at 5, '@' is found at 2 and the span is 3..5,
                    // covering "if". A caret right after a lone '@' gives an empty span.
                    keywordSpan = Span.FromBounds(i + 1, Math.Min(offset, leftContext.Length));
                    return true;
                }

                if (!char.IsLetter(ch))
                {
                    break;
                }
            }

            return false;
        }

        private static bool TryFindComponentByFilePath(IProject project, out IEnumerable<BladeComponentMeta> comps, string filePath, out BladeComponentMeta meta)
        {
            // Regular components are searched first, then Livewire views. comps is left holding
            // the collection where the match was found, or the Livewire views when neither
            // matched.
            comps = project.Collect((IBladeComponentsProvider provider) => provider.Components);
            if (TryFindComponentByFilePath(comps, filePath, out meta))
            {
                return true;
            }

            comps = project.Collect((IBladeComponentsProvider provider) => provider.LivewireViews);

            return TryFindComponentByFilePath(comps, filePath, out meta);
        }

        private static bool TryFindComponentByFilePath(IEnumerable<BladeComponentMeta> comps, string filePath, out BladeComponentMeta meta)
        {
            // Paths are compared ignoring case. The lookup counts as found only when the returned
            // entry has a non-null file path.
            meta = comps.FirstOrDefault(meta => filePath.Equals(meta.FilePath, StringComparison.InvariantCultureIgnoreCase));
            return meta.FilePath != null;
        }

        internal static IEnumerable<BladeComponentMeta> SelectOtherComponentsWithTheSameId(IProject project, string filePath)
        {
            // Returns the shared empty array when no component is registered for the path.
            return TryFindComponentByFilePath(project, out var comps, filePath, out var meta) ? SelectOtherComponentsWithTheSameId(comps, meta) : BladeComponentMeta.EmptyArray;
        }

        private static IEnumerable<BladeComponentMeta> SelectOtherComponentsWithTheSameId(IEnumerable<BladeComponentMeta> comps, BladeComponentMeta self)
        {
            // Keeps entries that have a path other than self's path, compared with ordinal
            // equality, and share either the kebab or the original-case id with self. Self is
            // thereby left out.
            return comps.Where(x => x.FilePath != null && x.FilePath != self.FilePath && (x.KebabCaseId == self.KebabCaseId || x.OriginalCaseId == self.OriginalCaseId));
        }

        private static IEnumerable<CompletionItem> ResolveBladeKeywords(IFileInfo file)
        {
            // Duplicate directive names from several providers are collapsed, keeping the first.
            // The label shows '@', but filtering and insertion use the bare name because the '@'
            // lies outside the replaced span.
            return file.Project.Collect((IBladeDirectivesProvider f) => f.Directives).DistinctBy(meta => meta.Name).Select(
                k => new CompletionItem()
                {
                    Label = "@" + k.Name,
                    LabelDetails = k.GetLabelDetails(),
                    FilterText = k.Name,
                    Kind = k.Snippet.IsEmpty ? CompletionItemKind.Function : CompletionItemKind.Snippet,
                    InsertTextFormat = k.Snippet.IsEmpty ? InsertTextFormat.PlainText : InsertTextFormat.Snippet,
                    TextEditText = k.Snippet.IsEmpty ? k.Name : k.Snippet.GetTexMateSnippet().TrimStart('@'),
                    Documentation = MarkupContent.CreateText(k.Summary)
                });
        }

        private static IEnumerable<CompletionItem> ResolveBladeComponentTags(IFileInfo file)
        {
            // In this iterator the pooled set lives until enumeration ends or the enumerator is
            // disposed. Each enumeration gets its own set.
            using var scope = HashSetPool<string>.Scoped(out var names);
            foreach (var component in file.Project.Collect((IBladeComponentsProvider f) => f.Components))
            {
                var tagname = "x-" + component.KebabCaseId;
                // Several components can share a kebab id; only the first yields a tag.
                if (!names.Add(tagname))
                {
                    continue;
                }

                yield return CreateCompletionItem(component, tagname);
            }
        }

        private static IEnumerable<CompletionItem> ResolveLivewireTags(IFileInfo file)
        {
            using var scope = HashSetPool<string>.Scoped(out var names);
            foreach (var component in file.Project.Collect((IBladeComponentsProvider f) => f.LivewireViews))
            {
                // Same dedupe as component tags, but over Livewire views with the "livewire:"
                // prefix.
                var tagname = "livewire:" + component.KebabCaseId;
                if (!names.Add(tagname))
                {
                    continue;
                }

                yield return CreateCompletionItem(component, tagname);
            }
        }

        private static IEnumerable<BladeComponentMeta.CompletionItem> ResolveAttributes(IFileInfo file, string tagname)
        {
            // Tags without either prefix leave provider null, so the iterator yields nothing.
            var isComponent = tagname.StartsWith("x-", StringComparison.OrdinalIgnoreCase);
            var isLivewire = tagname.StartsWith("livewire:", StringComparison.OrdinalIgnoreCase);

            IEnumerable<BladeComponentMeta> provider = null;
            string tagnameNoPrefix = null;

            if (isComponent)
            {
                provider = file.Project.Collect((IBladeComponentsProvider provider) => provider.Components);
                tagnameNoPrefix = tagname.Substring("x-".Length);
            }
            else if (isLivewire)
            {
                provider = file.Project.Collect((IBladeComponentsProvider provider) => provider.LivewireViews);
                tagnameNoPrefix = tagname.Substring("livewire:".Length);
            }

            if (provider is not null)
            {
                using var scope = HashSetPool<string>.Scoped(out var names);
                foreach (var component in provider)
                {
                    // The prefix-free tag name is compared with both ids, ignoring case, matching
                    // how definitions find components.
                    if (tagnameNoPrefix.Equals(component.KebabCaseId, StringComparison.InvariantCultureIgnoreCase) ||
                        tagnameNoPrefix.Equals(component.OriginalCaseId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var item in component.GetAttributes())
                        {
                            // Unnamed attributes are skipped, and a name already yielded by an
                            // earlier matching component is not repeated.
                            if (item.Name is not null && names.Add(item.Name))
                            {
                                yield return item;
                            }
                        }
                    }
                }
            }
        }

        private static CompletionItem CreateCompletionItem(BladeComponentMeta component, string tagname)
        {
            // Tag items insert plain text. The component's summary, when present, is shown as
            // label detail.
            return new()
            {
                Label = tagname,
                LabelDetails = new(component.LazySummary?.Value),
                Kind = CompletionItemKind.Snippet,
                InsertTextFormat = InsertTextFormat.PlainText
            };
        }

        private static CompletionItem CreateAttributeCompletionItem(string attrname, BladeComponentMeta.CompletionItem item)
        {
            // The snippet places the cursor inside quotes and then after them. ":title" inserts
            // :title="$1"$0.
            return new()
            {
                Label = attrname,
                LabelDetails = new() { Description = item.Summary},
                Kind = CompletionItemKind.Snippet,
                InsertTextFormat = InsertTextFormat.Snippet,
                TextEditText = attrname + "=\"$1\"$0"
            };
        }
    }
}
