using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;

namespace Renvilia.PHP.Refactoring.CodeActions;

/// <summary>
/// Defines a text change in code document.
/// </summary>
public struct TextReplacement
{
    /// <summary>The start of span at the source text where text replacement should be applied.</summary>
    public Span Span;

    /// <summary>Substitution string to be placed in the text on</summary>
    public string NewText;
    
    /// <summary>
    /// Best-effort check if this is a valid replacement. It may not correctly identify some invalid ranges.
    /// </summary>
    public bool IsValid => Span.IsValid && NewText != null;

    /// <summary>
    /// Gets invalid instance of the text replacement.
    /// </summary>
    public static TextReplacement Invalid => new TextReplacement
    {
        Span = Span.Invalid,
        NewText = null,
    };

    /// <summary>Inserts <paramref name="text"/> at <paramref name="position"/>.</summary>
    public static TextReplacement Insert(string text, int position) => new TextReplacement { Span = new Span(position, 0), NewText = text };

    /// <summary>Removes the text of <paramref name="span"/>.</summary>
    public static TextReplacement Remove(Span span) => new TextReplacement { Span = span, NewText = string.Empty };

    /// <summary>Performs text replacement on given text.</summary>
    public string Apply(string text) => text.Substring(0, Span.Start) + NewText + text.Substring(Span.End);

    public TextSnapChange ToTextSnapChange() => new TextSnapChange(Span, NewText);

    /// <summary>
    /// The implicit conversion lets a TextReplacement be passed wherever a TextSnapChange is
    /// expected.
    /// </summary>
    public static implicit operator TextSnapChange(TextReplacement edit) => edit.ToTextSnapChange();
}
