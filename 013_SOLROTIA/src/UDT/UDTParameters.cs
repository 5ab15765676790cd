using SOLROTIA.P2P;

namespace SOLROTIA.UDT
{
    class UDTParameters
    {
        /// <summary>
        /// A process-wide MSS. UDTParameters copies it at construction, so a reduction only reaches
        /// sessions created afterwards.
        /// </summary>
        public static int s_CurrentMSS = 1456;
        public int MSS;
        public int connectionType; // connectiontype

        /* UDT version: Defines the framing format of protocol data. Four versions 
         * have been defined: 
            1. UDT version 3. 
            2. UDT version 3. upward compatible with UDT version 2. 
            3. UDT version 3. downward compatible with UDT version 2. 
            4. UDP based Data Transfer Protocol (UDT). */
        public int UDTVersion = 4;
        public int socketID = 1;
        /// <summary>
        /// 30 * 1024 * 1024 bytes.
        /// </summary>
        public int recvBufferSize = 31457280; // 30M

        public UDTParameters() 
        {
            // need to have MSS before known. 
            MSS = s_CurrentMSS;
        }

        /// <summary>
        /// Steps down from 1456 to 800, then to 400, and stays at 400.
        /// </summary>
        public static void ReduceMSS()
        {
            if (s_CurrentMSS > 800)
                s_CurrentMSS = 800;
            else if (s_CurrentMSS > 400)
                s_CurrentMSS = 400;

            P2PLogger.StaticDebugLog(P2PLogger.LogLevel.LEVEL_8, "MSS reduced to " + s_CurrentMSS);
        }
    }
}
