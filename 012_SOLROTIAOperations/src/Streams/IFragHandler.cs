/*
 * Supplies each chunk's fragment output streams and is told when that chunk's fragments are
 * complete.
 */
using SOLROTIA.IO;

namespace SOLROTIA.Operations.Streams
{
  public interface IFragHandler
  {
    NoOSBufferingFileStream[] GetFragStreams(int chunkID);
    void HandleCompleteFrags(int chunkID);
  }
}
