using System.Collections.Generic;

namespace Renvilia.Neon.Model
{
    /// <summary>
    /// A value of a NEON document.
    /// </summary>
    public interface INeonValue
    {
    }

    /// <summary>
    /// A scalar: <c>string</c>, <c>int</c>, <c>long</c>, <c>double</c>, <c>bool</c> or <c>null</c>.
    /// </summary>
    public interface INeonLiteral : INeonValue
    {
        object Value { get; }
    }

    /// <summary>
    /// A mapping or a sequence (a sequence has the keys 0, 1, 2, ...), in document order.
    /// </summary>
    public interface INeonArray : INeonValue
    {
        IReadOnlyList<KeyValuePair<INeonValue, INeonValue>> Values { get; }
    }

    sealed class NeonLiteral : INeonLiteral
    {
        public object Value { get; }

        public NeonLiteral(object value) => Value = value;

        public override string ToString() => Value?.ToString() ?? "null";
    }

    sealed class NeonArray : INeonArray
    {
        readonly List<KeyValuePair<INeonValue, INeonValue>> _values = new List<KeyValuePair<INeonValue, INeonValue>>();

        int _nextIndex;

        public IReadOnlyList<KeyValuePair<INeonValue, INeonValue>> Values => _values;

        public void Add(INeonValue key, INeonValue value)
        {
            if (key == null)
            {
                key = new NeonLiteral(_nextIndex++);
            }
            else if (key is INeonLiteral literal && literal.Value is int index && index >= _nextIndex)
            {
                _nextIndex = index + 1;
            }

            _values.Add(new KeyValuePair<INeonValue, INeonValue>(key, value));
        }
    }

    /// <summary>
    /// An entity, <c>Name(arguments)</c>.
    /// </summary>
    sealed class NeonEntity : INeonValue
    {
        public INeonValue Value { get; }

        public INeonArray Attributes { get; }

        public NeonEntity(INeonValue value, INeonArray attributes)
        {
            Value = value;
            Attributes = attributes;
        }
    }
}
