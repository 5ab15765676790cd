using System;
using System.Text;

using NLog;
using NLog.LayoutRenderers;

namespace SOLROTIA.Logging.Renderer
{
  /// <summary>
  /// Event Key Layout Renderer
  /// </summary>
  [LayoutRenderer("EventKey")]
  public class EventKeyLayoutRenderer : LayoutRenderer
  {
    /// <summary>
    /// Returns an estimate of the numbers of characters
    /// the rendering of a log event will occupy.
    /// </summary>
    /// <param name="logEvent">
    /// Defines the LogEvent that's going to be recorded.
    /// </param>
    /// <returns>
    /// The estimated number of characters.
    /// </returns>
    protected int GetEstimatedBufferSize(LogEventInfo logEvent)
    {
      // Sizing hint for the buffer only. It does not limit what is appended.
      return 16;
    }

    /// <summary>
    /// Appends the event key to the string builder.
    /// </summary>
    /// <param name="builder">
    /// The string builder.
    /// </param>
    /// <param name="logEvent">
    /// Defines the LogEvent that's going to be recorded.
    /// </param>
    /// <exception cref="System.ArgumentNullException">
    /// <paramref name="builder"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="System.ArgumentNullException">
    /// <paramref name="logEvent"/> is <see langword="null"/>.
    /// </exception>
    protected override void Append(StringBuilder builder,
      LogEventInfo logEvent)
    {
      if (builder == null)
        throw new ArgumentNullException("builder");

      if (logEvent == null)
        throw new ArgumentNullException("logEvent");

      // Parameters[0] must be a LogEntry, or the cast throws. When there are no parameters nothing
      // is written.
      if (logEvent.Parameters != null)
      {
        LogEntry entry = (LogEntry)logEvent.Parameters[0];

        // The event key is written as its string value rather than its enum name.
        builder.Append(SOLROTIA.Logging.StringEnum.GetStringValue(entry.EventKey));
      }
    }
  }
}
