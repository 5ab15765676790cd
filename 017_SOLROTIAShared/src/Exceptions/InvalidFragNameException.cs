/*
 * Exception for a frag name outside the 8-4-4-4-12 hexadecimal GUID layout; the message quotes the
 * name, or a fixed note when it is null or empty.
 */
using System;

namespace SOLROTIA.Shared.Exceptions {
    public class InvalidFragNameException : Exception {
        public InvalidFragNameException(string name) :
            base(string.Format("Invalid frag name: {0}.  A frag name must be in the following format: hexadecimal digits are arranged in groups of 8, 4, 4, 4, and 12 digits with hyphens between the groups. For example: dddddddd-dddd-dddd-dddd-dddddddddddd", string.IsNullOrEmpty(name) ? "Null or empty not allowed" : name)) {
        }
    }
}
