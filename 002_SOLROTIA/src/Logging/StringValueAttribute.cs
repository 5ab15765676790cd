using System;
using System.Linq.Expressions;

namespace SOLROTIA.Logging
{
  /// <summary>
  /// Attaches a display string to an enum member. AttributeUsage limits it to fields.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  internal sealed class StringValueAttribute : Attribute
  {
    /// <summary>
    /// Initializes a new instance of the StringValueAttribute class.
    /// </summary>
    /// <param name="value"></param>
    public StringValueAttribute(string value)
    {
      _value = value;
    }

    /// <summary>
    /// Holds the string value for a value in an enum. 
    /// </summary>
    private string _value;

    /// <summary>
    /// Gets the string value for a value in an enum.
    /// </summary>
    public string Value
    {
      get { return _value; }
    }
  }
}
