/*
 * Inserts generated code into a text buffer as one undoable action and can reformat the inserted
 * range. The list overload joins lines with the view's newline at the insertion point, then calls
 * the string overload, which inserts, applies and optionally formats.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Editor.Formatter;

namespace PHP.VisualStudio.Language.Refactoring
{
    class RefactoringCommandBase
    {
        readonly ITextView _view;
        readonly ITextBuffer _buffer;

        protected RefactoringCommandBase(ITextView view, ITextBuffer buffer)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        }

        protected void DoEdit(string editname, int insertAt, IList<string> lines, bool doreformat)
        {
            DoEdit(editname, insertAt, string.Join(EditorOperations.GetNewLineCharacter(_view, new SnapshotPoint(_buffer.CurrentSnapshot, insertAt)), lines), doreformat);
        }

        protected void DoEdit(string editname, int insertAt, string code, bool doreformat)
        {
            // Empty or whitespace-only code creates no edit and no undo entry.
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }

            // The insertion and the reformat sit in one undo step labelled editname.
            using (new UndoAction(_view, editname))
            {
                using (var edit = _buffer.CreateEdit())
                {
                    edit.Insert(insertAt, code);
                    edit.Apply();
                }

                if (doreformat)
                {
                    var formatter = PhpFormatterProvider.GetFormatter(_view, _buffer);
                    if (formatter != null)
                    {
                        int len = code.Length;
                        // Extends the formatted span by one character when at least two characters
                        // follow the inserted text. For example, inserting 50 characters at 100 in
                        // a 200-character snapshot formats 100 through 150.
                        if (insertAt + len + 1 < _buffer.CurrentSnapshot.Length)
                        {
                            len++;
                        }
                        formatter.FormatPhp(new Span(insertAt, len), false);
                    }
                }
            }
        }
    }
}
