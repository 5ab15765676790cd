/*
 * Exception whose message names the given frag; the name is inserted as given, with no substitute
 * for null or empty.
 */
using System;

namespace SOLROTIA.Shared.Exceptions {
    public class InvalidFragHashException : Exception {
        public InvalidFragHashException(string fragName)
            : base(string.Format("Invalid frag hash for {0}.", fragName)) {
        }
    }
}
