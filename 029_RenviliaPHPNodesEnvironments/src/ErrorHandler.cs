/*
 * Interprets HRESULT-style integers, where any negative value is a failure and zero or positive is
 * success, and turns failures into exceptions through Marshal.ThrowExceptionForHR.
 */
using System;

namespace Renvilia.PHP.Nodes.Environments
{
    sealed class ErrorHandler
    {
        public static bool Succeeded(int hr)
        {
            return hr >= 0;
        }

        public static bool Failed(int hr)
        {
            return hr < 0;
        }

        public static int ThrowOnFailure(int hr)
        {
            return ThrowOnFailure(hr, null);
        }

        public static int ThrowOnFailure(int hr, params int[] expectedHRFailure)
        {
            // A failing hr that appears in expectedHRFailure does not throw and is returned, so
            // the caller can branch on it.
            if (ErrorHandler.Failed(hr) && ((expectedHRFailure == null) || (Array.IndexOf<int>(expectedHRFailure, hr) < 0)))
            {
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
            }
            return hr;
        }
    }
}
