/*
 * Exception with a fixed message, reporting that compression could not be forced.
 */
using System;

namespace SOLROTIA.Backup
{
    public class ForcedCompressionFailedException : Exception
    {
        public ForcedCompressionFailedException ()
            : base( "Unable to force compression." ) { }
    }
}
