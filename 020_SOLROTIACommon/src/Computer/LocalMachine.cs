using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Common.Computer
{
    /// <summary>
    /// This machine: its drives, as the runtime reports them, and how strong it is.
    /// </summary>
    public class LocalMachine
    {
        private static readonly HashSet<string> UnusableDrives = new HashSet<string>();
        private static readonly Lazy<double> Rating = new Lazy<double>(GetHardwareRating);

        /// <summary>
        /// The ready fixed drives, in caption order, but for those marked unusable. A new list on
        /// each call.
        /// </summary>
        public static List<LifeboatDrive> LifeboatDrives
        {
            get
            {
                var drives = new List<LifeboatDrive>();
                foreach (System.IO.DriveInfo info in System.IO.DriveInfo.GetDrives())
                {
                    if (info.DriveType != System.IO.DriveType.Fixed || !info.IsReady)
                    {
                        continue;
                    }
                    string name = info.Name;
                    if (name != "/" && (name.Length < 2 || name[1] != ':'))
                    {
                        continue;
                    }
                    var drive = new LifeboatDrive(name);
                    lock (UnusableDrives)
                    {
                        if (UnusableDrives.Contains(drive.VolumeSerialNumber))
                        {
                            continue;
                        }
                    }
                    drives.Add(drive);
                }
                return drives.OrderBy(d => d.Caption).ToList();
            }
        }

        public static List<LifeboatDrive> UsableDrives
        {
            get { return LifeboatDrives; }
        }

        /// <summary>
        /// Leaves the drive out of LifeboatDrives for the rest of the process, as one whose engine
        /// folders could not be verified.
        /// </summary>
        public static void SetDriveUnusable(string volumeSerialNumber)
        {
            lock (UnusableDrives)
            {
                UnusableDrives.Add(volumeSerialNumber);
            }
        }

        /// <summary>
        /// Runs the worker on each drive until it returns false or the canceller is cancelled.
        /// </summary>
        public static void LifeboatDriveLoop(ILifeboatDriveWorker worker, OperationCanceller canceller = null)
        {
            foreach (LifeboatDrive drive in LifeboatDrives)
            {
                if (canceller != null && canceller.IsCancellationPending)
                {
                    return;
                }
                if (!worker.DoDriveWork(drive))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// How strong the machine is: 1.0 for two processors, and sized threads are scaled by it.
        /// </summary>
        public static double HardwareRating
        {
            get { return Rating.Value; }
        }

        public static double GetHardwareRating()
        {
            return Math.Min(Environment.ProcessorCount, 8) / 2.0;
        }

        /// <summary>
        /// The factor by which the engine's throttling waits grow on a weaker machine.
        /// </summary>
        public static double PerfMultiplier
        {
            get { return 1.0 / HardwareRating; }
        }

        public static bool IsXP
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5; }
        }
    }
}
