namespace PHP.VisualStudio.Debugger.XDebug
{
    /// <summary>
    /// DBGp commands, named as they appear in the <c>command</c> attribute of a response
    /// (matched without regard to case).
    /// </summary>
    internal enum CommandType
    {
        Unknown,
        Status,
        Run,
        Step_Into,
        Step_Out,
        Step_Over,
        Stop,
        Detach,
        Break,
        Breakpoint_Set,
        Breakpoint_Get,
        Breakpoint_Update,
        Breakpoint_Remove,
        Breakpoint_List,
        Stack_Get,
        Context_Get,
        Property_Set,
        Property_Get,
        Property_Value,
        Feature_Set,
        Feature_Get,
        Eval,
        Stdout,
        Stderr,
        ProxyInit,
        ProxyStop,
        xcmd_get_executable_lines,
    }

    /// <summary>
    /// DBGp context ids as Xdebug numbers them (the <c>-c</c> argument and the <c>context</c>
    /// attribute). None leaves the argument out.
    /// </summary>
    internal enum ContextId
    {
        None = -1,
        Locals = 0,
        Superglobals = 1,
        UserDefinedConstants = 2,
    }

    /// <summary>
    /// DBGp feature names, sent as the enum member name.
    /// </summary>
    internal enum Features
    {
        max_children,
        notify_ok,
        resolved_breakpoints,
    }

    /// <summary>
    /// The <c>-c</c> value of the DBGp stdout and stderr commands.
    /// </summary>
    internal enum StdOutputRedirection
    {
        Disable = 0,
        Copy = 1,
        Redirect = 2,
    }

    /// <summary>
    /// Which stream SetOutputRedirection changes: Output sends stdout, any other stderr.
    /// </summary>
    internal enum StdType
    {
        Output,
        Error,
    }

    /// <summary>
    /// Hit conditions of a DBGp breakpoint (<c>-o</c>); None sends no hit condition.
    /// </summary>
    internal enum HitCondition
    {
        None,
        GreaterOrEqual,
        Equal,
        Mod,
    }
}
