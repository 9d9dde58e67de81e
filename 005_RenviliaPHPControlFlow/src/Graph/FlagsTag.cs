using System;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Keeps a few bits of flags per block in the blocks' <see cref="Block.Tag"/>, in a range of
    /// bits reserved in the graph for one walk.
    /// </summary>
    /// <typeparam name="TFlags">Flags enum whose values fit in the reserved bits.</typeparam>
    internal readonly struct FlagsTag<TFlags> where TFlags : struct, Enum
    {
        readonly int _shift;
        readonly int _mask;

        FlagsTag(int shift, int bits)
        {
            _shift = shift;
            _mask = (1 << bits) - 1;
        }

        /// <summary>
        /// Reserves <paramref name="bits"/> bits of the tags of <paramref name="graph"/>'s blocks, all
        /// cleared.
        /// </summary>
        public static FlagsTag<TFlags> Allocate(ControlFlowGraph graph, int bits)
        {
            if (graph == null) throw new ArgumentNullException(nameof(graph));

            var shift = graph.ReserveTagBits(bits);
            var tag = new FlagsTag<TFlags>(shift, bits);

            foreach (var block in graph.AllBlocks)
            {
                block.Tag &= ~(tag._mask << shift);
            }

            return tag;
        }

        public TFlags GetFlagsFromTag(Block block)
        {
            var value = (block.Tag >> _shift) & _mask;
            return (TFlags)Enum.ToObject(typeof(TFlags), value);
        }

        public void SetFlagsToTag(Block block, TFlags flags)
        {
            var value = Convert.ToInt32(flags) & _mask;
            block.Tag = (block.Tag & ~(_mask << _shift)) | (value << _shift);
        }
    }
}
