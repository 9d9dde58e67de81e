/*
 * Snapshot of lexer state, letting a lexer save and later restore its state stack, current state,
 * line-start flag and position shift.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Parser;

namespace Renvilia.Twig.Parser
{
    public struct TwigLexerState<States>
    {
        public States[] StateStack;
        public States CurrentState;
        public bool AtBol;
        public int PositionShift;

        public TwigLexerState(Stack<States> stateStack, States currentState, bool atBol, int positionShift)
        {
            // Enumerating a stack yields top first, so reversing stores bottom first; pushing the
            // array elements in order rebuilds the same stack.
            StateStack = stateStack.Reverse().ToArray();
            CurrentState = currentState;
            AtBol = atBol;
            PositionShift = positionShift;
        }
    }
}
