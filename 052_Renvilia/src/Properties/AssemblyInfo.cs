using System.Runtime.CompilerServices;

// 071 (the older protocol and project classes) builds on the server's internal protocol and helper classes.
[assembly: InternalsVisibleTo("Renvilia.PHP.LanguageServer.Project")]
