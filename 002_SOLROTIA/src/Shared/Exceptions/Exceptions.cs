using System;

namespace SOLROTIA.Shared.Exceptions
{
  /// <summary>
  /// Thrown in the Frag constructor if the input parameters are missing or incorrect.
  /// </summary>
  public class InvalidFragDataException : Exception
  {
    /// <summary>
    /// Position of the binary reader where the invalid data occurred.
    /// </summary>
    public readonly long StreamPosition;

    public InvalidFragDataException()
      : base("Invalid frag data.")
    { }

    /// <summary>
    /// A null or empty message is replaced by a fixed note, giving "Invalid frag data.  Null or
    /// Empty not allowed".
    /// </summary>
    public InvalidFragDataException(string msg)
      : base(string.Format("Invalid frag data.  {0}", string.IsNullOrEmpty(msg) ? "Null or Empty not allowed" : msg))
    { }

    /// <summary>
    /// StreamPosition stays 0 when any other constructor is used.
    /// </summary>
    public InvalidFragDataException(long streamPosition, string msg)
      : this(msg)
    {
      StreamPosition = streamPosition;
    }
  }

  /// <summary>
  /// Thrown if an invalid frag description is found in the input stream.
  /// </summary>
  public class InvalidFragDescriptionException : Exception
  {
    public InvalidFragDescriptionException()
      : base("Invalid frag data.")
    { }

    public InvalidFragDescriptionException(string msg)
      : base(string.Format("Invalid frag description data.  {0}", string.IsNullOrEmpty(msg) ? "Null or Empty not allowed" : msg))
    { }
  }

  /// <summary>
  /// Thrown if an invalid frag hash is found on the input stream.
  /// </summary>
  public class InvalidFragHashException : Exception
  {
    public InvalidFragHashException(string fragName)
      : base(string.Format("Invalid frag hash for {0}.", fragName))
    { }

  }

  /// <summary>
  /// Thrown if an invalid frag name is found in the input stream.
  /// </summary>
  public class InvalidFragNameException : Exception
  {
    /// <summary>
    /// For example, a null name gives "Invalid frag name: Null or empty not allowed.  A frag name
    /// must be…".
    /// </summary>
    public InvalidFragNameException(string name)
      : base(string.Format("Invalid frag name: {0}.  A frag name must be in the following format: hexadecimal digits are arranged in groups of 8, 4, 4, 4, and 12 digits with hyphens between the groups. For example: dddddddd-dddd-dddd-dddd-dddddddddddd", string.IsNullOrEmpty(name) ? "Null or empty not allowed" : name))
    { }
  }
}
