using System.Runtime.CompilerServices;

// The tests reach the publishing engine (publishers, the folder tree, downloads) without the IDE.
[assembly: InternalsVisibleTo("Renvilia.Tests")]
