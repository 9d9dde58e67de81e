/*
 * COM-imported window interface whose only member reads the native window handle through dispatch
 * ID 120.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EnvDTE
{
	[ComImport, Guid("0BEAB46B-4C07-4F94-A8D7-1626020E4E53")]
	[DefaultMember("Caption")]
	[TypeIdentifier]
    public interface Window
    {
	    int HWnd
	    {
		    [DispId(120)]
		    get;
	    }
    }
}
