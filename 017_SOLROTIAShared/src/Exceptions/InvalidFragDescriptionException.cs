/*
 * Exception for an unreadable or out-of-range frag description; a null or empty detail gets a
 * fixed note, while the parameterless form uses the frag-data message text.
 */
using System;

namespace SOLROTIA.Shared.Exceptions {
	public class InvalidFragDescriptionException : Exception {
        public InvalidFragDescriptionException() : base("Invalid frag data.")
        {
        }

        public InvalidFragDescriptionException(string msg) :
            base(string.Format("Invalid frag description data.  {0}", string.IsNullOrEmpty(msg) ? "Null or Empty not allowed" : msg))
        {
        }
	}
}
