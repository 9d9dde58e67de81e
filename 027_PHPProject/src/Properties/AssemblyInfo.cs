using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Renvilia.Tests")]
