using System;
using System.Runtime.InteropServices;

namespace SolmeRen
{
    /// <summary>
    /// The WINTRUST_DATA structure of WinVerifyTrust, set up to check the signature of one file
    /// without any UI or revocation lookup. The file's WINTRUST_FILE_INFO is copied to unmanaged
    /// memory that pFile points at, which Dispose frees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINTRUST_DATA : IDisposable
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public UiChoice dwUIChoice;
        public RevocationCheckFlags fdwRevocationChecks;
        public UnionChoice dwUnionChoice;
        public IntPtr pFile;
        public StateAction dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public TrustProviderFlags dwProvFlags;
        public UIContext dwUIContext;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwUnionChoice = UnionChoice.File;
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = UiChoice.NoUI;
            fdwRevocationChecks = RevocationCheckFlags.None;
            dwStateAction = StateAction.Ignore;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = TrustProviderFlags.Safer;
            dwUIContext = UIContext.Execute;
        }

        public void Dispose()
        {
            Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
            Marshal.FreeHGlobal(pFile);
        }
    }

    /// <summary>
    /// Unmanaged memory that is freed, in the way it was allocated, when disposed.
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr _pointer;
        private readonly AllocMethod _method;

        public UnmanagedPointer(IntPtr pointer, AllocMethod method)
        {
            _pointer = pointer;
            _method = method;
        }

        public static explicit operator IntPtr(UnmanagedPointer pointer)
        {
            return pointer._pointer;
        }

        public void Dispose()
        {
            if (_pointer == IntPtr.Zero)
                return;
            if (_method == AllocMethod.HGlobal)
                Marshal.FreeHGlobal(_pointer);
            else
                Marshal.FreeCoTaskMem(_pointer);
            _pointer = IntPtr.Zero;
        }
    }
}
