using System.Runtime.CompilerServices;

// The AI completion part and the language service ask the licence helper whether their features are available.
[assembly: InternalsVisibleTo("Renvilia.VisualStudio.IntelliPhp")]
[assembly: InternalsVisibleTo("PHP.VisualStudio.Language")]
