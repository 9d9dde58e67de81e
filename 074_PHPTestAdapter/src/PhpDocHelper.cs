using System.Collections.Generic;
using System.IO;
using PHP.Core;
using PHP.Core.AST;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;

namespace PHP.TestAdapter
{
    /// <summary>
    /// Helps to read tags from phpDOC
    /// </summary>
    public static class PhpDocHelper
    {
        /// <summary>
        /// Finds group traits in phpDOC and stores them into the trait collection
        /// </summary>
        /// <param name="method">The method declaration that contains phpDOC</param>
        /// <param name="traits">collection that store the traits</param>
        public static void GetGroupTraits(MethodDecl method, TraitCollection traits)
        {
            // no phpDOC, no traits
            if (method.PHPDoc == null)
                return;

            // Each group name becomes a trait named GroupTraitName. Repeated names are added
            // again.
            foreach (string grupName in GetGroups(method.PHPDoc))
            {
                Logger.Log("Found group annotation: " + grupName);
                traits.Add(new Trait(Constants.GroupTraitName, grupName));
            }
        }

        /// <summary>
        /// Get list of the groups names defined in PHPDoc
        /// </summary>
        /// <param name="phpDocBlock">PHPDoc in block format</param>
        /// <returns>The list of the groups names</returns>
        public static IEnumerable<string> GetGroups(PHPDocBlock phpDocBlock)
        {
            string documentation = phpDocBlock.PHPDocPreview;

            StringReader strReader = new StringReader(documentation);
            string currentLine = null;

            while ((currentLine = strReader.ReadLine()) != null)
            {
                // remove all whitespaces and blocks comment characters
                currentLine = currentLine.Trim(' ', '\t', '\r', '\n', '*', '/');

                if (currentLine.StartsWithOrdinal("@group"))
                {
                    // The rest of the line is one name: "@group  slow db " yields "slow db".
                    string groupName = currentLine.Substring("@group".Length).Trim();
                    if (!string.IsNullOrWhiteSpace(groupName))
                    {
                        yield return groupName;
                    }
                }
                
                // Checked independently of @group. @large and @medium become groups "large" and
                // "medium"; @small yields nothing.
                if (currentLine.StartsWithOrdinal("@large"))
                {
                    yield return "large";
                }
                else if (currentLine.StartsWithOrdinal("@medium"))
                {
                    yield return "medium";
                }
            }
        }
    }
}
