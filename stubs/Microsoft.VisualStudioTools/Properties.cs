// A stand-in for the IDE's project framework: the framework's internal node members are overridden by
// the PHP project package (027, assembly PHP.Project).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("PHP.Project")]
