using System;
using System.Text;

using NLog;
using NLog.LayoutRenderers;

namespace SOLROTIA.Logging.Renderer
{
  /// <summary>
  /// Extra Data Layout Renderer
  /// </summary>
  [LayoutRenderer("ExtraData")]
  public class ExtraDataLayoutRenderer : LayoutRenderer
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
      return 1024;
    }

    /// <summary>
    /// Appends the extra data to the string builder.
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

      // Parameters[0] must be a LogEntry. Its ExtraData must not be null, since EncodeString
      // throws on null.
      if (logEvent.Parameters != null)
      {
        LogEntry entry = (LogEntry)logEvent.Parameters[0];

        // Encoded so that line breaks and tabs in the data cannot split the log line or its
        // fields.
        builder.Append(RenderHelper.EncodeString(entry.ExtraData));
      }
    }
  }
}
