/*
 * Builds LALR(1) parse states for a grammar given as numbered rules, with terminals as
 * non-negative ints and nonterminals as negative ones. The constructor runs its steps in a fixed
 * order, each reading the fields filled by the step before: group rules by left side, compute
 * FIRST sets and nullable nonterminals, build the LR(0) kernels and transitions, spread lookaheads
 * over kernel items, then turn each state's transitions and completed items into shift, goto and
 * reduce entries. An item is packed into one int from rule and dot position. Kernels are
 * deduplicated by their sorted item list.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Parser
{
    /// <summary>Associativity of an operator token.</summary>
    internal enum Associativity
    {
        Left,
        Right,
        /// <summary>
        /// In AddReduce, equal precedence with NonAssoc removes the action, so the token becomes an
        /// error in that state.
        /// </summary>
        NonAssoc,
    }

    /// <summary>
    /// Builds the LALR(1) states of a grammar (the lookaheads are spread from the LR(0) kernels by the
    /// spontaneous/propagated method). Conflicts are settled as yacc does: shift/reduce by the
    /// precedence and associativity of the rule and the token, otherwise by shifting; reduce/reduce by
    /// the rule that comes first.
    /// </summary>
    internal sealed class LalrTables
    {
        /// <summary>Lookahead placeholder used while finding which lookaheads propagate.</summary>
        private const int Propagate = int.MinValue;

        /// <summary>
        /// The six low bits hold the dot, so a rule's right side can have at most 63 symbols; for
        /// example, rule 5 with dot 2 packs to 5&lt;&lt;6|2 = 322.
        /// </summary>
        private const int DotBits = 6;

        private readonly Rule[] _rules;
        private readonly int _errorToken;
        /// <summary>
        /// Read by token in AddReduce and by level for rules that have an explicit prec.
        /// </summary>
        private readonly Dictionary<int, (int Level, Associativity Assoc)> _precedence;
        /// <summary>
        /// Rule numbers per left-side nonterminal, in rule order; both closures use it to add a
        /// nonterminal's items.
        /// </summary>
        private readonly Dictionary<int, List<int>> _rulesByLhs = new Dictionary<int, List<int>>();
        /// <summary>
        /// The terminals that can start each nonterminal; filled by ComputeFirstSets and read by
        /// AddFirst.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _first = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Nonterminals that can derive the empty string.
        /// </summary>
        private readonly HashSet<int> _nullable = new HashSet<int>();

        /// <summary>
        /// The LR(0) kernel of each state, indexed by state number; state 0 holds $accept: . start
        /// EOF.
        /// </summary>
        private readonly List<int[]> _kernels = new List<int[]>();
        /// <summary>
        /// Maps a kernel's comma-joined sorted items to its state number, so equal kernels share
        /// one state.
        /// </summary>
        private readonly Dictionary<string, int> _kernelIndex = new Dictionary<string, int>();
        /// <summary>
        /// For each state, the target state on each symbol after a dot; terminal keys become shifts
        /// and nonterminal keys become gotos.
        /// </summary>
        private readonly List<Dictionary<int, int>> _transitions = new List<Dictionary<int, int>>();

        /// <summary>Conflicts that neither precedence settled, for diagnostics.</summary>
        public List<string> Conflicts { get; } = new List<string>();

        /// <summary>
        /// One state per LR(0) kernel, in kernel order.
        /// </summary>
        public State[] States { get; }

        /// <param name="rules">Rules by number; <c>rules[1]</c> is <c>$accept: start EOF</c>, <c>rules[0]</c> is unused.</param>
        /// <param name="precedence">Precedence level (higher binds tighter) and associativity of operator tokens.</param>
        /// <param name="errorToken">The error token; its shifts go to <see cref="State.ErrorShift"/>.</param>
        public LalrTables(Rule[] rules, Dictionary<int, (int Level, Associativity Assoc)> precedence, int errorToken)
        {
            _rules = rules;
            _errorToken = errorToken;
            _precedence = precedence;

            // Starts at 1 because rule 0 is unused; every left side, $accept included, gets a
            // list.
            for (int r = 1; r < rules.Length; r++)
            {
                if (!_rulesByLhs.TryGetValue(rules[r].lhs, out var list))
                {
                    _rulesByLhs[rules[r].lhs] = list = new List<int>();
                }
                list.Add(r);
            }

            // The order matters: lookaheads need the FIRST sets and LR(0) transitions, and
            // BuildStates needs the lookaheads.
            ComputeFirstSets();
            BuildLr0();
            var lookaheads = ComputeLookaheads();
            States = BuildStates(lookaheads);
        }

        /// <summary>
        /// Item(3, 1) is 3&lt;&lt;6|1 = 193, RuleOf(193) is 3 and DotOf(193) is 193 &amp; 63 = 1;
        /// item + 1 moves the dot one place right.
        /// </summary>
        private static int Item(int rule, int dot) => (rule << DotBits) | dot;
        private static int RuleOf(int item) => item >> DotBits;
        private static int DotOf(int item) => item & ((1 << DotBits) - 1);

        /// <summary>
        /// At the end it returns 0, which is also a real token, so callers check atEnd before using
        /// the symbol.
        /// </summary>
        private int SymbolAfterDot(int item, out bool atEnd)
        {
            var rhs = _rules[RuleOf(item)].rhs;
            int dot = DotOf(item);
            atEnd = dot == rhs.Length;
            return atEnd ? 0 : rhs[dot];
        }

        #region FIRST sets

        /// <summary>
        /// Repeats passes over all rules until a pass adds nothing to any FIRST set or to the
        /// nullable set.
        /// </summary>
        private void ComputeFirstSets()
        {
            foreach (var lhs in _rulesByLhs.Keys)
            {
                // Every nonterminal on a right side needs at least one rule, because _first and
                // _rulesByLhs are looked up without a check.
                _first[lhs] = new HashSet<int>();
            }

            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int r = 1; r < _rules.Length; r++)
                {
                    var rule = _rules[r];
                    var first = _first[rule.lhs];
                    bool allNullable = true;
                    foreach (var symbol in rule.rhs)
                    {
                        // A terminal ends the scan: it joins FIRST and makes the rule
                        // non-nullable.
                        if (symbol >= 0)
                        {
                            changed |= first.Add(symbol);
                            allNullable = false;
                            break;
                        }
                        foreach (var t in _first[symbol])
                        {
                            changed |= first.Add(t);
                        }
                        // The scan goes past a nonterminal only if it can derive empty; when all
                        // symbols are nullable, or the right side is empty, the left side becomes
                        // nullable.
                        if (!_nullable.Contains(symbol))
                        {
                            allNullable = false;
                            break;
                        }
                    }
                    if (allNullable)
                    {
                        changed |= _nullable.Add(rule.lhs);
                    }
                }
            }
        }

        /// <summary>FIRST of <c>rhs[from..]</c> followed by <paramref name="follow"/>.</summary>
        private void AddFirst(int[] rhs, int from, IEnumerable<int> follow, HashSet<int> result)
        {
            // Example: rhs [A, b] from 0, with A nullable and FIRST(A) = {x}, adds x and then b
            // and stops; follow is added only when everything from the start index on is nullable.
            for (int i = from; i < rhs.Length; i++)
            {
                int symbol = rhs[i];
                if (symbol >= 0)
                {
                    result.Add(symbol);
                    return;
                }
                result.UnionWith(_first[symbol]);
                if (!_nullable.Contains(symbol))
                {
                    return;
                }
            }
            result.UnionWith(follow);
        }

        #endregion

        #region LR(0) automaton

        /// <summary>
        /// States are processed in creation order, so states created by earlier ones are reached
        /// later in the same loop.
        /// </summary>
        private void BuildLr0()
        {
            AddKernel(new[] { Item(1, 0) });
            for (int s = 0; s < _kernels.Count; s++)
            {
                var bySymbol = new Dictionary<int, List<int>>();
                foreach (var item in Closure0(_kernels[s]))
                {
                    int symbol = SymbolAfterDot(item, out bool atEnd);
                    if (atEnd)
                    {
                        continue;
                    }
                    if (!bySymbol.TryGetValue(symbol, out var next))
                    {
                        bySymbol[symbol] = next = new List<int>();
                    }
                    next.Add(item + 1);
                }

                var transitions = new Dictionary<int, int>();
                foreach (var pair in bySymbol)
                {
                    // Items are deduplicated and sorted, so the same item set always gives the
                    // same key in AddKernel.
                    transitions[pair.Key] = AddKernel(pair.Value.Distinct().OrderBy(i => i).ToArray());
                }
                // Added in state order, so _transitions[s] belongs to _kernels[s].
                _transitions.Add(transitions);
            }
        }

        private int AddKernel(int[] kernel)
        {
            // For example, the items Item(1,0) and Item(2,2) give the key "64,130".
            var key = string.Join(",", kernel);
            if (!_kernelIndex.TryGetValue(key, out int index))
            {
                _kernelIndex[key] = index = _kernels.Count;
                _kernels.Add(kernel);
            }
            return index;
        }

        /// <summary>
        /// Grows the list while iterating it, so nonterminals reached through added items are
        /// expanded as well; the seen set prevents repeats and endless loops.
        /// </summary>
        private List<int> Closure0(int[] kernel)
        {
            var items = new List<int>(kernel);
            var seen = new HashSet<int>(kernel);
            for (int i = 0; i < items.Count; i++)
            {
                int symbol = SymbolAfterDot(items[i], out bool atEnd);
                if (!atEnd && symbol < 0)
                {
                    foreach (var r in _rulesByLhs[symbol])
                    {
                        if (seen.Add(Item(r, 0)))
                        {
                            items.Add(Item(r, 0));
                        }
                    }
                }
            }
            return items;
        }

        #endregion

        #region Lookaheads

        /// <summary>LR(1) closure: every item with its set of lookaheads.</summary>
        private Dictionary<int, HashSet<int>> Closure1(IEnumerable<KeyValuePair<int, HashSet<int>>> kernel)
        {
            // A worklist closure: an item is queued again whenever its lookahead set grows, so
            // lookaheads found by a later path still reach the items it adds.
            var result = new Dictionary<int, HashSet<int>>();
            var work = new Queue<int>();
            foreach (var pair in kernel)
            {
                result[pair.Key] = new HashSet<int>(pair.Value);
                work.Enqueue(pair.Key);
            }

            while (work.Count > 0)
            {
                int item = work.Dequeue();
                int symbol = SymbolAfterDot(item, out bool atEnd);
                if (atEnd || symbol >= 0)
                {
                    continue;
                }

                var lookaheads = new HashSet<int>();
                // The added items get FIRST of what follows the nonterminal, plus the item's own
                // lookaheads when that rest is nullable; for A -> . B c, the rules of B get
                // lookahead c.
                AddFirst(_rules[RuleOf(item)].rhs, DotOf(item) + 1, result[item], lookaheads);
                foreach (var r in _rulesByLhs[symbol])
                {
                    int added = Item(r, 0);
                    if (!result.TryGetValue(added, out var set))
                    {
                        result[added] = new HashSet<int>(lookaheads);
                        work.Enqueue(added);
                    }
                    else
                    {
                        int count = set.Count;
                        set.UnionWith(lookaheads);
                        if (set.Count != count)
                        {
                            work.Enqueue(added);
                        }
                    }
                }
            }
            return result;
        }

        private List<Dictionary<int, HashSet<int>>> ComputeLookaheads()
        {
            // One empty lookahead set for each kernel item of each state.
            var lookaheads = _kernels.Select(k => k.ToDictionary(i => i, i => new HashSet<int>())).ToList();
            var propagation = new List<(int FromState, int FromItem, int ToState, int ToItem)>();

            // $accept: . start EOF is followed by nothing; EOF stands in for it
            lookaheads[0][Item(1, 0)].Add(0);

            for (int s = 0; s < _kernels.Count; s++)
            {
                foreach (var kernelItem in _kernels[s])
                {
                    // Each kernel item is closed with the marker Propagate: real tokens found on
                    // closure items are spontaneous lookaheads, while the marker means the kernel
                    // item's own lookaheads flow through.
                    var closure = Closure1(new[] { new KeyValuePair<int, HashSet<int>>(kernelItem, new HashSet<int> { Propagate }) });
                    foreach (var pair in closure)
                    {
                        int symbol = SymbolAfterDot(pair.Key, out bool atEnd);
                        if (atEnd)
                        {
                            continue;
                        }
                        // Every item that is not complete has a transition on its next symbol,
                        // because BuildLr0 built the transitions from the same closure.
                        int target = _transitions[s][symbol];
                        foreach (var lookahead in pair.Value)
                        {
                            if (lookahead == Propagate)
                            {
                                // Records an edge: this kernel item's lookaheads flow into the
                                // advanced item of the target state.
                                propagation.Add((s, kernelItem, target, pair.Key + 1));
                            }
                            else
                            {
                                // A spontaneous lookahead, added directly to the advanced item in
                                // the target state.
                                lookaheads[target][pair.Key + 1].Add(lookahead);
                            }
                        }
                    }
                }
            }

            // Sets only grow and are bounded by the token count, so repeating over the edges until
            // a pass adds nothing always ends.
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var edge in propagation)
                {
                    var from = lookaheads[edge.FromState][edge.FromItem];
                    var to = lookaheads[edge.ToState][edge.ToItem];
                    int count = to.Count;
                    to.UnionWith(from);
                    changed |= to.Count != count;
                }
            }

            return lookaheads;
        }

        #endregion

        #region Actions

        /// <summary>
        /// An explicit positive prec gives the level and takes the associativity of the first entry
        /// at that level; otherwise the rule uses its rightmost terminal that has an entry; 0 means
        /// the rule has no precedence.
        /// </summary>
        private int RulePrecedence(Rule rule, out Associativity assoc)
        {
            assoc = Associativity.NonAssoc;
            if (rule.prec > 0)
            {
                assoc = _precedence.Values.FirstOrDefault(p => p.Level == rule.prec).Assoc;
                return rule.prec;
            }
            for (int i = rule.rhs.Length - 1; i >= 0; i--)
            {
                if (rule.rhs[i] >= 0 && _precedence.TryGetValue(rule.rhs[i], out var p))
                {
                    assoc = p.Assoc;
                    return p.Level;
                }
            }
            return 0;
        }

        /// <summary>
        /// A shift is stored as the target state, which is always positive because no transition
        /// leads back to state 0; a goto is stored in the goto table; a reduce is stored as the
        /// negative rule number.
        /// </summary>
        private State[] BuildStates(List<Dictionary<int, HashSet<int>>> lookaheads)
        {
            var states = new State[_kernels.Count];
            for (int s = 0; s < _kernels.Count; s++)
            {
                var actions = new Dictionary<int, int>();
                var gotos = new Dictionary<int, int>();
                foreach (var pair in _transitions[s])
                {
                    if (pair.Key >= 0)
                    {
                        actions[pair.Key] = pair.Value;
                    }
                    else
                    {
                        gotos[pair.Key] = pair.Value;
                    }
                }

                // The closure is computed again here, because completed items with an empty right
                // side are not kernel items and appear only in the closure.
                foreach (var pair in Closure1(lookaheads[s]))
                {
                    SymbolAfterDot(pair.Key, out bool atEnd);
                    if (!atEnd)
                    {
                        continue;
                    }
                    int rule = RuleOf(pair.Key);
                    foreach (var token in pair.Value)
                    {
                        AddReduce(s, actions, token, rule);
                    }
                }

                // the error token is no lookahead the input can give
                actions.TryGetValue(_errorToken, out int errorShift);
                actions.Remove(_errorToken);
                // Only a shift on the error token survives: a missing action gives 0, and a reduce
                // (negative) becomes 0.
                states[s] = new State(actions, gotos, errorShift > 0 ? errorShift : 0);
            }
            return states;
        }

        /// <summary>
        /// Example with + at level 1 Left: in E -&gt; E + E . with lookahead +, the rule takes its
        /// level from +, the levels are equal and Left, so the reduce replaces the shift; Right
        /// keeps the shift, and NonAssoc drops the entry.
        /// </summary>
        private void AddReduce(int state, Dictionary<int, int> actions, int token, int rule)
        {
            if (!actions.TryGetValue(token, out int existing))
            {
                actions[token] = -rule;
                return;
            }

            if (existing < 0)
            {
                // reduce/reduce: the rule given first wins
                Conflicts.Add($"state {state}: reduce/reduce on {token} between rules {-existing} and {rule}");
                // Keeps the lower rule number; the conflict is recorded in either case.
                if (rule < -existing)
                {
                    actions[token] = -rule;
                }
                return;
            }

            // shift/reduce
            int rulePrec = RulePrecedence(_rules[rule], out var assoc);
            // Settled without a report only when both the rule and the token have a precedence; a
            // higher token level, or an equal one with Right, keeps the shift.
            if (rulePrec > 0 && _precedence.TryGetValue(token, out var tokenPrec))
            {
                if (rulePrec > tokenPrec.Level || (rulePrec == tokenPrec.Level && assoc == Associativity.Left))
                {
                    actions[token] = -rule;
                }
                else if (rulePrec == tokenPrec.Level && assoc == Associativity.NonAssoc)
                {
                    actions.Remove(token);
                }
                return;
            }
            // Without precedence on both sides the shift stays, and the conflict is recorded.
            Conflicts.Add($"state {state}: shift/reduce on {token} with rule {rule}");
        }

        #endregion
    }
}
