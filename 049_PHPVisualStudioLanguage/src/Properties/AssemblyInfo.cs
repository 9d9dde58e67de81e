using System.Runtime.CompilerServices;

// The tests take the classifiers from the exported providers.
[assembly: InternalsVisibleTo("Renvilia.Tests")]
