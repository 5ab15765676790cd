using System;
using System.Runtime.InteropServices;

namespace SOLROTIA.AutoUpdate
{
    //http://msdn.microsoft.com/en-us/library/bb931441.aspx

    static class VerifyCodeSigning
    {
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        internal static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

        /// <summary>
        /// Returns the raw WinVerifyTrust code, where 0 means the file's signature verified under
        /// the generic verify action.
        /// </summary>
        public static uint WinVerifyTrust(string fileName)
        {
            Guid wintrust_action_generic_verify_v2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            uint result = 0;
            // An empty subject leaves pgKnownSubject zero, so nothing extra is allocated.
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, System.Guid.Empty))
            using (WINTRUST_DATA wd = new WINTRUST_DATA(fileInfo))
            {
                // The action GUID and the trust data are copied to unmanaged memory, which the
                // using blocks free after the call.
                using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))),
                            AllocMethod.HGlobal))
                using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))),
                            AllocMethod.HGlobal))
                {
                    IntPtr pGuid = (IntPtr)guidPtr;
                    IntPtr pWVTData = (IntPtr)wvtDataPtr;

                    Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
                    Marshal.StructureToPtr(wd, pWVTData, true);

                    // WinVerifyTrust verifies signatures as specified by the GUID and Wintrust_Data.
                    result = WinVerifyTrust(IntPtr.Zero, pGuid, pWVTData);
                }
            }
            return result;
        }
    }
}
