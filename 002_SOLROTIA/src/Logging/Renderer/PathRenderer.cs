using System;
using System.Text;

using NLog;
using NLog.LayoutRenderers;

namespace SOLROTIA.Logging.Renderer
{
  /// <summary>
  /// Application Virtual Path Layout Renderer
  /// </summary>
  /// <remarks>
  /// <code>${VirtualPath}</code>
  ///
  /// </remarks>
  [LayoutRenderer("VirtualPath")]
  public sealed class PathRenderer : LayoutRenderer
  {
    /// <summary>
    /// Returns an estimate of the numbers of characters
    /// the rendering of a log event will occupy.
    /// </summary>
    /// <param name="ev">
    /// Defines the LogEvent that's going to be recorded.
    /// </param>
    /// <returns>
    /// The estimated number of characters.
    /// </returns>
    protected int GetEstimatedBufferSize(LogEventInfo ev)
    {
      // Sizing hint only. Nothing is ever appended.
      return 32768;
    }

    /// <summary>
    /// Appends an empty string in place of the Virtual Path to the given StringBuilder.
    /// </summary>
    /// <param name="builder">
    /// The StringBuilder to Append to.
    /// </param>
    /// <param name="ev">
    /// Defines the LogEvent that's going to be recorded.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="builder"/> is <see langword="null"/>.
    /// </exception>
    protected override void Append(StringBuilder builder,
      LogEventInfo ev)
    {
      // must be something wrong if builder = null
      if (builder == null)
        throw new ArgumentNullException("builder");

      // Always appends nothing. ev is never read, so a null event passes.
      builder.Append(String.Empty);
    }
  }
}
