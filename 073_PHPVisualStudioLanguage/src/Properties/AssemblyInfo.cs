using System.Runtime.CompilerServices;

// The tests drive the editor's parse, classifiers and quick info over a test text buffer.
[assembly: InternalsVisibleTo("Renvilia.Tests")]
