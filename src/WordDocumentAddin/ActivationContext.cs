using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WordDocumentAddin
{
    /// <summary>
    /// An activation context created from the manifest file, with the manifest folder as its
    /// assembly directory. The handle is kept for the life of the add-in.
    /// </summary>
    internal class ActivationContext : IActivationContext
    {
        IntPtr m_hActCtx;
        string m_path;
        string m_manifest;

        public ActivationContext(string path, string manifest)
        {
            m_path = path;
            m_manifest = manifest;

            Kernel32.ACTCTX actctx = new Kernel32.ACTCTX();
            actctx.cbSize = Marshal.SizeOf(typeof(Kernel32.ACTCTX));
            actctx.dwFlags = Kernel32.ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID;
            actctx.lpSource = manifest;
            actctx.lpAssemblyDirectory = path;

            m_hActCtx = Kernel32.CreateActCtx(ref actctx);
            if (m_hActCtx == Kernel32.INVALID_HANDLE_VALUE)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateActCtx failed for manifest " + manifest);
        }

        public string Path { get { return m_path; } }
        public string Manifest { get { return m_manifest; } }

        public IDisposable Activate()
        {
            IntPtr cookie;
            if (!Kernel32.ActivateActCtx(m_hActCtx, out cookie))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "ActivateActCtx failed");
            return new Activation(cookie);
        }

        /// <summary>
        /// Deactivates the context with its cookie when disposed.
        /// </summary>
        class Activation : IDisposable
        {
            IntPtr m_cookie;

            public Activation(IntPtr cookie)
            {
                m_cookie = cookie;
            }

            public void Dispose()
            {
                if (m_cookie != IntPtr.Zero)
                    Kernel32.DeactivateActCtx(0, m_cookie);
                m_cookie = IntPtr.Zero;
            }
        }
    }
}
