/*
 * Keeps, for one text view, the navigation bar's entries: a types list headed by a global-code
 * entry, a members list headed by an inner-content entry for the selected type, and the indices of
 * the entries containing the caret. Caret moves, buffer edits and AST changes all go through one
 * DelayAction, whose Elapsed handler queues OnUpdateMainThread on the view's idle handler. That
 * method maps the caret into the AST's text version. It then either just moves the selection or
 * rebuilds the lists from the AST, and raises TypesChanged and MembersChanged for the bar client.
 * Closing the view disposes the action and drops the handlers.
 */
using PHP.VisualStudio.Language.Ast;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text.Projection;
using Renvilia.PHP.ControlFlow;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Resources;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.DocComments;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.VisualStudio.Language.Navigation.NavigationBar
{
    internal sealed class TypesMembersList
    {
        private readonly ITextView _view;
        /// <summary>
        /// Text version of the AST the lists were built from. It is null before the first update or
        /// when the AST has no version, and it is compared by reference to choose between a
        /// selection-only update and a full rebuild.
        /// </summary>
        ITextVersion _textVersion;
        /// <summary>
        /// Coalesces update requests: immediate for caret and AST changes, delayed for buffer edits
        /// and connection.
        /// </summary>
        readonly DelayAction _action = new DelayAction();

        readonly List<PhpDropDownMember> _typesList = new List<PhpDropDownMember>();
        readonly List<PhpDropDownMember> _membersList = new List<PhpDropDownMember>();

        /// <summary>
        /// Provider of the first PHP buffer found in the view's buffer graph; null until one is
        /// connected, after which no other buffer is connected.
        /// </summary>
        AstProvider _astprovider;

        #region TextView, TextVersion

        public ITextView TextView { get { return _view; } }
        public ITextVersion TextVersion { get { return _textVersion; } }

        #endregion

        #region Types, Members

        public List<PhpDropDownMember> Types => _typesList;
        /// <summary>
        /// Index into Types; 0 is the global-code entry, chosen when the caret is inside no type.
        /// </summary>
        public int CurrentType { get; private set; }

        public List<PhpDropDownMember> Members => _membersList;
        /// <summary>
        /// Index into Members; 0 is the inner-content entry, chosen when the caret is inside no
        /// member.
        /// </summary>
        public int CurrentMember { get; private set; }

        #endregion

        #region Events

        public event System.EventHandler TypesChanged;
        public event System.EventHandler MembersChanged;

        #endregion

        public TypesMembersList(ITextView view)
        {
            this._view = view;
            // Every trigger ends in OnUpdate, which defers the real work to idle time.
            _action.Elapsed += (object sender, EventArgs args) => OnUpdate();

            view.Caret.PositionChanged += (object sender, CaretPositionChangedEventArgs args) =>
            {
                _action.InvokeNow();
            };

            view.TextBuffer.PostChanged += this.PostChanged;
            _view.BufferGraph.GraphBuffersChanged += this.BufferGraph_GraphBuffersChanged;

            // PHP buffers already in the graph are connected now; buffers added later arrive
            // through GraphBuffersChanged.
            _view.BufferGraph.GetTextBuffers(ClassifyUtils.IsPhpBuffer)
                .Foreach(ConnectBuffer);

            view.Closed += this._view_Closed;
        }

        private void _view_Closed(object sender, EventArgs e)
        {
            _action.Dispose();

            _view.Closed -= this._view_Closed;
            var tb = _view.TextBuffer;
            if (tb != null) tb.PostChanged -= this.PostChanged;
            if (_astprovider != null)
            {
                _astprovider.AstChanged -= this._astprovider_AstChanged;
                _astprovider = null;
            }

            // Clearing the events releases the bar client's handlers together with this list.
            TypesChanged = null;
            MembersChanged = null;
        }

        void PostChanged(object sender, System.EventArgs e)
        {
            // Edits only request a delayed update, while caret moves and AST changes request an
            // immediate one.
            _action.InvokeAfter(500);
        }

        private void _astprovider_AstChanged(object sender, System.EventArgs e)
        {
            _action.InvokeNow();
        }

        void ConnectBuffer(ITextBuffer buffer)
        {
            // Only the first PHP buffer gets a provider; later calls return early once
            // _astprovider is set.
            if (buffer != null && _astprovider == null && buffer.IsPhpBuffer())
            {
                _astprovider = AstProvider.GetProvider(buffer);
                _astprovider.AstChanged += this._astprovider_AstChanged;
                // Schedules a first update so the lists fill after connecting even if no caret
                // move or AST change follows.
                _action.InvokeAfter(250);
            }
        }

        private void BufferGraph_GraphBuffersChanged(object sender, GraphBuffersChangedEventArgs e)
        {
            e.AddedBuffers.Foreach(ConnectBuffer);
        }

        void FireEvent(EventHandler handler)
        {
            GuardedOperations.RaiseEvent(this, handler);
        }

        /// <summary>
        /// Finds the node from linear list which containts given position.
        /// </summary>
        static int FindInPosition(List<PhpDropDownMember> c, int from, int position)
        {
            // Linear scan from 'from' that returns the first entry whose span contains the
            // position; when none does, it returns from - 1, which with from = 1 is the leading
            // gray entry. For example, entries [global, A at 10..50, B at 60..90] give 2 for
            // position 70 and 0 for position 5.
            int to = c.Count;
            for (int i = from; i < to; i++)
            {
                if (c[i].Span.Contains(position)) return i;
            }

            return from - 1;
        }

        #region CollectTypes

        static PhpDropDownMember[] CollectTypes(GlobalCode ast)
        {
            var items = ast.GetDeclaredTypes();

            // Empty when the file declares no types, leaving only the global entry.
            if (items.Length == 0) return ArrayUtils<PhpDropDownMember>.Empty;

            var result = new PhpDropDownMember[items.Length];
            bool has_anonymous = false;

            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                // Anonymous classes have no name to show, so their slot stays null and is removed
                // below; three declarations with one anonymous give two entries.
                if (item is Renvilia.PHP.Syntax.Ast.AnonymousTypeDecl)
                {
                    has_anonymous = true;
                    continue;
                }

                result[i] = new PhpDropDownMember(
                    item.Name.Name.Value,
                    astNode: item,
                    entireSpan: item.Span,
                    image: item.ImageMoniker(),
                    DROPDOWNFONTATTR.FONTATTR_PLAIN);
            }

            // remove null items
            if (has_anonymous)
            {
                result = result.WhereNotNull().ToArraySafe();
            }

            //
            System.Array.Sort(result, (x, y) => string.Compare(x.Label, y.Label, StringComparison.OrdinalIgnoreCase));

            //
            return result;
        }
        #endregion

        #region CollectMembers

        static PhpDropDownMember[] CollectMembers(GlobalCode ast)
        {
            // Global-code members are the file's declared functions, labeled with the name plus
            // the rendered signature.
            var items = ast.GetDeclaredFunctions();

            if (items.Length == 0) return ArrayUtils<PhpDropDownMember>.Empty;

            var result = new PhpDropDownMember[items.Length];

            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                // Names in the signature are written relative to the namespace that contains the
                // function.
                var ctx = Renvilia.PHP.ControlFlow.NameUtils.GetNamingContext(item.ContainingNamespace, ast);
                var label = item.Name.Name.Value + AstUtils.ToString(item.Signature, showInitialValue: true, showPhpDocType: true, showTypeHint: true, braceOptionalArgs: false, naming: ctx, phpdoc: item.GetPHPDoc());

                result[i] = new PhpDropDownMember(
                    label,
                    astNode: item,
                    entireSpan: item.Span,
                    image: item.ImageMoniker(),
                    DROPDOWNFONTATTR.FONTATTR_PLAIN);
            }

            //
            System.Array.Sort(result, (x, y) => string.Compare(x.Label, y.Label, StringComparison.OrdinalIgnoreCase));

            //
            return result;
        }

        /// <summary>
        /// Collects the methods, fields, class constants, enum cases and properties of one type;
        /// trait uses and any other member kinds are left out.
        /// </summary>
        static List<PhpDropDownMember> CollectMembers(TypeDecl t)
        {
            var result = new List<PhpDropDownMember>();
            var ctx = Renvilia.PHP.ControlFlow.NameUtils.GetNamingContext(t);

            var members = t.Members;
            for (int i = 0; i < members.Count; i++)
            {
                var member = members[i];

                //
                var method = member as MethodDecl;
                if (method != null)
                {
                    // Methods show their signature like global functions, with the naming context
                    // taken from the type.
                    var label = method.Name.Name.Value + AstUtils.ToString(method.Signature, showInitialValue: true, showPhpDocType: true, showTypeHint: true, braceOptionalArgs: false, naming: ctx, phpdoc: method.GetPHPDoc());

                    result.Add(new PhpDropDownMember(
                        label,
                        astNode: member,
                        entireSpan: method.Span,
                        image: method.ImageMoniker(),
                        DROPDOWNFONTATTR.FONTATTR_PLAIN));

                    continue;
                }

                //
                var fields = member as FieldDeclList;
                if (fields != null)
                {
                    foreach (var item in fields.Fields)
                    {
                        // Each field of one declaration gets its own entry, but all share the
                        // declaration's span, so a caret inside a multi-field declaration selects
                        // whichever of them sorts first.
                        result.Add(new PhpDropDownMember(
                            item.Name.Value,
                            astNode: item,
                            entireSpan: fields.Span,
                            image: fields.ImageMoniker(),
                            DROPDOWNFONTATTR.FONTATTR_PLAIN));
                    }

                    continue;
                }

                //
                var constants = member as ConstDeclList;
                if (constants != null)
                {
                    foreach (ClassConstantDecl item in constants.Constants)
                    {
                        // A lone constant takes the whole declaration span, so any position in the
                        // declaration matches it; with several constants, each keeps its own span.
                        var span = (constants.Constants.Count == 1) ? constants.Span : item.Span;

                        result.Add(new PhpDropDownMember(
                            item.Name.Value,
                            astNode: item,
                            entireSpan: span,
                            image: constants.ImageMoniker(),
                            DROPDOWNFONTATTR.FONTATTR_PLAIN));
                    }

                    continue;
                }

                if (member is TraitsUse)
                {
                    continue;
                }


                if (member is EnumCaseDecl value)
                {
                    var label = value.Name.Name.Value;
                    result.Add(new PhpDropDownMember(
                        label,
                        astNode: member,
                        entireSpan: value.Span,
                        image: value.ImageMoniker(),
                        DROPDOWNFONTATTR.FONTATTR_PLAIN));

                    continue;
                }

                if (member is PropertyDecl prop)
                {
                    var label = prop.Name.Name.Value;
                    result.Add(new PhpDropDownMember(
                        label,
                        astNode: member,
                        entireSpan: prop.Span,
                        image: prop.ImageMoniker(),
                        DROPDOWNFONTATTR.FONTATTR_PLAIN));

                    continue;
                }
            }

            // Sorts through PhpDropDownMember's IComparable, the same case-insensitive order the
            // arrays above use.
            result.Sort();
            return result;
        }
        #endregion

        void SynchronizeMembers(GlobalCode ast, int position)
        {
            // Needs a rebuilt types list and a valid CurrentType, which the callers set just
            // before.
            var type = _typesList[this.CurrentType];
            _membersList.Clear();
            // Index 0 of Members is a gray entry spanning the whole selected type; for global code
            // its span is Invalid.
            _membersList.Add(new PhpDropDownMember(
                Resources.Resources.NavBarInnerContent,
                type.AstNode,
                type.Span,
                type.Image,
                DROPDOWNFONTATTR.FONTATTR_GRAY));

            IList<PhpDropDownMember> items;
            // Type index 0 is the global-code entry that SynchronizeList adds first.
            if (this.CurrentType == 0)   // global
            {
                items = CollectMembers(ast);
            }
            else
            {
                // Entries after index 0 in Types come from CollectTypes, so their nodes are type
                // declarations.
                items = CollectMembers(type.AstNode as TypeDecl);
            }

            _membersList.AddRange(items);

            //
            this.CurrentMember = FindInPosition(_membersList, 1, position);
        }

        void SynchronizeList(GlobalCode ast, int position)
        {
            // Full rebuild: both lists and both selections are recomputed from the AST, then both
            // events fire.
            _typesList.Clear();
            _typesList.Add(new PhpDropDownMember(
                Resources.Resources.NavBarGlobalCode,
                ast,
                Renvilia.PHP.Text.Span.Invalid,
                ast.ImageMoniker(),
                DROPDOWNFONTATTR.FONTATTR_GRAY));

            _typesList.AddRange(CollectTypes(ast));

            //
            this.CurrentType = FindInPosition(_typesList, 1, position);
            this.SynchronizeMembers(ast, position);

            //
            FireEvent(TypesChanged);
            FireEvent(MembersChanged);
        }

        void OnUpdate()
        {
            // Runs the update once on the view's idle handler; without the service no update
            // happens.
            IIdleHandlerService service = IdleHandlerService.GetService();

            if (service != null)
            {
                service.GetIdleForView(TextView).InvokeOnceOnIdle(OnUpdateMainThread);
            }
        }

        /// <summary>
        /// Main thread.
        /// </summary>
        void OnUpdateMainThread()
        {
            // Nothing is shown until a PHP buffer is connected, the caret maps into the view
            // buffer and an AST exists.
            if (_astprovider == null) return;

            var pos = _view.Caret.Position.Point.GetPoint(_view.TextBuffer, PositionAffinity.Predecessor);
            if (!pos.HasValue) return;

            var src = _astprovider.Ast;
            if (src == null) return;

            // The previous version is kept to tell below whether this AST is the one the lists
            // were built from.
            var oldTextVersion = _textVersion;
            _textVersion = src.GetTextVersion();

            int position;
            if (_textVersion == null)
            {
                // Without a version, the caret position in the view buffer is used as it is.
                position = pos.Value;
            }
            else
            {
                // An AST built for another buffer would give meaningless positions, so the update
                // is skipped.
                if (_textVersion.TextBuffer != _astprovider.TextBuffer) return;

                // The caret is mapped down to the PHP buffer, then tracked back from the current
                // snapshot to the AST's version so it can be compared with AST spans. For example,
                // if 5 characters were inserted ahead of a caret at 120 after parsing, the tracked
                // position is 115.
                position = _view.MapSourcePosition(pos.Value, _astprovider.TextBuffer);
                position = Utils.TrackPosition(position, _astprovider.TextBuffer.CurrentSnapshot.Version, _textVersion);
            }

            // The same AST with non-empty lists means only the selection can have changed, so the
            // lists are kept.
            if (ReferenceEquals(oldTextVersion, _textVersion) &&
                _typesList.Count > 0 && _membersList.Count > 0)
            {
                // synchronize selection
                var lastCurrentType = this.CurrentType;
                var lastCurrentMember = this.CurrentMember;

                var newCurrentType = FindInPosition(_typesList, 1, position);
                if (newCurrentType == lastCurrentType)
                {
                    // types list the same, check members:
                    var newCurrentMember = FindInPosition(_membersList, 1, position);

                    // Only MembersChanged fires, so the types combo is not refreshed.
                    if (newCurrentMember != lastCurrentMember)
                    {
                        // just select another member
                        this.CurrentMember = newCurrentMember;
                        FireEvent(MembersChanged);
                    }

                    return;
                }

                // another type selected, rebuild its members
                this.CurrentType = newCurrentType;
                // The caret moved into another type; its members are rebuilt while Types itself is
                // reused.
                SynchronizeMembers(src, position);
                FireEvent(TypesChanged);
                FireEvent(MembersChanged);
                return;
            }

            // A new AST or empty lists need the full rebuild.
            SynchronizeList(src, position);
        }
    }
}
