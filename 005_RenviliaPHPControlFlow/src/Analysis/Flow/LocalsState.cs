using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// What the analysis knows at one point of a routine: the type of each local variable, whether
    /// it is surely initialized, bound by reference or holds a known value, the types found for
    /// expressions by conditions (<c>instanceof</c>, <c>isset</c>, ...), and which functions,
    /// classes, ... are known to exist.
    /// </summary>
    /// <remarks>
    /// States of different points of a routine share one <see cref="CommonState"/>. Where control
    /// flow joins, states are merged: a variable gets the union of the types, and a fact holds only
    /// when it holds in every merged state.
    /// </remarks>
    public sealed class LocalsState
    {
        /// <summary>
        /// What is shared by all the states of one routine analysis.
        /// </summary>
        public sealed class CommonState
        {
            readonly bool[] _used;
            readonly HashSet<VariableName> _ignored = new HashSet<VariableName>();
            Dictionary<VariableName, string> _summaries;

            /// <summary>
            /// The routine's locals.
            /// </summary>
            public LocalsTable Table { get; }

            internal CommonState(LocalsTable table)
            {
                Table = table ?? throw new ArgumentNullException(nameof(table));
                _used = new bool[table.LocalVariables.Length];
            }

            /// <summary>
            /// Index of the variable in <see cref="LocalsTable.LocalVariables"/>, or <c>-1</c> for a
            /// variable the routine does not declare.
            /// </summary>
            public int GetVarIndex(VariableName name) => Table.GetVarIndex(name);

            /// <summary>
            /// Whether <paramref name="expr"/> is a use of a declared local variable (not a property).
            /// </summary>
            public bool IsLocalVar(IExpression expr, out int index)
            {
                if (expr is DirectVarUse varuse && varuse.IsMemberOf == null)
                {
                    index = GetVarIndex(varuse.VarName);
                    return index >= 0;
                }

                index = -1;
                return false;
            }

            /// <summary>
            /// The variable is read somewhere.
            /// </summary>
            internal void SetUsed(int index)
            {
                if (index >= 0) _used[index] = true;
            }

            /// <summary>
            /// The variable is not read (yet), such as a variable bound by <c>global</c>.
            /// </summary>
            public void SetUnused(int index)
            {
                if (index >= 0) _used[index] = false;
            }

            /// <summary>
            /// Every variable may be read, e.g. by <c>compact()</c> or <c>get_defined_vars()</c>.
            /// </summary>
            public void SetAllUsed()
            {
                for (int i = 0; i < _used.Length; i++)
                {
                    _used[i] = true;
                }
            }

            /// <summary>
            /// The variable is not to be checked for use, such as one declared by a doc comment.
            /// </summary>
            public void SetIgnored(VariableName name) => _ignored.Add(name);

            /// <summary>
            /// Whether the variable is never read, and not ignored.
            /// </summary>
            internal bool IsUnused(int index) => index >= 0 && !_used[index] && !_ignored.Contains(Table.LocalVariables[index].Name.Name);

            internal void SetSummary(VariableName name, string summary) => (_summaries ??= new Dictionary<VariableName, string>())[name] = summary;

            internal string GetSummary(VariableName name) => _summaries != null && _summaries.TryGetValue(name, out var summary) ? summary : null;
        }

        [Flags]
        enum VarFlags : byte
        {
            None = 0,
            Initialized = 1,
            Reference = 2,
            HasValue = 4,
        }

        /// <summary>
        /// A fact learned from a condition such as <c>function_exists('f')</c>.
        /// </summary>
        enum Existence : byte
        {
            Exists,
            DoesNotExist,
        }

        readonly TypeRefMask[] _types;
        readonly VarFlags[] _flags;
        readonly object[] _values;
        Dictionary<ILangElement, TypeRefMask> _expressionTypes;
        Dictionary<string, Existence> _facts;

        /// <summary>
        /// What is shared by the states of the routine.
        /// </summary>
        public CommonState Common { get; }

        /// <summary>
        /// The routine's locals.
        /// </summary>
        public LocalsTable Table => Common.Table;

        /// <summary>
        /// The type context of the routine.
        /// </summary>
        public TypeRefContext TypeRefContext => Common.Table.TypeRefContext;

        /// <summary>
        /// A state where no variable is initialized yet.
        /// </summary>
        public LocalsState(LocalsTable table)
            : this(new CommonState(table))
        {
        }

        LocalsState(CommonState common)
        {
            Common = common;

            var count = common.Table.LocalVariables.Length;
            _types = new TypeRefMask[count];
            _flags = new VarFlags[count];
            _values = new object[count];
        }

        #region Copying, merging

        /// <summary>
        /// A copy of this state.
        /// </summary>
        public LocalsState Clone()
        {
            var clone = new LocalsState(Common);
            clone.CopyFrom(this);
            return clone;
        }

        /// <summary>
        /// Makes this state equal to <paramref name="other"/>, a state of the same routine.
        /// </summary>
        public void CopyFrom(LocalsState other)
        {
            CheckSameRoutine(other);

            if (ReferenceEquals(other, this))
            {
                return;
            }

            Array.Copy(other._types, _types, _types.Length);
            Array.Copy(other._flags, _flags, _flags.Length);
            Array.Copy(other._values, _values, _values.Length);
            _expressionTypes = other._expressionTypes != null ? new Dictionary<ILangElement, TypeRefMask>(other._expressionTypes, SemanticComparer.Instance) : null;
            _facts = other._facts != null ? new Dictionary<string, Existence>(other._facts, StringComparer.Ordinal) : null;
        }

        /// <summary>
        /// A new state for the join of this state and <paramref name="other"/>.
        /// </summary>
        public LocalsState Merge(LocalsState other)
        {
            var result = Clone();
            result.MergeFrom(other);
            return result;
        }

        /// <summary>
        /// Joins <paramref name="other"/> into this state: variables get the union of the types, are
        /// initialized only when initialized in both, a reference when a reference in either, and
        /// keep a value only when it is the same in both. Expression types and facts are kept only
        /// when known in both.
        /// </summary>
        public void MergeFrom(LocalsState other)
        {
            CheckSameRoutine(other);

            if (ReferenceEquals(other, this))
            {
                return;
            }

            for (int i = 0; i < _types.Length; i++)
            {
                _types[i] |= other._types[i];

                var flags = (_flags[i] & other._flags[i] & (VarFlags.Initialized | VarFlags.HasValue)) | ((_flags[i] | other._flags[i]) & VarFlags.Reference);
                if ((flags & VarFlags.HasValue) != 0 && !Equals(_values[i], other._values[i]))
                {
                    flags &= ~VarFlags.HasValue;
                }

                if ((flags & VarFlags.HasValue) == 0)
                {
                    _values[i] = null;
                }

                _flags[i] = flags;
            }

            if (_expressionTypes != null)
            {
                if (other._expressionTypes == null)
                {
                    _expressionTypes = null;
                }
                else
                {
                    foreach (var pair in new List<KeyValuePair<ILangElement, TypeRefMask>>(_expressionTypes))
                    {
                        if (other._expressionTypes.TryGetValue(pair.Key, out var otherType))
                        {
                            _expressionTypes[pair.Key] = pair.Value | otherType;
                        }
                        else
                        {
                            _expressionTypes.Remove(pair.Key);
                        }
                    }
                }
            }

            if (_facts != null)
            {
                if (other._facts == null)
                {
                    _facts = null;
                }
                else
                {
                    foreach (var pair in new List<KeyValuePair<string, Existence>>(_facts))
                    {
                        if (!other._facts.TryGetValue(pair.Key, out var fact) || fact != pair.Value)
                        {
                            _facts.Remove(pair.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whether merging <paramref name="other"/> into this state would change nothing.
        /// </summary>
        internal bool Includes(LocalsState other)
        {
            CheckSameRoutine(other);

            for (int i = 0; i < _types.Length; i++)
            {
                if ((_types[i] | other._types[i]) != _types[i])
                {
                    return false;
                }

                // merging may clear the initialized and value flags, and add the reference flag
                var flags = _flags[i];
                if ((flags & VarFlags.Initialized) != 0 && (other._flags[i] & VarFlags.Initialized) == 0) return false;
                if ((flags & VarFlags.Reference) == 0 && (other._flags[i] & VarFlags.Reference) != 0) return false;
                if ((flags & VarFlags.HasValue) != 0 && ((other._flags[i] & VarFlags.HasValue) == 0 || !Equals(_values[i], other._values[i]))) return false;
            }

            if (_expressionTypes != null)
            {
                foreach (var pair in _expressionTypes)
                {
                    if (other._expressionTypes == null || !other._expressionTypes.TryGetValue(pair.Key, out var otherType) || (pair.Value | otherType) != pair.Value)
                    {
                        return false;
                    }
                }
            }

            if (_facts != null)
            {
                foreach (var pair in _facts)
                {
                    if (other._facts == null || !other._facts.TryGetValue(pair.Key, out var fact) || fact != pair.Value)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        void CheckSameRoutine(LocalsState other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            if (other.Common != Common) throw new ArgumentException("The state belongs to another routine.", nameof(other));
        }

        #endregion

        #region Variables

        /// <summary>
        /// Sets the type of a declared variable and marks it initialized; its known value is dropped.
        /// Variables the routine does not declare are ignored.
        /// </summary>
        public void SetVar(VariableName name, TypeRefMask type)
        {
            var index = Common.GetVarIndex(name);
            if (index >= 0)
            {
                SetVarInternal(index, type);
                RemoveVarValue(index);
                _flags[index] |= VarFlags.Initialized;
            }
        }

        /// <summary>
        /// Sets the type of the variable at <paramref name="index"/>, nothing else.
        /// </summary>
        public void SetVarInternal(int index, TypeRefMask type)
        {
            if (index >= 0)
            {
                _types[index] = type;
                Common.Table.AddVarType(index, type);
            }
        }

        /// <summary>
        /// The type of the variable at <paramref name="index"/>, which is read; void for an unknown
        /// variable.
        /// </summary>
        public TypeRefMask GetVarType(int index)
        {
            if (index < 0)
            {
                return default;
            }

            Common.SetUsed(index);
            return _types[index];
        }

        /// <summary>
        /// The type of the variable, which is read.
        /// </summary>
        /// <param name="name">The variable.</param>
        /// <param name="forceExisting">A variable the routine does not declare exists anyway and is of any type (otherwise void).</param>
        /// <param name="uninitialized">A variable that may not be initialized here may be <c>null</c>.</param>
        public TypeRefMask GetVarType(VariableName name, bool forceExisting = false, bool uninitialized = false)
        {
            var index = Common.GetVarIndex(name);
            if (index < 0)
            {
                return forceExisting ? TypeRefMask.AnyType : default;
            }

            Common.SetUsed(index);

            var type = _types[index];
            if (uninitialized && (_flags[index] & VarFlags.Initialized) == 0 && !type.IsAnyType)
            {
                type |= TypeRefContext.GetNullTypeMask();
            }

            return type;
        }

        /// <summary>
        /// Marks the variable bound by reference: any code may change it.
        /// </summary>
        public void SetVarRef(VariableName name) => SetVarRef(Common.GetVarIndex(name));

        /// <inheritdoc cref="SetVarRef(VariableName)"/>
        public void SetVarRef(int index)
        {
            if (index >= 0)
            {
                _flags[index] |= VarFlags.Reference | VarFlags.Initialized;
            }
        }

        public void SetVarInitialized(VariableName name, bool initialized) => SetVarInitialized(Common.GetVarIndex(name), initialized);

        public void SetVarInitialized(int index, bool initialized)
        {
            if (index >= 0)
            {
                if (initialized) _flags[index] |= VarFlags.Initialized;
                else _flags[index] &= ~VarFlags.Initialized;
            }
        }

        /// <summary>
        /// Whether the variable is surely initialized here.
        /// </summary>
        public bool IsVarInitialized(int index) => index >= 0 && (_flags[index] & VarFlags.Initialized) != 0;

        /// <summary>
        /// Marks every variable initialized, e.g. after <c>extract()</c>.
        /// </summary>
        public void SetAllInitialized()
        {
            for (int i = 0; i < _flags.Length; i++)
            {
                _flags[i] |= VarFlags.Initialized;
            }
        }

        /// <summary>
        /// The variable is read.
        /// </summary>
        public void SetVarUsed(VariableName name) => Common.SetUsed(Common.GetVarIndex(name));

        /// <summary>
        /// The variable holds the constant <paramref name="value"/>.
        /// </summary>
        public void SetVarValue(VariableName name, object value) => SetVarValueInternal(Common.GetVarIndex(name), value);

        public void SetVarValueInternal(int index, object value)
        {
            if (index >= 0)
            {
                _values[index] = value;
                _flags[index] |= VarFlags.HasValue;
            }
        }

        /// <summary>
        /// The value of the variable is not known anymore.
        /// </summary>
        public void RemoveVarValue(int index)
        {
            if (index >= 0)
            {
                _values[index] = null;
                _flags[index] &= ~VarFlags.HasValue;
            }
        }

        public void SetVarSummary(VariableName name, string summary) => Common.SetSummary(name, summary);

        /// <summary>
        /// The summary of the variable given by a doc comment, or <c>null</c>.
        /// </summary>
        public string GetVarSummary(VariableName name) => Common.GetSummary(name);

        #endregion

        #region Expressions

        /// <summary>
        /// Records the type of an expression, such as <c>$a-&gt;b</c> after <c>$a-&gt;b instanceof C</c>;
        /// a later expression that is the same gets this type.
        /// </summary>
        public void SetExpressionType(IExpression expr, TypeRefMask type)
        {
            if (expr != null)
            {
                (_expressionTypes ??= new Dictionary<ILangElement, TypeRefMask>(SemanticComparer.Instance))[expr] = type;
            }
        }

        public bool TryGetExpressionType(IExpression expr, out TypeRefMask type)
        {
            if (expr != null && _expressionTypes != null && _expressionTypes.TryGetValue(expr, out type))
            {
                return true;
            }

            type = default;
            return false;
        }

        /// <summary>
        /// Forgets the type recorded for the expression, and with <paramref name="indirect"/> also for
        /// the expressions accessing it (<c>$a-&gt;b</c>, <c>$a[0]</c> for <c>$a</c>).
        /// </summary>
        public void RemoveExpressionType(IExpression expr, bool indirect = false)
        {
            if (expr == null || _expressionTypes == null || _expressionTypes.Count == 0)
            {
                return;
            }

            _expressionTypes.Remove(expr);

            if (indirect)
            {
                List<ILangElement> removed = null;
                foreach (var key in _expressionTypes.Keys)
                {
                    for (var e = GetAccessedExpression(key); e != null; e = GetAccessedExpression(e))
                    {
                        if (SemanticComparer.Instance.Equals(e, expr))
                        {
                            (removed ??= new List<ILangElement>()).Add(key);
                            break;
                        }
                    }
                }

                if (removed != null)
                {
                    foreach (var key in removed)
                    {
                        _expressionTypes.Remove(key);
                    }
                }
            }
        }

        static ILangElement GetAccessedExpression(ILangElement expr)
        {
            switch (expr)
            {
                case ItemUse item: return item.Array;
                case VarLikeConstructUse varlike: return varlike.IsMemberOf;
                default: return null;
            }
        }

        #endregion

        #region Routine results

        /// <summary>
        /// A <c>return</c> of a value of the type.
        /// </summary>
        public void FlowThroughReturn(TypeRefMask type) => Common.Table.AddReturnType(type);

        /// <summary>
        /// A <c>yield</c> of a key and a value of the types.
        /// </summary>
        public void FlowThroughYield(TypeRefMask keyType, TypeRefMask valueType) => Common.Table.AddYieldType(keyType, valueType);

        /// <summary>
        /// An <c>eval</c> or an include, which may set any variable to anything.
        /// </summary>
        public void FlowThroughEval(Span span)
        {
            for (int i = 0; i < _types.Length; i++)
            {
                SetVarInternal(i, TypeRefMask.AnyType);
                RemoveVarValue(i);
            }

            SetAllInitialized();
            Common.SetAllUsed();
        }

        #endregion

        #region Existence facts

        static string FactKey(char kind, string name, bool caseSensitive)
        {
            name = name.TrimStart(QualifiedName.Separator);
            return kind + (caseSensitive ? name : name.ToLowerInvariant());
        }

        void SetFact(string key, bool exists)
        {
            (_facts ??= new Dictionary<string, Existence>(StringComparer.Ordinal))[key] = exists ? Existence.Exists : Existence.DoesNotExist;
        }

        bool? GetFact(string key)
        {
            if (_facts != null && _facts.TryGetValue(key, out var fact))
            {
                return fact == Existence.Exists;
            }

            return null;
        }

        public void SetFunctionExists(string name, bool exists) => SetFact(FactKey('f', name, false), exists);

        /// <summary>
        /// Whether the function is known to exist here, known not to exist, or <c>null</c>.
        /// </summary>
        public bool? FunctionExists(string name) => GetFact(FactKey('f', name, false));

        public void SetClassExists(string name, bool exists) => SetFact(FactKey('c', name, false), exists);

        public bool? ClassExists(string name) => GetFact(FactKey('c', name, false));

        public void SetConstantExists(string name, bool exists) => SetFact(FactKey('k', name, true), exists);

        public bool? ConstantExists(string name) => GetFact(FactKey('k', name, true));

        /// <summary>
        /// Records whether a property of <c>$this</c> exists.
        /// </summary>
        public void SetPropertyExists(string name, bool exists) => SetFact(FactKey('p', name, true), exists);

        public bool? PropertyExists(string name) => GetFact(FactKey('p', name, true));

        public void SetMethodExists(string typeName, string methodName, bool exists)
            => SetFact(FactKey('m', typeName.TrimStart(QualifiedName.Separator) + "::" + methodName, false), exists);

        /// <summary>
        /// Whether the method is known to exist on one of the object types of <paramref name="ofType"/>,
        /// else known not to exist on one of them, else <c>null</c>.
        /// </summary>
        public bool? MethodExists(TypeRefMask ofType, string methodName)
        {
            bool? result = null;
            foreach (var t in TypeRefContext.GetObjectTypes(ofType))
            {
                var fact = GetFact(FactKey('m', t.QualifiedName.ToString() + "::" + methodName, false));
                if (fact == true)
                {
                    return true;
                }

                if (fact == false)
                {
                    result = false;
                }
            }

            return result;
        }

        #endregion
    }
}
