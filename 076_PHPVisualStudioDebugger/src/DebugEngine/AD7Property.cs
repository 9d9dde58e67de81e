/*
 * Wraps one PhpEvaluationResult as an IDebugProperty2 so that the IDE can show, expand and edit
 * it. ConstructDebugPropertyInfo builds the DEBUG_PROPERTY_INFO the IDE asks for and derives the
 * attributes from the result's flags. EnumChildren wraps each child result in a new AD7Property,
 * passes the frame down and derives each child's writability from the parent. Edits go to the
 * result's process through a callback, and SetValueAsString waits on that callback up to the
 * caller's timeout. Calls that need memory, references or parents return E_NOTIMPL.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// A PHP value as the IDE shows it: a variable, a member or an array item, the Superglobals
    /// and Constants containers, or the result of an evaluated expression. A null result is an
    /// evaluation that gave nothing back.
    /// </summary>
    class AD7Property : IDebugProperty2
    {
        /// <summary>
        /// Passed on to every child property, so a whole expanded tree refers to one frame.
        /// </summary>
        private readonly AD7StackFrame _frame;
        private readonly PhpEvaluationResult _result;
        /// <summary>
        /// Whether the caller allows edits at all. IsWritable narrows this further according to
        /// what the result is.
        /// </summary>
        private readonly bool _writable;

        /// <summary>
        /// The expression was not evaluated because of its side effects; the IDE may offer to
        /// evaluate it anyway.
        /// </summary>
        private readonly bool _uncalculated;

        public AD7Property(AD7StackFrame frame, PhpEvaluationResult result, bool writable, bool uncalculated = false)
        {
            _frame = frame;
            _result = result;
            _writable = writable;
            _uncalculated = uncalculated;
        }

        /// <summary>
        /// A value with an error shows the error text as its value. A string cut short by Xdebug
        /// is fetched whole first, within dwTimeout milliseconds.
        /// </summary>
        public DEBUG_PROPERTY_INFO ConstructDebugPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout)
        {
            var info = new DEBUG_PROPERTY_INFO();
            // Both a missing result and a result that carries exception text count as errors. The
            // code below therefore reads _result members only on the non-error paths, where
            // _result cannot be null.
            bool isError = _result == null || _result.ExceptionText != null;

            if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
            {
                info.bstrFullName = _result?.FullName;
                info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
            }
            if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
            {
                // Falls back to the full name, so a result without a short name still gets a
                // label.
                info.bstrName = _result?.Name ?? _result?.FullName;
                info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
            }
            if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0 && !isError)
            {
                // The class name wins over the type name whenever it is set.
                info.bstrType = _result.ClassName ?? _result.TypeName;
                info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
            }
            if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
            {
                if (isError)
                {
                    info.bstrValue = _result?.ExceptionText ?? string.Empty;
                }
                else if (_result.IsSuperGlobalsContainer || _result.IsConstantsContainer)
                {
                    // The Superglobals and Constants containers have no value of their own, so
                    // their value text is empty.
                    info.bstrValue = string.Empty;
                }
                else
                {
                    // unchecked keeps the cast from failing in a checked build: INFINITE
                    // (0xFFFFFFFF) becomes -1. The complete string is fetched before GetStringRepr
                    // runs, so the text shown is not the shortened one.
                    _result.EnsureCompleteStringRepr(unchecked((int)dwTimeout));
                    // Radix 16 is the IDE's hexadecimal mode. Any other radix gives the default
                    // form.
                    info.bstrValue = _result.GetStringRepr(dwRadix == 16, false);
                }
                info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
            }
            if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
            {
                info.dwAttrib = GetAttributes(isError);
                info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
            }
            if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
            {
                // Returning this instance lets the IDE later call EnumChildren and
                // SetValueAsString on the same row.
                info.pProperty = this;
                info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
            }
            return info;
        }

        private enum_DBG_ATTRIB_FLAGS GetAttributes(bool isError)
        {
            if (isError)
            {
                // An error is always read-only, whatever _writable says.
                var errorAttributes = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR | enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_READONLY;
                // The side-effect flag needs both the constructor's uncalculated flag and a result
                // marked IsSideEfectInfo. Either one alone leaves a plain error.
                if (_uncalculated && _result != null && _result.IsSideEfectInfo)
                {
                    errorAttributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_SIDE_EFFECT;
                }
                return errorAttributes;
            }

            enum_DBG_ATTRIB_FLAGS attributes = 0;
            if (_result.IsExpandable)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;
            }
            if (!IsWritable)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_READONLY;
            }
            // Only one access flag is set, and they are checked from private to public, so a
            // result marked both private and public shows as private.
            if (_result.IsPrivate)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PRIVATE;
            }
            else if (_result.IsProtected)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PROTECTED;
            }
            else if (_result.IsPublic)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PUBLIC;
            }
            if (_result.IsStatic)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_STORAGE_STATIC;
            }
            if (_result.IsConstant)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_TYPE_CONSTANT;
            }
            if (_result.IsString)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING;
            }
            if (_result.IsBoolean)
            {
                attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_BOOLEAN;
                // The true flag follows the string form exactly. Only the text "true" sets it, so
                // a Boolean with any other text shows as false.
                if (_result.StringRepr == "true")
                {
                    attributes |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_BOOLEAN_TRUE;
                }
            }
            return attributes;
        }

        /// <summary>
        /// Containers, constants and readonly members cannot be assigned, nor can anything the
        /// property was not made writable for.
        /// </summary>
        private bool IsWritable =>
            _writable && _result != null && _result.ExceptionText == null &&
            !_result.IsSuperGlobalsContainer && !_result.IsConstantsContainer && !_result.IsLocals &&
            !_result.IsConstant && !_result.IsReadonly && !string.IsNullOrEmpty(_result.FullName);

        #region IDebugProperty2 Members

        int IDebugProperty2.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
        {
            // Only the first element is filled. The radix and timeout reach the value text as
            // described for ConstructDebugPropertyInfo.
            pPropertyInfo[0] = ConstructDebugPropertyInfo(dwFields, dwRadix, dwTimeout);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Assigns the PHP expression pszValue. Private and protected members are assigned
        /// through an evaluated assignment (property_set cannot reach them), anything else
        /// through property_set. Fails when the process does not confirm within dwTimeout.
        /// </summary>
        int IDebugProperty2.SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
        {
            // Checked first, so an error, a container, a constant or a result without a name is
            // rejected before anything is sent to the process.
            if (!IsWritable)
            {
                return VSConstants.E_FAIL;
            }

            bool success = false;
            var completion = new ManualResetEvent(false);
            // success is written before Set, so once WaitOne returns true, the value read below is
            // the one the callback wrote.
            Action<bool> done = (result) => { success = result; completion.Set(); };
            // A result flagged private or protected goes through SetPrivateProperty, anything else
            // through SetProperty. Both are addressed by FullName in the result's own frame.
            if (_result.IsPrivate || _result.IsProtected)
            {
                _result.Process.SetPrivateProperty(_result.FullName, pszValue, _result.Frame, done);
            }
            else
            {
                _result.Process.SetProperty(_result.FullName, pszValue, _result.Frame, done);
            }
            // A timeout returns E_FAIL even if the callback arrives later and reports success. &&
            // skips reading success when the wait fails.
            return completion.WaitOne(unchecked((int)dwTimeout)) && success ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        int IDebugProperty2.SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Children of a read-only property are read-only too, and so is everything under the
        /// Constants container.
        /// </summary>
        int IDebugProperty2.EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
        {
            // A null result and a null child list both end in S_FALSE with no enumerator.
            var children = _result?.GetChildrenEnum(unchecked((int)dwTimeout));
            if (children == null)
            {
                ppEnum = null;
                return VSConstants.S_FALSE;
            }

            // Children of the Superglobals container may be edited even when the container was not
            // made writable, and nothing under Constants may be. For example, the Superglobals
            // container with _writable false gives children writable true, and the Constants
            // container with _writable true gives false.
            bool writable = (_writable || _result.IsSuperGlobalsContainer) && !_result.IsConstantsContainer;
            var properties = new List<DEBUG_PROPERTY_INFO>();
            foreach (var child in children)
            {
                // Each child is converted right away with the same fields, radix and timeout, so a
                // slow string fetch for one child delays the whole list.
                properties.Add(new AD7Property(_frame, child, writable).ConstructDebugPropertyInfo(dwFields, dwRadix, dwTimeout));
            }
            ppEnum = new AD7PropertyInfoEnum(properties.ToArray());
            return VSConstants.S_OK;
        }

        int IDebugProperty2.GetParent(out IDebugProperty2 ppParent)
        {
            ppParent = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProperty2.GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
        {
            ppDerivedMost = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProperty2.GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
        {
            ppMemoryBytes = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProperty2.GetMemoryContext(out IDebugMemoryContext2 ppMemory)
        {
            ppMemory = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProperty2.GetSize(out uint pdwSize)
        {
            pdwSize = 0;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProperty2.GetReference(out IDebugReference2 ppReference)
        {
            ppReference = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProperty2.GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
        {
            pExtendedInfo = null;
            return VSConstants.E_NOTIMPL;
        }

        #endregion
    }
}
