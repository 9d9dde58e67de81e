/*
 * Classifies Smarty template text for the editor by lexing the whole snapshot from offset 0 on
 * every request and mapping token kinds to editor classification types. Each token is also passed
 * to a syntax verifier that reports into the buffer's error container, and variable tokens are
 * recorded in the buffer's template variable container. Both containers are cleared at the start
 * of each pass, so they hold only what the latest call found.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using System;
using Renvilia.VisualStudio.Smarty.Errors;
using Renvilia.VisualStudio.Smarty.Utils;
using Renvilia.PHP.Smarty;

namespace Renvilia.VisualStudio.Smarty.Classification
{
    public class SmartyClassifier : IClassifier
    {
        #region Fields and Properties

        /// <summary>
        /// Resolved once in the constructor; delimiter tokens use the registry's "operator" type
        /// and variables use the "PHP - Variable" type.
        /// </summary>
        private readonly IClassificationType _keyword;
        private readonly IClassificationType _comment;
        private readonly IClassificationType _string;
        private readonly IClassificationType _delimiter;
        private readonly IClassificationType _variable;
        private readonly IClassificationType _number;

        public const string Keyword = "keyword";
        public const string Comment = "comment";
        public const string String = "string";
        public const string Operator = "operator";
        public const string Number = "number";
                
        /// <summary>
        /// One lexer per classifier, restarted on the full snapshot text at the start of every
        /// call.
        /// </summary>
        private ISmartyLexer _lexer = new SmartyLexer();

        #endregion

        public SmartyClassifier(IClassificationTypeRegistryService registry)
        {            
            _keyword = registry.GetClassificationType("keyword");
            _comment = registry.GetClassificationType("comment");
            _string = registry.GetClassificationType("string");
            _delimiter = registry.GetClassificationType("operator");
            _variable = registry.GetClassificationType("PHP - Variable");
            _number = registry.GetClassificationType("number");
        }

        /// <summary>
        /// The result holds spans for every classified token in the snapshot, not only for tokens
        /// inside the requested span; tokens with no case below, such as SmartyRightRight, get no
        /// span.
        /// </summary>
        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            var values = new List<ClassificationSpan>();
            _lexer.Start(span.Snapshot.GetText(), 0);
            SmartySyntaxVerifier verifier = new SmartySyntaxVerifier();
            SmartyTokens token = 0;
            var codeAnalysis = SmartyUtils.GetProvider<SmartyErrorContainer>(span.Snapshot.TextBuffer);
            codeAnalysis.ClearError();

            var templateVar = SmartyUtils.GetProvider<SmartyTemplateVariableContainer>(span.Snapshot.TextBuffer);
            templateVar.ClearVariables();

            while ((token = _lexer.GetNextToken()) != SmartyTokens.End)
            {
                var position = _lexer.GetTokenPosition();
                // Lexer positions are offsets into the full text because lexing started at 0, so
                // they map directly onto the snapshot.
                var smartySpan = new SnapshotSpan(span.Snapshot, position.Start, position.Length);                
                // The verifier sees every token, including those that are not classified below.
                verifier.NextToken(token, _lexer.GetTokenText(), codeAnalysis, smartySpan);
                
                switch (token)
                {
                    case SmartyTokens.SmartyLeft:
                    case SmartyTokens.SmartyRight:
                    case SmartyTokens.SmartyCommentStart:
                        values.Add(new ClassificationSpan(smartySpan, _delimiter));
                        break;

                    // Decimal and equals tokens share the keyword colour.
                    case SmartyTokens.SmartyDecimal:
                    case SmartyTokens.SmartyKeyword:
                    case SmartyTokens.SmartyEquals:
                        values.Add(new ClassificationSpan(smartySpan, _keyword));
                        break;

                    case SmartyTokens.SmartyVariable:
                        values.Add(new ClassificationSpan(smartySpan, _variable));
                        var variableText = _lexer.GetTokenText();
                        // Empty variable text is still classified but is not recorded.
                        if (!string.IsNullOrEmpty(variableText))
                        {
                            // Recorded with an empty initial value and no node span; the span is
                            // the token's lexer position.
                            templateVar.AddVariable(variableText, new SmartyVariableNode(variableText, string.Empty, position, null));
                        }
                        break;

                    case SmartyTokens.SmartyString:
                        values.Add(new ClassificationSpan(smartySpan, _string));
                        break;

                    case SmartyTokens.SmartyNumber:
                        values.Add(new ClassificationSpan(smartySpan, _number));
                        break;

                    case SmartyTokens.SmartyComment:
                        values.Add(new ClassificationSpan(smartySpan, _comment));
                        break;

                    // Resets the verifier at this token and adds no classification span.
                    case SmartyTokens.SmartyRightRight:
                        verifier.Reset();
                        break;
                }
            }
            return values;
        }

        #region IClassifier Members

        /// <summary>
        /// Add and remove do nothing, so this classifier never signals that classifications
        /// changed; the editor gets new spans only when it asks again.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged { add { } remove { } }

        #endregion
    }
}
