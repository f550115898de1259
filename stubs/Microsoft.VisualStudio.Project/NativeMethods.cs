// Replacement for Microsoft.VisualStudio.Project.NativeMethods of Microsoft's Managed Package Framework
// for Projects (MPF), which no registry serves: only the two members that the extension calls.
// It is compiled into the extension's assembly (see README).
using System;

namespace Microsoft.VisualStudio.Project
{
    internal static class NativeMethods
    {
        /// <summary>
        /// IID of IUnknown; a field, as callers pass it by reference.
        /// </summary>
        public static Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        /// <summary>
        /// Maps a Win32 error code to an HRESULT of FACILITY_WIN32.
        /// </summary>
        public static int HRESULT_FROM_WIN32(int error)
        {
            return error <= 0 ? error : unchecked((int)(((uint)error & 0x0000FFFF) | (7 << 16) | 0x80000000));
        }
    }
}
