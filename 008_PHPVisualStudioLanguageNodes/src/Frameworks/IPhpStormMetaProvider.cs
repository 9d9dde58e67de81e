namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
    /// Marks the framework that reads the project's PhpStorm meta files (<c>.phpstorm.meta.php</c>):
    /// its overrides answer type queries through <see cref="Renvilia.PHP.ControlFlow.Analysis.Helpers.ICfgAnalysisExtension"/>.
    /// </summary>
    public interface IPhpStormMetaProvider
    {
    }
}
