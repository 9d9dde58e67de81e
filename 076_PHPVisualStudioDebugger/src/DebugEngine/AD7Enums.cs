/*
 * Provides COM-style enumerators over a fixed array for the AD7 interfaces. The generic AD7Enum
 * holds the array and a read cursor, and each subclass ties it to one IEnumDebug interface. Next
 * and Skip move the cursor forward and Reset rewinds it. GetCount always reports the whole array,
 * wherever the cursor is. Most subclasses add a Next overload only to turn the interface's ref
 * count parameter into the base class's out parameter.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// The enumerators the AD7 interfaces hand out, over a fixed array.
    /// </summary>
    class AD7Enum<T, I> where I : class
    {
        /// <summary>
        /// Stored by reference from the constructor, so later writes to the caller's array show
        /// through the enumerator.
        /// </summary>
        private readonly T[] _data;
        /// <summary>
        /// Index of the next element Next hands out. It runs from 0 up to _data.Length and is never
        /// moved past it.
        /// </summary>
        private uint _position;

        public AD7Enum(T[] data)
        {
            _data = data;
        }

        public int Clone(out I ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetCount(out uint pcelt)
        {
            pcelt = (uint)_data.Length;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// S_FALSE when fewer than celt elements were left.
        /// </summary>
        public int Next(uint celt, T[] rgelt, out uint celtFetched)
        {
            uint fetched = 0;
            // Copies until celt items are written or the array runs out. With 5 items, the cursor
            // at 3 and celt 4, two items are copied, celtFetched is 2, the cursor ends at 5 and
            // S_FALSE is returned. rgelt needs room for at least celt items.
            while (fetched < celt && _position < _data.Length)
            {
                rgelt[fetched++] = _data[_position++];
            }
            celtFetched = fetched;
            return fetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Reset()
        {
            _position = 0;
            return VSConstants.S_OK;
        }

        public int Skip(uint celt)
        {
            // Overrunning the end clamps the cursor there. With the cursor at 3, length 5 and celt
            // 4, 3 + 4 = 7 > 5, so the cursor becomes 5 and S_FALSE is returned.
            if (_position + celt > _data.Length)
            {
                _position = (uint)_data.Length;
                return VSConstants.S_FALSE;
            }
            _position += celt;
            return VSConstants.S_OK;
        }
    }

    class AD7BoundBreakpointsEnum : AD7Enum<IDebugBoundBreakpoint2, IEnumDebugBoundBreakpoints2>, IEnumDebugBoundBreakpoints2
    {
        public AD7BoundBreakpointsEnum(IDebugBoundBreakpoint2[] breakpoints) : base(breakpoints)
        {
        }

        public int Next(uint celt, IDebugBoundBreakpoint2[] rgelt, ref uint celtFetched)
        {
            // The incoming celtFetched is ignored, because the base Next overwrites it with the
            // number of items copied.
            return Next(celt, rgelt, out celtFetched);
        }
    }

    class AD7ErrorBreakpointsEnum : AD7Enum<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
    {
        public AD7ErrorBreakpointsEnum(IDebugErrorBreakpoint2[] breakpoints) : base(breakpoints)
        {
        }

        public int Next(uint celt, IDebugErrorBreakpoint2[] rgelt, ref uint celtFetched)
        {
            return Next(celt, rgelt, out celtFetched);
        }
    }

    class AD7ThreadEnum : AD7Enum<IDebugThread2, IEnumDebugThreads2>, IEnumDebugThreads2
    {
        public AD7ThreadEnum(IDebugThread2[] threads) : base(threads)
        {
        }

        public int Next(uint celt, IDebugThread2[] rgelt, ref uint celtFetched)
        {
            return Next(celt, rgelt, out celtFetched);
        }
    }

    class AD7FrameInfoEnum : AD7Enum<FRAMEINFO, IEnumDebugFrameInfo2>, IEnumDebugFrameInfo2
    {
        public AD7FrameInfoEnum(FRAMEINFO[] frames) : base(frames)
        {
        }

        public int Next(uint celt, FRAMEINFO[] rgelt, ref uint celtFetched)
        {
            return Next(celt, rgelt, out celtFetched);
        }
    }

    /// <summary>
    /// Has no Next overload: the inherited Next with an out count already matches this interface's
    /// Next, which the other enumerator interfaces declare with a ref count instead.
    /// </summary>
    class AD7PropertyInfoEnum : AD7Enum<DEBUG_PROPERTY_INFO, IEnumDebugPropertyInfo2>, IEnumDebugPropertyInfo2
    {
        public AD7PropertyInfoEnum(DEBUG_PROPERTY_INFO[] properties) : base(properties)
        {
        }
    }
}
