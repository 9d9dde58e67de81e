/*
 * Answers the IDE's questions about one source position. It holds a file name, a begin and end
 * position that serve as both the source and the statement range, and the single code context at
 * that position. The constructor links the code context back to this document context. For a file
 * inside a phar, the full name points to an extracted temporary copy when one can be made, while
 * the short name remains the entry's own file name. Compare matches other contexts of this class
 * by file name without case, and for DOCCONTEXT_EQUAL also by begin line.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// A place in a PHP file. A file inside a PHP archive is shown from its temporary copy.
    /// </summary>
    class AD7DocumentContext : IDebugDocumentContext2
    {
        private readonly string _fileName;
        private readonly TEXT_POSITION _begin;
        private readonly TEXT_POSITION _end;
        private readonly AD7MemoryAddress _codeContext;
        private readonly bool _isInPhar;

        public AD7DocumentContext(string fileName, TEXT_POSITION begin, TEXT_POSITION end, AD7MemoryAddress codeContext, bool isInPhar)
        {
            _fileName = fileName;
            _begin = begin;
            _end = end;
            _codeContext = codeContext;
            _isInPhar = isInPhar;
            // Linking here lets the code context return this document context; a null code context
            // is allowed and skipped.
            codeContext?.SetDocumentContext(this);
        }

        public AD7MemoryAddress CodeContext => _codeContext;

        /// <summary>
        /// The file the editor opens: for a phar entry the extracted temporary copy, when the
        /// service can make one.
        /// </summary>
        private string DocumentPath
        {
            get
            {
                if (_isInPhar)
                {
                    // Extraction is attempted on every read of the property. A missing service or
                    // an empty result falls back to the original name.
                    var tempPath = Services.PharFileService?.TryExtractPharFileToTemp(_fileName);
                    if (!string.IsNullOrEmpty(tempPath))
                    {
                        return tempPath;
                    }
                }
                return _fileName;
            }
        }

        int IDebugDocumentContext2.Compare(enum_DOCCONTEXT_COMPARE Compare, IDebugDocumentContext2[] rgpDocContextSet, uint dwDocContextSetLen, out uint pdwDocContext)
        {
            for (uint i = 0; i < dwDocContextSetLen; i++)
            {
                if (rgpDocContextSet[i] is AD7DocumentContext other &&
                    string.Equals(other._fileName, _fileName, StringComparison.OrdinalIgnoreCase) &&
                    (Compare != enum_DOCCONTEXT_COMPARE.DOCCONTEXT_EQUAL || other._begin.dwLine == _begin.dwLine))
                {
                    // The index of the first matching entry is returned.
                    pdwDocContext = i;
                    return VSConstants.S_OK;
                }
            }
            pdwDocContext = 0;
            // S_FALSE with index 0 means no entry matched.
            return VSConstants.S_FALSE;
        }

        int IDebugDocumentContext2.EnumCodeContexts(out IEnumDebugCodeContexts2 ppEnumCodeCxts)
        {
            // The enumeration holds just the one code context given at construction.
            ppEnumCodeCxts = new AD7CodeContextEnum(new IDebugCodeContext2[] { _codeContext });
            return VSConstants.S_OK;
        }

        int IDebugDocumentContext2.GetDocument(out IDebugDocument2 ppDocument)
        {
            // The editor opens the file by name (GetName); there is no document object.
            ppDocument = null;
            return VSConstants.E_FAIL;
        }

        int IDebugDocumentContext2.GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            // Language info comes from the code context, so the document and code contexts always
            // report the same language.
            return ((IDebugCodeContext2)_codeContext).GetLanguageInfo(ref pbstrLanguage, ref pguidLanguage);
        }

        int IDebugDocumentContext2.GetName(enum_GETNAME_TYPE gnType, out string pbstrFileName)
        {
            // GN_NAME and GN_BASENAME give the bare file name of the entry. Every other name type
            // gives DocumentPath, which for a phar entry may be the temporary copy the editor can
            // open.
            pbstrFileName = gnType == enum_GETNAME_TYPE.GN_NAME || gnType == enum_GETNAME_TYPE.GN_BASENAME
                ? System.IO.Path.GetFileName(_fileName)
                : DocumentPath;
            return VSConstants.S_OK;
        }

        int IDebugDocumentContext2.GetSourceRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
        {
            // The source range and the statement range are the same span.
            pBegPosition[0] = _begin;
            pEndPosition[0] = _end;
            return VSConstants.S_OK;
        }

        int IDebugDocumentContext2.GetStatementRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
        {
            pBegPosition[0] = _begin;
            pEndPosition[0] = _end;
            return VSConstants.S_OK;
        }

        int IDebugDocumentContext2.Seek(int nCount, out IDebugDocumentContext2 ppDocContext)
        {
            ppDocContext = null;
            return VSConstants.E_NOTIMPL;
        }
    }

    class AD7CodeContextEnum : AD7Enum<IDebugCodeContext2, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2
    {
        public AD7CodeContextEnum(IDebugCodeContext2[] contexts) : base(contexts)
        {
        }

        public int Next(uint celt, IDebugCodeContext2[] rgelt, ref uint celtFetched)
        {
            // Adapts the ref count parameter of IEnumDebugCodeContexts2.Next to the out parameter
            // of the base class.
            return Next(celt, rgelt, out celtFetched);
        }
    }
}
