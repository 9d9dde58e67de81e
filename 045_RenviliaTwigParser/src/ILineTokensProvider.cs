using Renvilia.PHP.Syntax;



using System.IO;



namespace Renvilia.Twig.Parser

{
	/// <summary>

	/// Interface of the token provider to get the lexer initialized with the tokens found in the specific lines of the code.

	/// </summary>

	public interface ILineTokensProvider<ValueType, PositionType, States>

		: ITokenProvider<ValueType, PositionType>

	{

		/// <summary>

		/// Initialized the provider with the set of tokens obtained from specific lines of the code.

		/// </summary>

		void Initialize(TextReader reader, TwigLexerState<States> state);



		/// <summary>

		/// Gives back the lexer state to the token provider that contains all the necessary data to build a new lexer where tokens must be retrieved.

		/// It must be retrieved every time tokens either from the location of the cursor or the statement are enough for code completion recommendations.

		/// </summary>

		TwigLexerState<States> CompleteState { get; }



		/// <summary>

		/// Initial state of the lexer.

		/// </summary>

        States InitialState { get; }

		/// <summary>
		/// Semantic value of the last token; settable, so wrapping providers can pass it on.
		/// </summary>
		new ValueType TokenValue { get; set; }

    }

}
