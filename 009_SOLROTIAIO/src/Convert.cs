/*
 * Maps the library's own FileAccess enum onto the matching System.IO.FileAccess value, so callers
 * can pass it straight to framework file APIs.
 */
using System;
using System.IO;

namespace SOLROTIA.IO
{
    internal sealed class Convert
    {
        public static System.IO.FileAccess FileAccess(SOLROTIA.IO.FileAccess access)
        {
            switch (access)
            {
                case SOLROTIA.IO.FileAccess.Write:
                    return System.IO.FileAccess.Write;

                case SOLROTIA.IO.FileAccess.Read:
                    return System.IO.FileAccess.Read;

                case SOLROTIA.IO.FileAccess.ReadWrite:
                    return System.IO.FileAccess.ReadWrite;

                // Any other value, such as an unnamed integer cast to the enum, throws rather than
                // falling back to a default access.
                default:
                    throw new InvalidOperationException();
            }
        }
    }
}
