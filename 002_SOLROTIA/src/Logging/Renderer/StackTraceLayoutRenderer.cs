using System;
using System.Text;

using NLog;
using NLog.LayoutRenderers;

namespace SOLROTIA.Logging.Renderer
{
  /// <summary>
  /// Stack Trace Layout Renderer
  /// </summary>
  [LayoutRenderer("StackTrace")]
  public class StackTraceLayoutRenderer : LayoutRenderer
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
    /// Appends the stack trace to the string builder.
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

      // Parameters[0] must be a LogEntry. Nothing is written when there are no parameters.
      if (logEvent.Parameters != null)
      {
        LogEntry entry = (LogEntry)logEvent.Parameters[0];

        // When IncludeStackTrace is set, the entry must carry an exception, because its StackTrace
        // is read. An exception that was never thrown has a null trace and adds nothing.
        if (entry.IncludeStackTrace && (entry.OccuringException.StackTrace != null))
          builder.Append(RenderHelper.EncodeString(entry.OccuringException.StackTrace));
        else
          builder.Append(String.Empty);
      }
    }
  }
}
