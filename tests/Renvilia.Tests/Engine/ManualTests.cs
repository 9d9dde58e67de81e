/*
 * Checks that the bundled PHP manual loads and that its records carry the expected details:
 * function parameters with by-reference, default and variadic data, and a class with its kind,
 * interfaces, methods and English summary. An unknown edition name must fail with
 * FileNotFoundException.
 */
using System.IO;
using System.Linq;
using Renvilia.PHP.Manual;
using Xunit;

namespace Renvilia.Tests.Engine
{
    public class ManualTests
    {
        [Fact]
        public void LoadsTheManualAndLooksUpAFunctionAndAClass()
        {
            Assert.Contains("default", ManualProvider.GetBookNames());

            // The book list reports "default" while this call asks for "Default", so the test
            // passes only if loading accepts that casing.
            var manual = ManualProvider.GetManual("Default");
            var strReplace = manual.Functions.Single(f => f.Name == "str_replace");
            Assert.Equal(new[] { "search", "replace", "subject", "count" }, strReplace.Parameters.Select(p => p.Name));
            Assert.True(strReplace.Parameters[3].IsByRef);
            Assert.Equal("null", strReplace.Parameters[3].InitialValue);
            Assert.True(manual.Functions.Single(f => f.Name == "array_map").Parameters[2].IsVariadic);

            var exception = manual.Types.Single(t => t.Name == "Exception");
            // Masking with TypeKind keeps only the kind bits of Attributes, so other flags on the
            // type cannot break the comparison with IsClass.
            Assert.Equal(PHP.Manual.Model.MemberAttributes.IsClass, exception.Attributes & PHP.Manual.Model.MemberAttributes.TypeKind);
            Assert.Contains("Throwable", exception.Interfaces);
            Assert.Contains(exception.Methods, m => m.Name == "getMessage" && m.ReturnType == "string");
            Assert.Equal("Exception is the base class for all user exceptions.", exception.Summary["en"]);
        }

        [Fact]
        public void AMissingEditionIsReported()
        {
            Assert.Throws<FileNotFoundException>(() => ManualProvider.GetManual("no_such_book"));
        }
    }
}
