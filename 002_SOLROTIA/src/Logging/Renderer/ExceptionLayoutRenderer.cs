using System;
using System.Text;

using NLog;
using NLog.LayoutRenderers;

namespace SOLROTIA.Logging.Renderer
{
  /// <summary>
  /// Exception Layout Renderer 
  /// </summary>
  /// <remarks> Usage: ${Exception}</remarks>
  [LayoutRenderer("Exception")]
  public class ExceptionLayoutRenderer : LayoutRenderer
  {
    /// <summary>
    /// Returns an estimate of the number of characters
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
      // Sizing hint only. Long exception chains may exceed it.
      return 1024;
    }

    /// <summary>
    /// Appends the ExceptionInfo to the given StringBuilder.
    /// </summary>
    /// <param name="builder">
    /// The StringBuilder to Append to.
    /// </param>
    /// <param name="logEvent">
    /// Defines the LogEvent that's going to be recorded.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="builder"/> is <see langword="null"/> or <paramref name="logEvent"/> is <see langword="null"/>.
    /// </exception>
    protected override void Append(StringBuilder builder,
      LogEventInfo logEvent)
    {
      if (builder == null)
        throw new ArgumentNullException("builder");

      if (logEvent == null)
        throw new ArgumentNullException("logEvent");

      // Parameters[0] must be a LogEntry. Unlike the other renderers, this one writes a visible
      // "No Parameters" marker when there are none.
      if (logEvent.Parameters != null)
      {
        LogEntry entry = (LogEntry)logEvent.Parameters[0];

        if (entry.OccuringException != null)
        {
          string exception = BuildOutput(entry.OccuringException);

          Exception innerException = entry.OccuringException.InnerException;

          // Walks the chain of inner exceptions. For example, an outer IOException("Disk full")
          // wrapping ArgumentException("Bad") renders as "IOException(Disk full) -->
          // ArgumentException(Bad)".
          while (innerException != null)
          {
            exception += " --> " + BuildOutput(innerException);

            innerException = innerException.InnerException;
          }

          // Encoding turns CR, LF and tab into markers, so the message stays on one line and
          // inside one tab-separated field.
          builder.Append(RenderHelper.EncodeString(exception));
        }
        else
          builder.Append(String.Empty);
      }
      else
        builder.Append("No Parameters");
    }

    // private helper methods

    private static String BuildOutput(Exception ex)
    {
      return ex.GetType().Name + "(" + ex.Message + ")";
    }
  }
}
