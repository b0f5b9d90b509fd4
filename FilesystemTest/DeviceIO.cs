using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FilesystemTest {
    /// <summary>
    /// The Windows calls (kernel32) that the device io test uses.
    /// </summary>
    static class DeviceIO {
        /// <summary>
        /// CTL_CODE is DeviceType &lt;&lt; 16 | Access &lt;&lt; 14 | Function &lt;&lt; 2 | Method,
        /// which gives 0x900C0 and 0x90100 here.
        /// </summary>
        [Flags]
        public enum EIOControlCode : uint {
            // CTL_CODE(FILE_DEVICE_FILE_SYSTEM, 48, METHOD_BUFFERED, FILE_ANY_ACCESS)
            FsctlCreateOrGetObjectId = (0x9 << 16) | (48 << 2),
            // CTL_CODE(FILE_DEVICE_FILE_SYSTEM, 64, METHOD_BUFFERED, FILE_ANY_ACCESS)
            FsctlSisCopyFile = (0x9 << 16) | (64 << 2)
        }

        /// <summary>
        /// The FileShare.ReadWrite (3) and FileMode.Open (3, OPEN_EXISTING) used here pass through
        /// with their Win32 values.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string FileName, FileAccess DesiredAccess, FileShare ShareMode,
            IntPtr SecurityAttributes, FileMode CreationDisposition, int FlagsAndAttributes, IntPtr TemplateFile);

        /// <summary>
        /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(SafeFileHandle Device, EIOControlCode IoControlCode,
            IntPtr InBuffer, int InBufferSize, IntPtr OutBuffer, int OutBufferSize,
            ref int BytesReturned, IntPtr Overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(SafeFileHandle Handle);
    }
}
