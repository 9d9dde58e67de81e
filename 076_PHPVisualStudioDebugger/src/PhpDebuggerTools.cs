/*
 * Builds PHP source text that the debugger evaluates in the debuggee: a helper class definition
 * and expressions that call it. The helper keeps weak references to objects keyed by
 * spl_object_id, so an object is tracked with CreateTrackedObjectCode, read back with
 * GetTrackedObjectCode and released with DeleteTrackedObjectCode. The code from
 * GetDebuggerClassCode has to be evaluated first, since the other snippets refer to the class it
 * declares.
 */
namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Provides methods for preparation debugger tools code.
    /// </summary>
    class PhpDebuggerTools
    {
        internal const string DebuggerToolsClassName = "_RenviliaDebuggerTools";
        internal const string TrackObjectMethodName = "to";
        internal const string GetPropertyMethodName = "gp";
        internal const string SetPropertyMethodName = "sp";
        internal const string TrackObjectFullMethodName = DebuggerToolsClassName + "::" + TrackObjectMethodName;
        internal const string GetPropertyFullMethodName = DebuggerToolsClassName + "::" + GetPropertyMethodName;
        internal const string SetPropertyFullMethodName = DebuggerToolsClassName + "::" + SetPropertyMethodName;

        internal const string EvalCachePropertyName = "$ec";
        internal const string EvalCachePropertyFullName = DebuggerToolsClassName + "::" + EvalCachePropertyName;

        /// <summary>
        /// The definition is wrapped in eval and guarded by class_exists, so evaluating it again
        /// does not redeclare the class. gp and sp use ReflectionProperty with setAccessible,
        /// letting private and protected members be read or written; passing true for static makes
        /// them act on the class instead of the instance.
        /// </summary>
        public static string GetDebuggerClassCode()
        {
            return @"eval('if (!class_exists(""" + DebuggerToolsClassName +
@""")){" +
@"class RenviliaEvalError{" +
@"    public $message;" +
@"    function __construct($msg)" +
@"    {" +
@"        $this->message = $msg;" +
@"    }" +
@"}" +
@"    class " + DebuggerToolsClassName +
@"    {" +
@"       public static " + EvalCachePropertyName + ";" +
@"        public static $objectIds = array();" +
@"        static function " + TrackObjectMethodName + @"($obj){" +
@"            $splId = spl_object_id($obj);" +
@"            self::$objectIds[$splId] = WeakReference::create($obj); " +
@"            return $splId;" +
@"        }" +
@"        static function " + GetPropertyMethodName + @"($parentObj, $member, $static){" +
@"            $ref = new ReflectionProperty($parentObj, $member);" +
@"            $ref->setAccessible(true);" +
@"            return $ref->getValue($static ? null : $parentObj);" +
@"        }" +
@"        static function " + SetPropertyMethodName + @"($parentObj, $member, $static, $value){" +
@"            $ref = new ReflectionProperty($parentObj, $member);" +
@"            $ref->setAccessible(true);" +
@"            return $ref->setValue($static ? null : $parentObj, $value);" +
@"        }" +
@"    }" +
@"}')";
        }

        /// <summary>
        /// Gets full name of tracked object with specified id in debugger namespace.
        /// </summary>
        public static string GetTrackedObjectCode(long splId)
        {
            // Reads through the weak reference, so the expression yields null once the object has
            // been collected; splId 7 gives _RenviliaDebuggerTools::$objectIds[7]->get().
            return $"{DebuggerToolsClassName}::$objectIds[{splId}]->get()";
        }

        /// <summary>
        /// Gets code to delete a tracked object.
        /// </summary>
        public static string DeleteTrackedObjectCode(long splId)
        {
            // Overwrites the slot with null instead of unsetting the key.
            return $"{DebuggerToolsClassName}::$objectIds[{splId}] = null";
        }

        /// <summary>
        /// Gets code to create a tracked object based on the specified tracked object name.
        /// </summary>
        /// <param name="objectName">Evaluation.FullName for an object.</param>
        /// <returns>Tracked object.</returns>
        public static string CreateTrackedObjectCode(string objectName)
        {
            // objectName is inserted verbatim, so it must already be a valid PHP expression; the
            // evaluated call returns the object's spl_object_id.
            return TrackObjectFullMethodName + "(" + objectName + ")";
        }
    }
}
