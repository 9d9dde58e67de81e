/*
 * Wraps a LanguageArtifact as a LanguageBlock whose span and content inclusion are copied from the
 * artifact, and keeps the artifact itself in Artifact for later use.
 */
using System;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Common;
using static Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers.LanguageBlockHandler;

namespace Renvilia.VisualStudio.Editor.Htmlx.Artifacts
{
    internal sealed class ArtifactBlock : LanguageBlock
    {
        public LanguageArtifact Artifact { get; }

        public ArtifactBlock(LanguageArtifact artifact)
            : base(artifact.Start, artifact.Length, artifact.ContentInclusion, 0, null)
        {
            Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        }
    }
}
