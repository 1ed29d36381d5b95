/*
 * Declares the kernel32 entry points the add-in calls and the ACTCTX structure they share.
 * ActivationContext passes the manifest and folder to CreateActCtx and treats INVALID_HANDLE_VALUE
 * as failure. ActivateActCtx's cookie is later passed to DeactivateActCtx. SetLastError lets
 * Marshal.GetLastWin32Error report the failure code.
 */
using System;
using System.Runtime.InteropServices;

namespace WordDocumentAddin
{
    /// <summary>
    /// The kernel32 calls the add-in makes: loading the C++ runtime and the activation context
    /// used for isolated loading.
    /// </summary>
    internal static class Kernel32
    {
        /// <summary>
        /// Sequential layout keeps the fields in the native order. cbSize must be set to
        /// Marshal.SizeOf of this struct before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ACTCTX
        {
            public int cbSize;
            public uint dwFlags;
            public string lpSource;
            public ushort wProcessorArchitecture;
            public ushort wLangId;
            public string lpAssemblyDirectory;
            public string lpResourceName;
            public string lpApplicationName;
            public IntPtr hModule;
        }

        /// <summary>
        /// Tells CreateActCtx that lpAssemblyDirectory is filled in, so dependent files are
        /// resolved from that folder.
        /// </summary>
        public const uint ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID = 0x004;
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateActCtx(ref ACTCTX actctx);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeactivateActCtx(int dwFlags, IntPtr lpCookie);
    }
}
