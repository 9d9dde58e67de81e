using System.Runtime.CompilerServices;

// The tests drive the engine and a PHP process over a loopback DBGp connection without the IDE.
[assembly: InternalsVisibleTo("Renvilia.Tests")]
