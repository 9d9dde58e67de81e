using System.Runtime.CompilerServices;

// The AI completion part asks the licence helper whether its features are available.
[assembly: InternalsVisibleTo("Renvilia.VisualStudio.IntelliPhp")]
