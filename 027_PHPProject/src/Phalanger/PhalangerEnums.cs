namespace PHP.Project.Phalanger
{
    /// <summary>The kind of assembly a Phalanger project builds (its OutputType property).</summary>
    public enum OutputType
    {
        Library,
        Exe,
        WinExe,
    }

    /// <summary>The extension of the built assembly.</summary>
    internal enum OutputFileExtension
    {
        dll,
        exe,
    }

    /// <summary>How Phalanger compiles the scripts (its CompilationMode property).</summary>
    public enum CompilationModes
    {
        /// <summary>Scripts with PHP semantics, included at run time.</summary>
        Standard,
        /// <summary>All scripts compiled together as one program without inclusions.</summary>
        Pure,
    }

    /// <summary>The item types a file of a Phalanger project can have.</summary>
    public enum PhalangerBuildAction
    {
        None,
        Compile,
        Content,
        EmbeddedResource,
        ApplicationDefinition,
        Page,
        Resource,
    }
}
