using System.Runtime.CompilerServices;

// The Visual Studio side of the adapter (064) shares the constants and string helpers.
[assembly: InternalsVisibleTo("PHP.VisualStudio.TestAdapter")]
[assembly: InternalsVisibleTo("Renvilia.Tests")]
