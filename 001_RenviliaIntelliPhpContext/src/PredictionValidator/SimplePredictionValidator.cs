/*
 * Checks a predicted code snippet against the buffer at the cursor and rejects it with a message
 * when it repeats the code that follows, when it makes that code unreachable, or when it
 * redeclares a function, method, field or promoted constructor property. The constructor lexes the
 * prediction in scripting state and places a context cursor at the session's current token.
 * Validate then advances both token streams in step, skipping whitespace and comments, and runs
 * the checks after each pair. Storing an error message ends the loop and makes the result invalid.
 * Dispose releases the lexer.
 */
extern alias original;
extern alias original_tokens;

using System;
using System.IO;
using System.Linq;
using System.Text;
using original::Renvilia.PHP.Syntax;
using original::Renvilia.PHP.Syntax.Ast;
using CharSpan = original::Renvilia.PHP.Text.CharSpan;
using PhpTokens = original_tokens::Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.IntelliPhp.Context.PredictionValidator
{
    public class SimplePredictionValidator : IDisposable
    {
        private readonly Lexer _tokenizer;
        private readonly IIntelliPhpSessionContext _context;
        private readonly string _predictionText;

        /// <summary>
        /// Holds the last token read from the prediction; it becomes T_END once the lexer is
        /// exhausted.
        /// </summary>
        private PhpTokens _currentPredictionToken;
        /// <summary>
        /// Holds the closest real token before the current prediction token. It starts as the last
        /// such token before the cursor in the buffer, then takes each real prediction token as the
        /// lexer moves past it.
        /// </summary>
        private PhpTokens _lookbackNonWhitespaceToken;
        /// <summary>
        /// Points one past the current context token; CurrentContextToken and CurrentContextValue
        /// read Tokens[_contextCursor - 1].
        /// </summary>
        private int _contextCursor;
        private string _errorMsg;
        private bool _duplicateFilter = false;
        /// <summary>
        /// Counts every prediction read, including the one that returns T_END, so
        /// IsFirstNonWhitespaceToken holds only during the first pass.
        /// </summary>
        private int _predictionNonWhitespaceTokens = 0;

        public SimplePredictionValidator(IIntelliPhpSessionContext context, string predictionText, bool duplicateFilter = true)
        {
            _predictionText = predictionText;
            _tokenizer = new Lexer(new StringReader(predictionText), Encoding.UTF8, null, LanguageFeatures.Php81Set, null, 0, Lexer.LexicalStates.ST_IN_SCRIPTING);
            _context = context;
            // The context scan starts at the cursor, so the first context token compared is the
            // first non-skipped one at or after the cursor.
            _contextCursor = context.CurrentTokenIndex;
            _duplicateFilter = duplicateFilter;
            InitializeLookbackToken();
        }

        /// <summary>
        /// True once the lexer reaches T_END or any check has stored an error message.
        /// </summary>
        private bool Done => this._currentPredictionToken == PhpTokens.T_END || !this.IsValid;

        public void Dispose() => this._tokenizer?.Dispose();

        /// <summary>
        /// Leaves the lookback at the closest non-whitespace, non-comment token before the cursor.
        /// If every earlier token is skipped, it ends up holding token 0. With CurrentTokenIndex 0
        /// it keeps its default value.
        /// </summary>
        void InitializeLookbackToken()
        {
            for (int i = this._context.CurrentTokenIndex - 1; i >= 0; i--)
            {
                this._lookbackNonWhitespaceToken = this._context.Tokens[i].Token;
                if (!Skip(this._lookbackNonWhitespaceToken)) break;
            }
        }

        PhpTokens LookbackNonWhitespaceToken => this._lookbackNonWhitespaceToken;

        PhpTokens CurrentPredictionToken =>
            this._currentPredictionToken;

        PhpTokens CurrentContextToken =>
            this._context.Tokens[this._contextCursor - 1].Token;

        ReadOnlySpan<char> CurrentContextValue =>
            this._context.Tokens[this._contextCursor - 1].Value;

        private bool IsValid => string.IsNullOrEmpty(this._errorMsg);

        private bool IsFirstNonWhitespaceToken => this._predictionNonWhitespaceTokens == 1;

        private PhpTokens GetNextPredictionToken()
        {
            // The outgoing token becomes the lookback only if it is a real token, so in `function
            // foo` the lookback for foo is T_FUNCTION.
            if (this._currentPredictionToken != PhpTokens.T_END && !Skip(this._currentPredictionToken))
            {
                this._lookbackNonWhitespaceToken = this._currentPredictionToken;
            }

            do
            {
                // Keeps reading past whitespace and comments; the loop also stops at T_END or
                // after an error through Done.
                this._currentPredictionToken = this._tokenizer.GetNextToken();
            } while (Skip(this._currentPredictionToken) && !Done);

            this._predictionNonWhitespaceTokens++;

            return this._currentPredictionToken;
        }

        protected LangElement CurrentSyntaxElement => this._context.CurrentElement as LangElement;

        protected CharSpan GetCurrentPredictionTokenSpan() => this._tokenizer.GetTokenSpan();

        public bool Validate(out string errorMsg)
        {
            // Is 0 only during the first pass, so the duplicate test runs once; after that pass it
            // is set to -1.
            int duplicateFilter = 0;

            do
            {
                GetNextPredictionToken();
                // The context token is read before the T_END test, so the context cursor advances
                // on the final pass as well.
                GetNextContextToken();

                if (this.CurrentPredictionToken == PhpTokens.T_END) break;

                // Example: if `return $x;` follows the cursor, the prediction `return $y;` is
                // rejected as duplicate on the first pair, because both tokens are `return`.
                if (duplicateFilter == 0)
                {
                    if (this.AreCurrentTokensSame() && this._duplicateFilter)
                    {
                        this.DuplicateCode();
                        break;
                    }

                    duplicateFilter = -1;
                }
            } while (this.CheckUnreachbleCode() && this.CheckRedeclaration() && !this.Done);

            errorMsg = this._errorMsg;

            return this.IsValid;
        }

        /// <summary>
        /// Requires equal token kinds and equal text ignoring case, so `Return` matches `return`
        /// but `$a` does not match `$b`.
        /// </summary>
        private bool AreCurrentTokensSame()
        {
            return
                CurrentContextToken == CurrentPredictionToken &&
                GetCurrentPredictionTokenSpan()
                    .AsSpan()
                    .Equals(CurrentContextValue,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies only to the first prediction token. A prediction starting with return, exit or
        /// throw passes only if the code after the cursor begins with a block end or an
        /// end-of-control-statement keyword. A prediction starting with else or elseif also passes
        /// when if or case follows. Any other following token records the unreachable-code error
        /// and returns false.
        /// </summary>
        bool CheckUnreachbleCode()
        {
            if (IsFirstNonWhitespaceToken)
            {
                if (CurrentPredictionToken.IsTerminatingToken())
                {
                    if (!CurrentContextToken.IsBlockEnd() && !CurrentContextToken.IsEndControlStatement())
                    {
                        this.UnreachableCode();
                        return false;
                    }
                }
                else if (CurrentPredictionToken == PhpTokens.T_ELSEIF || CurrentPredictionToken == PhpTokens.T_ELSE)
                {
                    if (!CurrentContextToken.IsBlockEnd() && CurrentContextToken != PhpTokens.T_IF &&
                        CurrentContextToken != PhpTokens.T_CASE && !CurrentContextToken.IsEndControlStatement())
                    {
                        this.UnreachableCode();
                        return false;
                    }
                }
            }

            return true;
        }

        private bool CheckRedeclaration()
        {
            // The lookback shows what the current token declares: a name directly after
            // `function`.
            if (this.LookbackNonWhitespaceToken == PhpTokens.T_FUNCTION && this.CurrentPredictionToken == PhpTokens.T_STRING)
            {
                // Check redeclared function
                var funcName = this.GetCurrentPredictionTokenSpan();
                
                // Global functions are consulted only when the cursor element is the GlobalCode
                // node itself. When no match is found, the method check below runs as well.
                if (this.CurrentSyntaxElement is GlobalCode globalCode && AstUtils.GetDeclaredFunctions(globalCode).Any(f =>
                    funcName.Equals(f.Name.Name.Value)))
                {
                    this.RedeclarationError(funcName);
                    return false;
                }

                // Check redeclared method
                var type = (this.CurrentSyntaxElement as TypeDecl) ?? this.CurrentSyntaxElement?.ContainingType;
                // The type is the cursor element when that element is a TypeDecl, and otherwise
                // its ContainingType. A null element gives null and skips this check.
                if (type != null &&
                    type.Members.OfType<MethodDecl>().Any(x => funcName.Equals(x.Name.Name.Value)))
                {
                    this.RedeclarationError(funcName);
                    return false;
                }
            }

            // The second case is a $variable directly after var, public, protected or private.
            if (this.LookbackNonWhitespaceToken.TokensBeforePropertyDecl() &&
                this.CurrentPredictionToken == PhpTokens.T_VARIABLE)
            {
                // Check redeclared variable
                var varName = this.GetCurrentPredictionTokenSpan().WithoutDollar();
                
                var type = (CurrentSyntaxElement as TypeDecl) ?? CurrentSyntaxElement?.ContainingType;
                if (type != null)
                {
                    // For `private $name`, WithoutDollar turns the span `$name` into `name` before
                    // it is matched against field names.
                    if (type.Members.OfType<FieldDeclList>()
                        .Any(fieldList => fieldList.Fields.Any(f => varName.Equals(f.Name.Value))))
                    {
                        this.RedeclarationError(varName);
                        return false;
                    }

                    // Promoted constructor parameters also declare properties, so they count as
                    // existing members. Null entries in the parameter list are skipped.
                    var constructMethod = type.LookupConstructMethod();
                    if (constructMethod != null)
                    {
                        if (constructMethod.Signature.FormalParams
                            .Where(p => p != null && p.IsConstructorProperty)
                            .Any(p => varName.Equals(p.Name.Name.Value)))
                        {
                            this.RedeclarationError(varName);
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Storing any message makes IsValid false, which ends Validate's loop through Done.
        /// </summary>
        private void RedeclarationError(CharSpan memberName)
        {
            _errorMsg = $"{this._predictionText} redeclares existing member {memberName}. Rejecting the prediction.";
        }

        void UnreachableCode()
        {
            _errorMsg = this._predictionText + " will cause unreachable code. Rejecting the prediction.";
        }

        void DuplicateCode()
        {
            _errorMsg = this._predictionText + " is duplicate of the following code. Rejecting the prediction.";
        }

        /// <summary>
        /// Both token streams ignore whitespace, line comments and doc comments, and so does the
        /// lookback.
        /// </summary>
        static bool Skip(PhpTokens t)
        {
            return t == PhpTokens.T_COMMENT || t == PhpTokens.T_DOC_COMMENT || t == PhpTokens.T_WHITESPACE;
        }

        private PhpTokens GetNextContextToken()
        {
            Tokens.TokenValue token;
            do
            {
                // Leaves the cursor one past the returned token, which is where
                // CurrentContextToken reads.
                token = this._context.Tokens[this._contextCursor++];
            } while (Skip(token.Token));

            return token.Token;
        }
    }
}
