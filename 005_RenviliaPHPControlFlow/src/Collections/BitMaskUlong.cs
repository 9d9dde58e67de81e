using System.Collections;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Collections
{
    /// <summary>
    /// A set of up to 64 small integers (bit indices) kept in a <see cref="ulong"/>.
    /// A mutable struct: keep it in a local or a field.
    /// </summary>
    public struct BitMaskUlong : IEnumerable<int>
    {
        ulong _mask;

        public BitMaskUlong(ulong mask)
        {
            _mask = mask;
        }

        /// <summary>
        /// Whether the bit is set; bits from 64 up are never set.
        /// </summary>
        public bool this[int index]
        {
            readonly get => index >= 0 && index < 64 && (_mask & (1UL << index)) != 0;
            set
            {
                if (index >= 0 && index < 64)
                {
                    _mask = value ? _mask | (1UL << index) : _mask & ~(1UL << index);
                }
            }
        }

        /// <summary>
        /// Sets the bit.
        /// </summary>
        public void Set(int index) => this[index] = true;

        /// <summary>
        /// Sets the lowest <paramref name="count"/> bits (all of them for 64 or more).
        /// </summary>
        public void SetBits(int count) => _mask |= LowBits(count);

        /// <summary>
        /// The bits that are not set.
        /// </summary>
        public readonly ulong Inv => ~_mask;

        public readonly bool IsEmpty => _mask == 0;

        public readonly bool IsSingleBitSet => _mask != 0 && (_mask & (_mask - 1)) == 0;

        /// <summary>
        /// Whether all of the lowest <paramref name="count"/> bits are set.
        /// </summary>
        public readonly bool IsAllSet(int count)
        {
            var low = LowBits(count);
            return (_mask & low) == low;
        }

        static ulong LowBits(int count) => count >= 64 ? ulong.MaxValue : count <= 0 ? 0 : (1UL << count) - 1;

        /// <summary>
        /// The indices of the set bits, ascending.
        /// </summary>
        public readonly IEnumerator<int> GetEnumerator()
        {
            var mask = _mask;
            for (int i = 0; mask != 0; i++, mask >>= 1)
            {
                if ((mask & 1) != 0)
                {
                    yield return i;
                }
            }
        }

        readonly IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
