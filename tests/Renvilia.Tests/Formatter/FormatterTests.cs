/*
 * Tests Blade block indentation and the format settings. Settings builds a settings object with a
 * spaces flag and a tab size, and IndentBlade wraps a text in a snapshot, indents its Blade blocks
 * over an optional line range and returns the new text. The other tests check a code style
 * overlaid on parent settings, settings gated by language level, read-only settings, recommended
 * code actions, and the HTML scanner's state carried from one line to the next.
 */
using System;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Formatter.Blade;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Syntax;
using Renvilia.Text.Snapshot;
using Xunit;

namespace Renvilia.Tests.Formatter
{
    // Blade block indentation and the settings; PHP reformatting is in PhpFormatterTests.
    public class FormatterTests
    {
        /// <summary>
        /// The tab size is also the indent width when spaces are on: tabSize 2 gives "  y" in the
        /// range test.
        /// </summary>
        static FormatSettings Settings(bool insertSpaces = true, int tabSize = 4)
        {
            var settings = new FormatSettings();
            settings.SetSettingValue(KnownSettings.InsertSpaces.Name, insertSpaces);
            settings.SetSettingValue(KnownSettings.TabSize.Name, tabSize);
            return settings;
        }

        /// <summary>
        /// With both bounds left at -1 the whole text is indented, as the tests without a range
        /// show.
        /// </summary>
        static string IndentBlade(string text, FormatSettings settings, int lineFrom = -1, int lineTo = -1)
            => TextSnapFactory.CreateTextSnapshot(null, text).WithIndentedBladeBlocks(settings, null, lineFrom, lineTo).GetText();

        [Fact]
        public void BladeBlocksGetOneIndentLevelEach()
        {
            var text = "@if ($a)\n<p>x</p>\n@foreach ($b as $c)\n<i>{{ $c }}</i>\n@endforeach\n@endif\n";

            // Each enclosing block adds one level of four spaces, so <i> inside @foreach inside
            // @if gets eight, and each @end line lines up with its opener.
            Assert.Equal(
                "@if ($a)\n    <p>x</p>\n    @foreach ($b as $c)\n        <i>{{ $c }}</i>\n    @endforeach\n@endif\n",
                IndentBlade(text, Settings()));
        }

        [Fact]
        public void WellIndentedBladeStaysAsItIs()
        {
            var text = "@section('a')\n    <div>\n        x\n    </div>\n@endsection\n";

            // Text already at the right levels comes back unchanged, including the deeper x inside
            // <div>.
            Assert.Equal(text, IndentBlade(text, Settings()));
        }

        [Fact]
        public void BladeIndentsWithTabsWhenSpacesAreOff()
        {
            var text = "@isset($a)\n{{ $a }}\n@else\nnone\n@endisset\n";

            // @else stays at the level of @isset, and each branch body gets one tab.
            Assert.Equal("@isset($a)\n\t{{ $a }}\n@else\n\tnone\n@endisset\n", IndentBlade(text, Settings(insertSpaces: false)));
        }

        [Fact]
        public void BladeRangeIndentsOnlyTheBlocksInIt()
        {
            // The @if block outside the range keeps x unindented, while y gets two spaces from
            // tabSize 2.
            var text = "@if ($a)\nx\n@endif\n@auth\ny\n@endauth\n";

            // lines 3..5 hold the @auth block only
            Assert.Equal("@if ($a)\nx\n@endif\n@auth\n  y\n@endauth\n", IndentBlade(text, Settings(tabSize: 2), lineFrom: 3, lineTo: 6));
        }

        [Fact]
        public void CodeStyleOverridesTheParentAndKeepsTheRest()
        {
            var parent = Settings(tabSize: 2);
            parent.SetSettingValue(KnownSettings.OpenBraceOnNewLineForFunctions.Name, false);

            // With gives a new settings object: the style's value wins over the parent's false, a
            // tab size the style does not set stays 2, and the parent itself keeps false.
            var styled = parent.With(CodeStyle.PHPTools);

            Assert.True(styled.GetSettingValue(KnownSettings.OpenBraceOnNewLineForFunctions));
            Assert.Equal(2, styled.GetSettingValue(KnownSettings.TabSize));
            Assert.False(parent.GetSettingValue(KnownSettings.OpenBraceOnNewLineForFunctions));
        }

        [Fact]
        public void SettingIsHiddenWhenTheLanguageLevelLacksIt()
        {
            // a trailing comma in calls needs PHP 7.3
            var php72 = new FormatSettings(features: LanguageFeatures.Php72Set);
            php72.SetSettingValue(KnownSettings.AddCommaAfterLastCallParameter.Name, true);
            var php80 = new FormatSettings(features: LanguageFeatures.Php80Set);
            php80.SetSettingValue(KnownSettings.AddCommaAfterLastCallParameter.Name, true);

            // The value was set, but on 7.2 it reads back false.
            Assert.False(php72.GetSettingValue(KnownSettings.AddCommaAfterLastCallParameter));
            Assert.True(php80.GetSettingValue(KnownSettings.AddCommaAfterLastCallParameter));
        }

        [Fact]
        public void ReadOnlySettingsRejectValues()
        {
            // A read-only copy of Settings(), whose tab size is 4.
            var settings = new FormatSettings(Settings(), @readonly: true);

            // The rejected 8 leaves the copied 4 in place.
            Assert.Throws<InvalidOperationException>(() => settings.SetSettingValue(KnownSettings.TabSize.Name, 8));
            Assert.Equal(4, settings.GetSettingValue(KnownSettings.TabSize));
        }

        [Fact]
        public void AnAddedErrorIsARecommendedCodeActionByItsCode()
        {
            // The collection initializer adds the error to the settings, and it is then found by
            // its error code alone.
            IFormatSettings settings = new FormatSettings { Err.RedundantClosingTag };

            Assert.True(settings.IsRecommendedCodeAction(Err.RedundantClosingTag.ErrorCode));
        }

        [Fact]
        public void HtmlScannerCarriesItsStateToTheNextLine()
        {
            // One scanner is reused for every line: Initialize gives it new text while its state
            // carries over, which is what each assert checks.
            var scanner = new SimpleHtmlScaner();
            SimpleHtmlScaner.HtmlState Next(string line)
            {
                scanner.Initialize(line);
                while (scanner.TokensAvailable) scanner.GetNextToken();
                return scanner.State;
            }

            // Each expected value is the state the next line starts in, e.g. inside the attribute
            // list when a quoted value is left open after class="a.
            Assert.Equal(SimpleHtmlScaner.HtmlState.AT_ATTRIBS, Next("<div class=\"a"));
            Assert.Equal(SimpleHtmlScaner.HtmlState.STATE_HTML_JAVASCRIPT_CONTENT, Next("b\"><script>"));
            Assert.Equal(SimpleHtmlScaner.HtmlState.STATE_SINGLE_TAG_NOCONTENT, Next("x();</script><pre>"));
            Assert.Equal(SimpleHtmlScaner.HtmlState.STATE_COMMENT, Next("</pre><!-- a"));
            Assert.Equal(SimpleHtmlScaner.HtmlState.STATE_HTML, Next("-->"));
        }
    }
}
