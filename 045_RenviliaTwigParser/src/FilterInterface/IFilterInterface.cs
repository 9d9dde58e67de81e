/*
 * Filter lookup for the parser: tells whether a filter name was added, returns its signature, and
 * registers macros with their signatures.
 */
using Renvilia.PHP.Syntax;

using Renvilia.PHP.Syntax.Ast;




namespace Renvilia.Twig.Parser.FilterInterface

{
	public interface IFilterInterface

	{

		bool IsAddedFilter(string filterName);



		Signature? GetFilterSignature(string filterName);



		void AddMacro(string name, Signature signature);

    }

}
