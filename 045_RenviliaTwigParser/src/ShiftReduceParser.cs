using System.Collections.Generic;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A grammar production: the left-hand non-terminal (negative, -1 is the first non-terminal) and the
    /// symbols of the right-hand side (terminals are token codes, non-terminals negative).
    /// </summary>
    public class Rule
    {
        public readonly int lhs;
        public readonly int[] rhs;

        /// <summary>Precedence level of the rule given by <c>%prec</c>; 0 takes the level of its last terminal.</summary>
        public readonly int prec;

        public Rule(int lhs, int[] rhs, int prec = 0)
        {
            this.lhs = lhs;
            this.rhs = rhs;
            this.prec = prec;
        }
    }

    /// <summary>
    /// A state of the LALR(1) automaton.
    /// </summary>
    public class State
    {
        /// <summary>Action per terminal: a positive value shifts to that state, a negative one reduces by rule -value.</summary>
        public Dictionary<int, int> parser_table;

        /// <summary>Successor state per non-terminal.</summary>
        public Dictionary<int, int> Goto;

        /// <summary>State reached by shifting the error token; 0 when the state cannot take it.</summary>
        public int ErrorShift;

        public State(Dictionary<int, int> actions, Dictionary<int, int> gotos, int errorShift)
        {
            parser_table = actions;
            Goto = gotos;
            ErrorShift = errorShift;
        }
    }

    /// <summary>
    /// Stack with direct access to its array, so semantic actions can read the symbols of the rule being
    /// reduced: <c>array[top - 1]</c> is the top entry.
    /// </summary>
    public class ParserStack<T>
    {
        public T[] array = new T[16];
        public int top;

        public void Push(T value)
        {
            if (top == array.Length)
            {
                System.Array.Resize(ref array, array.Length * 2);
            }
            array[top++] = value;
        }

        public void Pop(int count) => top -= count;

        public T Top() => array[top - 1];
    }

    /// <summary>
    /// Table-driven LR parser. Derived classes give the rules and states (rule 1 is the accept rule
    /// <c>$accept: start EOF</c>), the semantic actions in <see cref="DoAction"/> and the token
    /// provider in <see cref="Scanner"/>.
    /// </summary>
    public abstract class ShiftReduceParser<TValue, TPosition>
    {
        public struct StackEntry
        {
            public TValue yyval;
            public TPosition yypos;

            public StackEntry(TValue value, TPosition position)
            {
                yyval = value;
                yypos = position;
            }
        }

        /// <summary>Semantic values and positions of the symbols on the stack.</summary>
        protected ParserStack<StackEntry> value_stack = new ParserStack<StackEntry>();

        /// <summary>States on the stack, in step with <see cref="value_stack"/>.</summary>
        private readonly ParserStack<int> state_stack = new ParserStack<int>();

        /// <summary>Stack depth of the last recovery at the end of the input.</summary>
        private int _eofRecoveryDepth;

        /// <summary>Value of the left-hand side of the rule being reduced; starts as the value of its first symbol.</summary>
        protected TValue yyval;

        /// <summary>Position of the rule being reduced: all its symbols combined.</summary>
        protected TPosition yypos;

        /// <summary>The token source.</summary>
        protected ITokenProvider<TValue, TPosition> Scanner;

        protected abstract string[] NonTerminals { get; }
        protected abstract State[] States { get; }
        protected abstract Rule[] Rules { get; }
        protected abstract int ErrorToken { get; }
        protected abstract int EofToken { get; }
        protected abstract TPosition InvalidPosition { get; }

        protected abstract void DoAction(int action);
        protected abstract string TerminalToString(int terminal);
        protected abstract TPosition CombinePositions(TPosition first, TPosition last);

        /// <summary>
        /// Called on a syntax error before the parser recovers. Returns <c>true</c> when the override has
        /// recovered by itself; otherwise the parser pops states until one accepts the error token and
        /// skips tokens until one fits.
        /// </summary>
        protected virtual bool ErrorRecovery(int token, int state)
        {
            var table = States[state].parser_table;
            var expected = new List<string>(table.Count);
            foreach (var terminal in table.Keys)
            {
                expected.Add(TerminalToString(terminal));
            }
            Scanner.ReportError(expected.ToArray());
            return false;
        }

        protected static string CharToString(char ch)
        {
            switch (ch)
            {
                case '\0': return "end of file";
                case '\n': return @"'\n'";
                case '\t': return @"'\t'";
                case '\r': return @"'\r'";
                default: return "'" + ch + "'";
            }
        }

        /// <summary>
        /// Parses the tokens of <see cref="Scanner"/>. Returns <c>false</c> when a syntax error could not be
        /// recovered from.
        /// </summary>
        protected bool Parse()
        {
            var states = States;
            var rules = Rules;

            value_stack.top = 0;
            state_stack.top = 0;
            _eofRecoveryDepth = int.MaxValue;
            state_stack.Push(0);
            value_stack.Push(new StackEntry(default(TValue), InvalidPosition));

            int token = NextToken(out var tokenValue, out var tokenPosition);
            int shiftsSinceError = 3;

            while (true)
            {
                int state = state_stack.Top();
                if (!states[state].parser_table.TryGetValue(token, out int action))
                {
                    // a syntax error: report it unless the last one is only a few tokens back
                    if (shiftsSinceError >= 3 && ErrorRecovery(token, state))
                    {
                        shiftsSinceError = 0;
                        continue;
                    }
                    if (shiftsSinceError == 0 && token != EofToken)
                    {
                        // the last recovery did not get past this token: drop it
                        token = NextToken(out tokenValue, out tokenPosition);
                    }
                    if (!RecoverFromError(ref token, ref tokenValue, ref tokenPosition))
                    {
                        return false;
                    }
                    shiftsSinceError = 0;
                    continue;
                }

                if (action > 0)
                {
                    // shift
                    state_stack.Push(action);
                    value_stack.Push(new StackEntry(tokenValue, tokenPosition));
                    shiftsSinceError++;
                    if (token != EofToken)
                    {
                        token = NextToken(out tokenValue, out tokenPosition);
                    }
                    continue;
                }

                int ruleIndex = -action;
                if (ruleIndex == 1)
                {
                    // $accept: start EOF
                    return true;
                }

                Reduce(ruleIndex, rules[ruleIndex], states);
            }
        }

        private void Reduce(int ruleIndex, Rule rule, State[] states)
        {
            int length = rule.rhs.Length;
            if (length > 0)
            {
                yyval = value_stack.array[value_stack.top - length].yyval;
                yypos = value_stack.array[value_stack.top - length].yypos;
                for (int i = value_stack.top - length + 1; i < value_stack.top; i++)
                {
                    yypos = CombinePositions(yypos, value_stack.array[i].yypos);
                }
            }
            else
            {
                yyval = default(TValue);
                yypos = InvalidPosition;
            }

            DoAction(ruleIndex);

            value_stack.Pop(length);
            state_stack.Pop(length);
            state_stack.Push(states[state_stack.Top()].Goto[rule.lhs]);
            value_stack.Push(new StackEntry(yyval, yypos));
        }

        /// <summary>
        /// Pops states until one shifts the error token, shifts it, then skips tokens until one is
        /// accepted (reductions on the way included). When the input ends first, the recovery starts
        /// again further down the stack, so the statements before a construct left open are kept.
        /// </summary>
        private bool RecoverFromError(ref int token, ref TValue tokenValue, ref TPosition tokenPosition)
        {
            var states = States;
            while (true)
            {
                while (states[state_stack.Top()].ErrorShift == 0 || (token == EofToken && state_stack.top >= _eofRecoveryDepth))
                {
                    if (state_stack.top == 1)
                    {
                        return false;
                    }
                    state_stack.Pop(1);
                    value_stack.Pop(1);
                }

                int errorState = states[state_stack.Top()].ErrorShift;
                if (token == EofToken)
                {
                    // no token is left to skip: a later recovery at the end has to start further down
                    _eofRecoveryDepth = state_stack.top;
                }
                state_stack.Push(errorState);
                value_stack.Push(new StackEntry(default(TValue), tokenPosition));

                while (!states[errorState].parser_table.ContainsKey(token) && token != EofToken)
                {
                    token = NextToken(out tokenValue, out tokenPosition);
                }
                if (states[errorState].parser_table.ContainsKey(token))
                {
                    return true;
                }

                // the input ended before a token fitted: take the error token back
                state_stack.Pop(1);
                value_stack.Pop(1);
                _eofRecoveryDepth = state_stack.top;
            }
        }

        private int NextToken(out TValue value, out TPosition position)
        {
            int token = Scanner.GetNextToken();
            value = Scanner.TokenValue;
            position = Scanner.TokenPosition;
            return token;
        }
    }
}
