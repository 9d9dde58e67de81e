using System.Runtime.CompilerServices;

// The tests run the environments (the built-in web server) without the IDE.
[assembly: InternalsVisibleTo("Renvilia.Tests")]
