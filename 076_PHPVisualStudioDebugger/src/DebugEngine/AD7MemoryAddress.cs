/*
 * Stands for a position in a PHP script as a file, a one-based line and an optional function name,
 * and lets the IDE move, compare, name and describe such positions. Each IDebugMemoryContext2 call
 * is forwarded to the matching IDebugCodeContext2 implementation, so both interfaces behave the
 * same. An address never changes its position: Add and Subtract build new instances with the line
 * shifted. The document context is attached afterwards through SetDocumentContext and is the only
 * state that changes.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// A code context of a PHP script: a file and line (or a function) stands for the address.
    /// </summary>
    class AD7MemoryAddress : IDebugCodeContext2
    {
        /// <summary>
        /// Carried into every address that Add and Subtract derive from this one.
        /// </summary>
        private readonly AD7Engine _engine;
        private readonly string _fileName;
        private readonly uint _lineNo;
        private readonly string _functionName;
        /// <summary>
        /// Stays null until SetDocumentContext is called. Addresses made by Add or Subtract start
        /// without one, so their GetDocumentContext reports S_FALSE.
        /// </summary>
        private IDebugDocumentContext2 _documentContext;

        public AD7MemoryAddress(AD7Engine engine, string fileName, uint lineNo, string functionName)
        {
            _engine = engine;
            _fileName = fileName;
            _lineNo = lineNo;
            _functionName = functionName;
        }

        public void SetDocumentContext(IDebugDocumentContext2 documentContext)
        {
            _documentContext = documentContext;
        }

        int IDebugMemoryContext2.Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt) => ((IDebugCodeContext2)this).Add(dwCount, out ppMemCxt);

        int IDebugCodeContext2.Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
        {
            ppMemCxt = new AD7MemoryAddress(_engine, _fileName, _lineNo + (uint)dwCount, _functionName);
            return VSConstants.S_OK;
        }

        int IDebugMemoryContext2.Subtract(ulong dwCount, out IDebugMemoryContext2 ppMemCxt) => ((IDebugCodeContext2)this).Subtract(dwCount, out ppMemCxt);

        int IDebugCodeContext2.Subtract(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
        {
            ppMemCxt = new AD7MemoryAddress(_engine, _fileName, _lineNo - (uint)dwCount, _functionName);
            return VSConstants.S_OK;
        }

        int IDebugMemoryContext2.Compare(enum_CONTEXT_COMPARE Compare, IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext)
            => ((IDebugCodeContext2)this).Compare(Compare, rgpMemoryContextSet, dwMemoryContextSetLen, out pdwMemoryContext);

        /// <summary>
        /// Addresses compare by line within the same file.
        /// </summary>
        int IDebugCodeContext2.Compare(enum_CONTEXT_COMPARE Compare, IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext)
        {
            for (uint i = 0; i < dwMemoryContextSetLen; i++)
            {
                // Contexts of another type or another file never match. File names compare
                // ordinally and ignore case, so "Index.php" and "index.php" count as one file.
                if (!(rgpMemoryContextSet[i] is AD7MemoryAddress other) ||
                    !string.Equals(other._fileName, _fileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                bool matches;
                switch (Compare)
                {
                    case enum_CONTEXT_COMPARE.CONTEXT_EQUAL: matches = _lineNo == other._lineNo; break;
                    case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN: matches = _lineNo < other._lineNo; break;
                    case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN: matches = _lineNo > other._lineNo; break;
                    case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN_OR_EQUAL: matches = _lineNo <= other._lineNo; break;
                    case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN_OR_EQUAL: matches = _lineNo >= other._lineNo; break;
                    // Scope is taken to be the function, and both kinds compare by function name.
                    // Two null names count as equal.
                    case enum_CONTEXT_COMPARE.CONTEXT_SAME_SCOPE:
                    case enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION: matches = _functionName == other._functionName; break;
                    // Any other comparison kind matches the first address in the same file.
                    default: matches = true; break;
                }
                if (matches)
                {
                    pdwMemoryContext = i;
                    return VSConstants.S_OK;
                }
            }
            // S_FALSE with index 0 means nothing matched, so callers must check the return code
            // before they use the index.
            pdwMemoryContext = 0;
            return VSConstants.S_FALSE;
        }

        int IDebugMemoryContext2.GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pinfo) => ((IDebugCodeContext2)this).GetInfo(dwFields, pinfo);

        int IDebugCodeContext2.GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pinfo)
        {
            var info = new CONTEXT_INFO();
            if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS) != 0)
            {
                // The line number serves as the address text and is filled whenever it is asked
                // for. The function and the file are filled only when they are not null.
                info.bstrAddress = _lineNo.ToString();
                info.dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
            }
            if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION) != 0 && _functionName != null)
            {
                info.bstrFunction = _functionName;
                info.dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION;
            }
            if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL) != 0 && _fileName != null)
            {
                info.bstrModuleUrl = _fileName;
                info.dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL;
            }
            // Only the first element of the caller's array is written.
            pinfo[0] = info;
            return VSConstants.S_OK;
        }

        int IDebugMemoryContext2.GetName(out string pbstrName) => ((IDebugCodeContext2)this).GetName(out pbstrName);

        int IDebugCodeContext2.GetName(out string pbstrName)
        {
            pbstrName = _functionName ?? _fileName + "(" + _lineNo + ")";
            return VSConstants.S_OK;
        }

        int IDebugCodeContext2.GetDocumentContext(out IDebugDocumentContext2 ppSrcCxt)
        {
            ppSrcCxt = _documentContext;
            // A null context with S_FALSE tells the IDE that no source document is attached.
            return _documentContext != null ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        int IDebugCodeContext2.GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            // No language GUID is registered for PHP; the name is enough for the IDE to show.
            pbstrLanguage = "PHP";
            return VSConstants.S_OK;
        }
    }
}
