/*
 * Declares the kernel32 CreateFile and CloseHandle imports with the access, sharing, creation and
 * flag constants used to open a device path, plus the SECURITY_ATTRIBUTES layout that CreateFile
 * takes by reference.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace WinUSBInterfaceNamespace
{
    internal sealed class FileIO
    {
        #region DLL Imports

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean CloseHandle(
            SafeFileHandle hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(
            String lpFileName,
            UInt32 dwDesiredAccess,
            UInt32 dwShareMode,
            ref SECURITY_ATTRIBUTES lpSecurityAttributes,
            UInt32 dwCreationDisposition,
            UInt32 dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        #endregion

        internal const UInt32 FILE_ATTRIBUTE_NORMAL = 0x00000080;
        /// <summary>
        /// Only a handle opened with this flag accepts OVERLAPPED read and write requests.
        /// </summary>
        internal const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const UInt32 FILE_SHARE_READ = 0x00000001;
        internal const UInt32 FILE_SHARE_WRITE = 0x00000002;
        internal const UInt32 GENERIC_READ = 0x80000000;
        internal const UInt32 GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// All 32 bits set, which is -1 when read as a signed value.
        /// </summary>
        internal const UInt32 INVALID_HANDLE_VALUE = 0xFFFFFFFF;
        internal const UInt32 OPEN_EXISTING = 3;

        [StructLayout(LayoutKind.Sequential)]
        internal struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Must hold the marshalled size of this structure when it is passed.
            /// </summary>
            internal UInt32 nLength;
            internal IntPtr lpSecurityDescriptor;
            internal UInt32 bInheritHandle;
        }
    }
}
