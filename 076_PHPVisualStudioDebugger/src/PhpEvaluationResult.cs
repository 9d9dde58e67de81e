using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PHP.VisualStudio.Debugger.XDebug;
using PHP.Utils;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Contains evaluation result for an expression being evaluated.
    /// </summary>
    internal class PhpEvaluationResult
    {
        /// <summary>
        /// These names act as the FullName of the synthetic container nodes.
        /// </summary>
        internal const string SuperGlobalsContainerName = "Superglobals";
        internal const string ConstantsContainerName = "Constants";

        private readonly string _fullName;
        private readonly string _objRepr;
        private readonly string _typeName;
        private readonly string _exceptionText;
        private readonly string _name;
        private readonly string _className;
        private readonly string _facet;
        private readonly PhpStackFrame _frame;
        private readonly PhpProcess _process;
        private readonly bool _hasChildren;
        private readonly int _childrenCount;
        private readonly long _length;
        private readonly bool _isLocals;
        /// <summary>Eval output contains some side efect output.</summary>
        private readonly bool _isSideEfectInfo;
        /// <summary>Contains error code (0 = none error). If error occured the something wrong was sent to console output!</summary>
        private readonly int _errorCode;

        private readonly long? _objectId;

        private readonly PhpEvaluationResult[] _children;
        public readonly ContainerType _containerType;

        /// <summary>
        /// Children are built lazily on first request and then cached for the life of this
        /// instance.
        /// </summary>
        private IList<PhpEvaluationResult> _childrenEnum;
        private string _objComplete;

        /// <summary>
        /// Count of arrays elements expanded in its string representation.
        /// </summary>
        const int ARRAY_EXPAND_LIMIT = 50;

        /// <summary>
        /// Name of the container holding static members of an object.
        /// </summary>
        public const string StaticContainerName = "::";

        /// <summary>
        /// Gets initial children.
        /// </summary>
        private PhpEvaluationResult[] Children { get { return _children; } }

        /// <summary>
        /// Creates instance of PropertyValue that represents value of a property or a local variable.
        /// </summary>
        /// <param name="process">A session.</param>
        /// <param name="typeName">A name of type of the property.</param>
        /// <param name="fullName">A full name of the property.</param>
        /// <param name="name">A name of the property.</param>
        /// <param name="className">A name of property's type class.</param>
        /// <param name="facet">Contains info about property memeber (b). Null it process a variable or a local variable.</param>
        /// <param name="hasChildren">Indicates whether the object has children.</param>
        /// <param name="childrenCount">Specifies count of child elements.</param>
        public PhpEvaluationResult(
            PhpProcess process,
            string objRepr,
            long length,
            string typeName, string fullName, string name, string className, string facet,
            bool hasChildren,
            int childrenCount,
            PhpStackFrame frame,
            PhpEvaluationResult[] children = null,
            long? objectId = null)
        {
            _process = process;
            _fullName = fullName;
            _frame = frame;
            _objRepr = objRepr;
            _length = length;
            _typeName = typeName;
            _name = name;
            _hasChildren = hasChildren;
            _className = className;
            _facet = facet;
            _children = children;
            _childrenCount = childrenCount;
            _objectId = objectId;
        }

        /// <summary>
        /// This builds a container node with no value of its own. Its children are loaded on demand
        /// from the matching Xdebug context.
        /// </summary>
        public PhpEvaluationResult(PhpProcess process, ContainerType containerType, PhpStackFrame frame)
        {
            _process = process;
            _frame = frame;

            _hasChildren = true;
            _containerType = containerType;
            switch (containerType)
            {
                case PhpEvaluationResult.ContainerType.SuperGlobals:
                    _fullName = SuperGlobalsContainerName;
                    break;

                case PhpEvaluationResult.ContainerType.Constants:
                    _fullName = ConstantsContainerName;
                    break;
            }
        }

        /// <summary>
        /// The locals node is always expandable and owns its children up front, so localProperties
        /// must not be null.
        /// </summary>
        public PhpEvaluationResult(PhpProcess process, PhpStackFrame frame, PhpEvaluationResult[] localProperties)
        {
            _process = process;
            _fullName = "<locals>";
            _frame = frame;

            _hasChildren = true;
            _isLocals = true;
            _children = localProperties;
            _childrenCount = localProperties.Length;
        }

        /// <summary>
        /// Creates error PropertyValue.
        /// </summary>
        public PhpEvaluationResult(PhpProcess process, string exceptionText, string fullName, PhpStackFrame frame, bool sideEfectInfo = false, int errorCode = 0)
        {
            _process = process;
            _fullName = fullName;
            _frame = frame;

            _exceptionText = exceptionText;
            _isSideEfectInfo = sideEfectInfo;
            _errorCode = errorCode;
        }

        public bool IsExpandable
        {
            get
            {
                return _hasChildren;
            }
        }

        /// <summary>
        /// Enumerates children of a compound property value.
        /// </summary>
        public IList<PhpEvaluationResult> GetChildrenEnum(int timeOut)
        {
            // Values that are not expandable return null rather than an empty list.
            if (!IsExpandable)
                return null;

            if (_childrenEnum == null)
            {

                if (IsSuperGlobalsContainer)
                {
                    // query Superglobals
                    PhpEvaluationResult[] children = EnumContextProperties(ContextId.Superglobals, timeOut);
                    if (children == null)
                        return new PhpLocalsEnum(new PhpEvaluationResult[0]);
                    _childrenEnum = new PhpLocalsEnum(children);
                }
                else if (IsConstantsContainer)
                {
                    // query Constants
                    PhpEvaluationResult[] children = EnumContextProperties(ContextId.UserDefinedConstants, timeOut);
                    if (children == null)
                        return new PhpLocalsEnum(new PhpEvaluationResult[0]);
                    _childrenEnum = new PhpLocalsEnum(children);
                }
                else if (_isLocals)
                {
                    // query locals
                    _childrenEnum = new PhpLocalsEnum(_children);
                }
                else
                {
                    // Ordinary values page their children in lazily, and the children passed in at
                    // construction become page 0.
                    _childrenEnum = new PhpEvaluationResultChildrenEnum(this, timeOut, _children);
                }
            }

            return _childrenEnum;
        }

        /// <summary>
        /// The call blocks until the callback runs or about timeOut milliseconds pass, and returns
        /// null on timeout or when FullName is empty.
        /// </summary>
        private PhpEvaluationResult[] GetChildren(int timeOut, int page = -1) {
            PhpEvaluationResult[] children = null;
            // A new event is made for each call, so a callback that arrives late can't signal a
            // later request.
            var childrenEnumed = new AutoResetEvent(false);

            if (String.IsNullOrEmpty(FullName)) {
                return null;
            }

            // synchronously...
            Action<PhpEvaluationResult> callback = (PhpEvaluationResult property) => {
                children = property.Children;
                childrenEnumed.Set();
            };

            PhpExpressionInfo exprInfo = new PhpExpressionInfo(FullName);
            string propName;
            // Expressions that can't be written as a property name are evaluated. Plain names and
            // invalid expressions go through GetProperty.
            if(exprInfo.IsValid && !exprInfo.TryConvertToPropertyName(out propName)) {
                _process.EvaluateText(FullName, _frame, callback, page, false);
            }
            else {
                _process.GetProperty(FullName, _frame, callback, page);
            }

            // The wait runs in 100 ms slices. For example, with timeOut=350 it makes four waits of
            // 100, 100, 100 and 50 ms.
            while (!childrenEnumed.WaitOne(Math.Min(timeOut, 100))) {
                if (timeOut <= 100) {
                    break;
                }

                timeOut -= 100;
            }

            return children;
        }

        private PhpEvaluationResult[] EnumContextProperties(ContextId context, int timeOut)
        {
            PhpEvaluationResult[] properties = null;
            var childrenEnumed = new AutoResetEvent(false);

            // synchronously...
            _process.EnumContextProperties(
                context,                                 // Only available in non-Evaluation context() call.
                (PhpEvaluationResult[] res) => {        // callback
                    properties = res;
                    childrenEnumed.Set();
                }
            );

            while (!childrenEnumed.WaitOne(Math.Min(timeOut, 100)))
            {
                if (timeOut <= 100)
                {
                    break;
                }

                timeOut -= 100;
            }

            return properties;
        }

        /// <summary>
        /// This reports one shared element type, or "array" or "object" when the elements differ.
        /// The check covers only the children already loaded.
        /// </summary>
        private string GetArrayItemType()
        {
            var typeName = "array";
            string itemTypeName = null;
            string itemClassName = null;

            if (_children != null)
            {
                foreach (var item in _children)
                {
                    if (itemTypeName == null)
                    {
                        itemTypeName = item.TypeName;
                        itemClassName = item.ClassName;
                    }
                    else
                    {
                        // A mixed element type makes the result "array". Class names are ignored
                        // after this break, so a class name taken from the first item can still
                        // win.
                        if (itemTypeName != item.TypeName)
                        {
                            // When types are different then present them as array
                            itemTypeName = "array";
                            break;
                        }

                        if (itemClassName != item.ClassName)
                        {
                            // When object classes are different then present them as 'object'
                            itemClassName = "object";
                            break;
                        }
                    }
                }

                // A class name takes precedence over the primitive type name, and an empty array
                // stays "array".
                typeName = itemClassName != null ? itemClassName : itemTypeName;
            }

            return typeName;
        }

        private string VisualizeArray(bool hex, bool showVisualizedItems = false)
        {
            var arraySize = hex ? Utils.NumberToHex(_childrenCount) : _childrenCount.ToString();
            var sb = new StringBuilder();

            sb.Append("{");
            sb.Append(GetArrayItemType());
            sb.Append("[");
            sb.Append(arraySize);
            sb.Append("]}");

            if(showVisualizedItems == true)
            {
                sb.Append(Environment.NewLine);
                // The count is capped by the children actually loaded, by the reported count and
                // by ARRAY_EXPAND_LIMIT. _children must be non-null whenever _childrenCount > 0.
                int toShow = ((_childrenCount > 0) ? Math.Min(Math.Min(_children.Length, _childrenCount), ARRAY_EXPAND_LIMIT) : 0);
                for (int i = 0; i < toShow; i++)
                {
                    var item = _children[i];
                    sb.Append("    [");
                    sb.Append(item.Name);
                    sb.Append("]: ");
                    // Nested arrays are expanded recursively with the same flags, so deep arrays
                    // can produce long text.
                    sb.Append(item.GetStringRepr(hex, showVisualizedItems));
                    sb.AppendLine();
                }

                if(toShow < _childrenCount)
                {
                    // This line appears whenever fewer items were loaded than reported, not only
                    // when the limit is hit.
                    sb.Append($"<More... (The first {toShow} of {_childrenCount} items were displayed.) >");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns string representation of this object.
        /// </summary>
        /// <param name="hex">Indicate whether the representation should be in hex view if possible.</param>
        public string GetStringRepr(bool hex = false, bool showVisualizedItemsForArrays = false)
        {
            var objectIdString = String.Empty;

            if (IsObjectTracked)
            {
                // A tracked object is shown with its id, for example "{Foo}{$3}".
                objectIdString = "{$" + _objectId.ToString() + "}";
            }

            // Any value with a class name is shown as its class name, whatever its type name.
            if (_className != null)
            {
                return "{" + _className + "}" + objectIdString;
            }
            else
            {
                if (IsArray)
                {
                    return VisualizeArray(hex, showVisualizedItemsForArrays);
                }

                if (IsBoolean)
                {
                    // A boolean is false when its text is empty, "0" or "false" in any case, and
                    // true otherwise.
                    return ((!String.IsNullOrEmpty(_objRepr) && !_objRepr.Equals("0", StringComparison.Ordinal) && !_objRepr.Equals("false", StringComparison.OrdinalIgnoreCase)).ToString().ToLowerInvariant());
                }

                if (IsNull)
                {
                    return "null";
                }

                // The fetched full string takes precedence over the possibly cut-off _objRepr.
                if (IsString && _objComplete != null)
                {
                    return _objComplete;
                }

                if (hex)
                {
                    // The hex view is requested for every remaining type, including strings.
                    return Utils.NumberToHex(_objRepr);
                }

                return _objRepr;
            }
        }

        /// <summary>
        /// Create object id for this object. This method evaluate PHP code.
        /// This method should be called just once per StackFrame! <c>DestroyObjectId()</c> should be 
        /// called to cleanup created object.
        /// </summary>
        public bool CreateObjectId()
        {
            // This returns false when an id already exists, so it never creates a second id for
            // the same value.
            if (IsObjectTracked)
            {
                return false;
            }

            var completion = new AutoResetEvent(false);
            const int timeout = 10000;
            bool success = false;
            Action<int?> clb = (objectId) =>
            {
                success = objectId.HasValue;
                completion.Set();
            };

            // _objectId is readonly, so a successful call doesn't change this instance. A new
            // evaluation result is needed to see the id.
            _process.CreateObjectId(FullName, clb);

            int timeOut = timeout;
            // The wait uses 100 ms slices up to 10 seconds. timeOut never drops below 100 here, so
            // only the success flag decides the result.
            while (!completion.WaitOne(Math.Min(timeOut, 100)))
            {
                if (timeOut <= 100)
                {
                    break;
                }

                timeOut -= 100;
            }

            if (timeOut < 0 || !success)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Destroys objec it associated with this object. This method execute PHP code.
        /// </summary>
        public bool DestroyObjectId()
        {
            if (!IsObjectTracked)
            {
                return false;
            }

            // This only sends the request and doesn't wait, so true means the request was sent.
            _process.DestroyObjectId(ObjectId.Value);

            return true;
        }

        public void EnsureCompleteStringRepr(int timeOut)
        {
            if (!IsString)
            {
                return;
            }

            // A Length not greater than the shown text means Xdebug sent the whole string already.
            if (Length <= _objRepr.Length)
            {
                // we already have complete value
                return;
            }

            if (_objComplete != null)
            {
                return;
            }

            var valueRetrived = new AutoResetEvent(false);
            string value = null;

            // The full Length is requested so that Xdebug doesn't cut the value short.
            _process.GetPropertyValue(FullName, Length, _frame, (val) =>
                {
                    value = val;
                    valueRetrived.Set();
                });

            while (!valueRetrived.WaitOne(Math.Min(timeOut, 100)))
            {
                if (timeOut <= 100)
                {
                    break;
                }

                timeOut -= 100;
            }

            // On timeout or a null result nothing is cached, so a later call tries the fetch
            // again.
            if (value != null)
            {
                _objComplete = value;
            }
        }

        #region Properties

        /// <summary>
        /// Gets value as striung.
        /// </summary>
        public string StringRepr { get { return GetStringRepr(false, false); } }

        /// <summary>
        /// Gets value as striung.
        /// </summary>
        public string HexRepr { get { return GetStringRepr(true, false); } }

        /// <summary>
        /// Gets a length of the string object.
        /// </summary>
        public long Length { get { return _length; } }

        /// <summary>
        /// Gets a type name.
        /// </summary>
        public string TypeName { get { return _typeName; } }

        /// <summary>
        /// Gets an exception text.
        /// </summary>
        public string ExceptionText { get { return _exceptionText; } }

        /// <summary>
        /// Gets a full name of this variable or expression.
        /// </summary>
        public string FullName { get { return _fullName; } }
        /// <summary>
        /// Gets a property name.
        /// </summary>
        public string Name { get { return _name; } }
        /// <summary>
        /// Gets a class name if value is an object.
        /// </summary>
        public string ClassName { get { return _className; } }
        /// <summary>
        /// Gest count of child elements.
        /// </summary>
        public int ChildrenCount { get { return _childrenCount; } }
        /// <summary>
        /// True if this is memeber property.
        /// </summary>
        public bool IsMember { get { return _facet != null; } }
        /// <summary>
        /// True if this is public memeber property.
        /// </summary>
        public bool IsPublic { get { return _facet != null && _facet.Contains("public"); } }
        /// <summary>
        /// True if this is private memeber property.
        /// </summary>
        public bool IsPrivate { get { return _facet != null && _facet.Contains("private"); } }
        /// <summary>
        /// True if this is protected memeber property.
        /// </summary>
        public bool IsProtected { get { return _facet != null && _facet.Contains("protected"); } }
        /// <summary>
        /// True if this is static memeber property.
        /// </summary>
        public bool IsStatic { get { return _facet != null && _facet.Contains("static"); } }
        /// <summary>
        /// True if this is readonly property.
        /// </summary>
        public bool IsReadonly { get { return _facet != null && _facet.Contains("readonly"); } }
        /// <summary>
        /// True if this is constant property.
        /// </summary>
        public bool IsConstant { get { return _facet != null && _facet.Contains("constant"); } }

        /// <summary>
        /// True if this value is object of PHP class.
        /// </summary>
        public bool IsObject { get { return "object".Equals(_typeName, StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// True if this value is array.
        /// </summary>
        public bool IsArray { get { return "array".Equals(_typeName, StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// This is true for a value reached by index whose own name has no brackets. It throws if
        /// Name or FullName is null.
        /// </summary>
        public bool IsArrayIndex { get { return !Name.EndsWith("]") && FullName.EndsWith("]"); } }
        /// <summary>
        /// True if type of this value is string.
        /// </summary>
        public bool IsString { get { return "string".Equals(_typeName, StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// True if type of this value is bool.
        /// </summary>
        public bool IsBoolean { get { return "bool".Equals(_typeName, StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// True if type of this value is null.
        /// </summary>
        public bool IsNull { get { return "null".Equals(_typeName, StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// True if object represents static container for static variables of an object.
        /// </summary>
        public bool IsStaticContainer { get { return StaticContainerName.Equals(Name, StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// Can track this object?
        /// </summary>
        public bool CanBeTracked { get { return CanTrackObject(IsObject, IsStaticContainer, Process, Frame); } }

        /// <summary>
        /// True if this variable bound with an object.
        /// </summary>
        public bool IsObjectTracked { get { return _objectId.HasValue; } }
        /// <summary>
        /// Retrieves unique object if for this value. If the value is not tracked then null is returned.
        /// </summary>
        public long? ObjectId { get { return _objectId; } }
        /// <summary>
        /// Frame from which this object comes.
        /// </summary>
        public PhpStackFrame Frame { get { return _frame; } }

        /// <summary>
        /// Debug session.
        /// </summary>
        public PhpProcess Process { get { return _process; } }

        public bool IsSuperGlobalsContainer { get { return _containerType == ContainerType.SuperGlobals; } }
        public bool IsConstantsContainer { get { return _containerType == ContainerType.Constants; } }
        public bool IsLocals { get { return _isLocals; } }
        public bool IsSideEfectInfo { get { return _isSideEfectInfo; } }
        public int ErrorCode { get { return _errorCode; } }

        #endregion

        /// <summary>
        /// The default None marks ordinary values, since only the container constructor sets a
        /// container type.
        /// </summary>
        public enum ContainerType
        {
            None,
            SuperGlobals,
            Constants,
        }

        /// <summary>
        /// Only objects in the top frame, or with no frame, can be tracked, and only when the
        /// process supports it.
        /// </summary>
        public static bool CanTrackObject(bool isObject, bool isStaticContainer, PhpProcess phpProcess, PhpStackFrame frame)
        {
            return isObject &&
                !isStaticContainer &&
                phpProcess.CanTrackObjects && 
                // We cannot track values in stack frame other then top.
                (frame == null || frame.IsTopLevel);
        }

        /// <summary>
        /// This read-only list fetches children a page at a time, and only indexed reads are
        /// supported.
        /// </summary>
        internal class PhpEvaluationResultChildrenEnum : IList<PhpEvaluationResult>
        {
            private readonly int _pageSize;
            private readonly PhpEvaluationResult _parentProperty;
            private readonly PhpEvaluationResult[][] _pages;
            private readonly int _timeout;

            public PhpEvaluationResultChildrenEnum(PhpEvaluationResult property, int timeout, PhpEvaluationResult[] initialPage)
            {
                _pageSize = property.Process.PageSize;
                // This sizes for one extra page. For example, 100 children with a page size of 32
                // give 4 pages, and 64 children give 3 pages, the last one empty.
                _pages = new PhpEvaluationResult[(property.ChildrenCount / _pageSize) + 1][];
                _parentProperty = property;
                _timeout = timeout;
                // An empty first page is left null, so it is fetched on first access.
                if (!Utils.IsNullOrEmpty(initialPage))
                    _pages[0] = initialPage;
            }

            #region IList<Property> Members

            public int Count { get { return _parentProperty.ChildrenCount; } }

            public PhpEvaluationResult this[int index]
            {
                get
                {
                    // An index at or past the page count throws IndexOutOfRangeException here
                    // instead of returning a placeholder.
                    var page = EnsurePage(index);
                    if (page == null)
                    { // Should not happen normally. Process won't provide data for evaluated frame.
                        return new PhpEvaluationResult(_parentProperty.Process, "can not get property", String.Empty, _parentProperty.Frame);
                    }

                    var offset = this.GetPageOffsetFromElementIndex(index);
                    if(offset >= page.Length)
                    {
                        // A page shorter than expected yields an empty placeholder value instead
                        // of an exception.
                        return new PhpEvaluationResult(_parentProperty.Process, null, 0, null, null, null, null, null, false, 0, _parentProperty.Frame, null, null);
                    }
                    return page[offset];
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            private int GetPageIndexFromElementIndex(int index)
            {
                return index / _pageSize;
            }

            private int GetPageOffsetFromElementIndex(int index)
            {
                return index % _pageSize;
            }

            private PhpEvaluationResult[] EnsurePage(int index)
            {
                int pageIndex = GetPageIndexFromElementIndex(index);

                if (_pages[pageIndex] == null)
                {
                    var page = _parentProperty.GetChildren(_timeout, pageIndex);
                    // Failed or empty fetches are not cached, so the next access retries the
                    // request and blocks again.
                    if (!Utils.IsNullOrEmpty(page))
                        _pages[pageIndex] = page;
                }

                return _pages[pageIndex];
            }

            public int IndexOf(PhpEvaluationResult item)
            {
                throw new NotSupportedException();
            }

            public void Insert(int index, PhpEvaluationResult item)
            {
                throw new NotSupportedException();
            }

            public void RemoveAt(int index)
            {
                throw new NotSupportedException();
            }

            public void Add(PhpEvaluationResult item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(PhpEvaluationResult item)
            {
                throw new NotSupportedException();
            }

            public void CopyTo(PhpEvaluationResult[] array, int arrayIndex)
            {
                throw new NotSupportedException();
            }

            public bool IsReadOnly { get { return true; } }

            public bool Remove(PhpEvaluationResult item)
            {
                throw new NotSupportedException();
            }

            public IEnumerator<PhpEvaluationResult> GetEnumerator()
            {
                // Enumeration is unsupported, so callers must use Count and the indexer.
                throw new NotSupportedException();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                throw new NotSupportedException();
            }

            #endregion
        }

        /// <summary>
        /// This is a plain list wrapper for children that are already fully loaded.
        /// </summary>
        internal class PhpLocalsEnum : List<PhpEvaluationResult>
        {
            internal PhpLocalsEnum(IEnumerable<PhpEvaluationResult> collection)
                : base(collection)
            {
            }
        }
    }
}
