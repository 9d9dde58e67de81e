/*
 * Checks the PHP feature catalog. Display names come from resources or from the tag, and tags are
 * looked up without regard to case. The license category follows the community flag. Usage counts
 * are merged with a stored counts file and are written back by the time tracking is disposed.
 */
using System;
using System.IO;
using Renvilia.VisualStudio.Features;
using Xunit;

namespace Renvilia.Tests.Features
{
    public class PhpFeatureTests
    {
        [Fact]
        public void DisplayNameComesFromResourcesOrFromTheSplitTag()
        {
            Assert.Equal("PHP Project System", KnownPhpFeatures.PhpProjectSystem.DisplayName);
            // The expected names keep runs such as "PHPUnit" and "F1" whole instead of splitting
            // at every capital letter.
            Assert.Equal("PHPUnit Explorer", KnownPhpFeatures.PHPUnitExplorer.DisplayName);
            Assert.Equal("F1 Help", KnownPhpFeatures.F1Help.DisplayName);
            Assert.Equal(Renvilia.VisualStudio.Resources.Features.PhpDoc, KnownPhpFeatures.PhpDoc.DisplayName);
            // The default value of the struct is rejected: reading its DisplayName throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => default(PhpFeature).DisplayName);
        }

        [Fact]
        public void FeaturesResolveByTagIgnoringCase()
        {
            Assert.True(KnownPhpFeatures.TryGetFeatureByTagName("codecompletion", out var feature));
            Assert.Equal(KnownPhpFeatures.CodeCompletion, feature);
            // A null tag yields false, not an exception.
            Assert.False(KnownPhpFeatures.TryGetFeatureByTagName(null, out _));
            Assert.Contains(KnownPhpFeatures.Refactoring, KnownPhpFeatures.EnumerateFeatures());
        }

        [Fact]
        public void LicenseCategoryFollowsTheCommunityFlag()
        {
            Assert.True(KnownPhpFeatures.CodeCompletion.Availability.IsCommunity());
            Assert.False(KnownPhpFeatures.Debugging.Availability.IsCommunity());
            Assert.Equal(Renvilia.VisualStudio.Resources.Licensing.FreeFeature, KnownPhpFeatures.CodeCompletion.DisplayLicenseCategory);
            Assert.Equal(Renvilia.VisualStudio.Resources.Licensing.PaidFeature, KnownPhpFeatures.Refactoring.DisplayLicenseCategory);
            Assert.StartsWith("https://www.google.com/search?q=PeekWindow", KnownPhpFeatures.PeekWindow.Uri);
        }

        [Fact]
        public void TrackedUsagesAreAddedToTheStoredCounts()
        {
            // The counts live under the local application data folder, which follows XDG_DATA_HOME.
            var data = Directory.CreateTempSubdirectory("features").FullName;
            // Environment variables are process-wide, so the previous value is saved here and
            // restored in finally to keep it from leaking into other tests.
            var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                var folder = Path.Combine(data, "RENVILIA", "VisualStudio");
                Directory.CreateDirectory(folder);
                // Unknown tags, bad counts and lines without a name are dropped; tags ignore case.
                File.WriteAllText(Path.Combine(folder, "features.dat"), "codecompletion:3\nToolTip:-1\n:5\nGoToDefinition:x\nNoSuchFeature:4\n");

                using (var tracking = new PhpFeatureTracking())
                {
                    tracking.Track(KnownPhpFeatures.CodeCompletion);
                    tracking.Track(KnownPhpFeatures.Refactoring);
                    tracking.Track(KnownPhpFeatures.Refactoring);

                    var counts = tracking.GetFeatureCounts();
                    // CodeCompletion had 3 stored, plus one Track, which gives 4. Refactoring had
                    // no stored line and was tracked twice, which gives 2.
                    Assert.Equal(4, counts[KnownPhpFeatures.CodeCompletion]);
                    Assert.Equal(2, counts[KnownPhpFeatures.Refactoring]);
                    // The -1 for ToolTip and the non-numeric count for GoToDefinition were
                    // dropped, so both start at zero and stay there because neither is tracked.
                    Assert.Equal(0, counts[KnownPhpFeatures.ToolTip]);
                    Assert.Equal(0, counts[KnownPhpFeatures.GoToDefinition]);
                }

                var stored = File.ReadAllText(Path.Combine(folder, "features.dat"));
                Assert.Contains("Refactoring:2", stored);
                // The dropped ToolTip line is not written back to the file.
                Assert.DoesNotContain("ToolTip", stored);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            }
        }
    }
}
