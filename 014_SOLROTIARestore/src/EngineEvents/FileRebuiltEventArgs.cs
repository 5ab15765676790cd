/*
 * Event data pairing a file name with a completion percentage, both fixed at construction.
 */
using System;

namespace SOLROTIA.Restore.EngineEvents
{
    public class FileRebuiltEventArgs : EventArgs
    {
        public readonly double PercentComplete;

        public string FileName { get; private set; }

        public FileRebuiltEventArgs(string fileName, double percentComplete)
        {
            FileName = fileName;
			PercentComplete = percentComplete;
        }
    }
}
