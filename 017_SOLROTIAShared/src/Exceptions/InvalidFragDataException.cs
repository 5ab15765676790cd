/*
 * Exception for malformed frag bytes: every message starts with a fixed prefix, and a null or
 * empty detail is replaced by a fixed note.
 */
namespace SOLROTIA.Shared.Exceptions {
	public class InvalidFragDataException : System.Exception {
        public readonly long StreamPosition;

        public InvalidFragDataException() : base("Invalid frag data.")
        {
        }

        public InvalidFragDataException(string msg) :
            base(string.Format("Invalid frag data.  {0}", string.IsNullOrEmpty(msg) ? "Null or Empty not allowed" : msg))
        {
        }

        /// <summary>
        /// StreamPosition stays 0 unless this overload is used; Frag.Initialize passes it the
        /// offset of the rejected length field.
        /// </summary>
        public InvalidFragDataException(long streamPosition, string msg)
            : this(msg)
        {
            this.StreamPosition = streamPosition;
        }
	}
}
