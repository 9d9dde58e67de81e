using System.Runtime.CompilerServices;

// The tests run the pipe server against the adapter's client.
[assembly: InternalsVisibleTo("Renvilia.Tests")]
