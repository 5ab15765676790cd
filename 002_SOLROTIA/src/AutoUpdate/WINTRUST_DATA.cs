using System;
using System.Runtime.InteropServices;

namespace SOLROTIA.AutoUpdate
{
    // http://msdn.microsoft.com/en-us/library/aa388205.aspx
    /// <summary>
    /// The trust data WinVerifyTrust reads: check one file, no UI, no revocation check. Only
    /// IntPtr and integer fields, so StructureToPtr with fDeleteOld frees nothing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA : IDisposable
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = 2;             // WTD_UI_NONE
            fdwRevocationChecks = 0;    // WTD_REVOKE_NONE
            dwUnionChoice = 1;          // WTD_CHOICE_FILE
            // The file info is copied to unmanaged memory that Dispose frees.
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = 0;          // WTD_STATEACTION_IGNORE
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = 0;
            dwUIContext = 0;
        }

        /// <summary>
        /// Frees the file info pFile points at, with the path copied into it.
        /// </summary>
        public void Dispose()
        {
            Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
            Marshal.FreeHGlobal(pFile);
        }
    }
}
