/*
 * Decides which lifeboat drives must have storage erased now. A drive reporting EraseNow gets an
 * Eraser at once. Drives in the danger zone start a six-hour clock held in _enteredDangerZone, and
 * get an Eraser only once that clock has run out. The clock is one value shared by all drives and
 * kept between calls, so the same instance must be reused; any call that finds no drive in the
 * zone restarts it. Erasers are appended, never replaced, so the list must be cleared before each
 * call, as EraseAheadThread does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance.EraseAhead;
using SOLROTIA.Config;

namespace SOLROTIA.Maintenance
{
    class GetErasers : CancellableObject
    {
        /// <summary>
        /// The current calendar's MinSupportedDateTime marks "not in the danger zone". Any other
        /// value is the local time the zone was entered.
        /// </summary>
        private DateTime _enteredDangerZone = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;

        private Boolean InDangerZone
        {
            get { return this._enteredDangerZone != CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime; }
        }
        
        /// <summary>
        /// Turns true once the zone was entered more than six hours before now. For example, a zone
        /// entered at 10:00 makes this true for calls after 16:00.
        /// </summary>
        private Boolean EraseNow
        {
            get { return this._enteredDangerZone != CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime && 
                         this._enteredDangerZone.AddHours(6) < DateTime.Now;}
        }
       
        #region Constructors

        public GetErasers(OperationCanceller oc)
            : base(oc)
        {
            Erasers = new List<Eraser>();
        }

        #endregion

        #region Public Properties

        public List<Eraser> Erasers = new List<Eraser>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true on every path that does not throw. The real outcome is carried in Erasers
        /// and in the updated danger-zone timestamp.
        /// </summary>
        public Boolean PopulateErasers()
        {
            var returnValue = false;
            foreach (var lifeboatDrive in LocalMachine.LifeboatDrives)
            {
                try
                {
                    // Drives with no storage are skipped and never count toward the danger zone.
                    if (lifeboatDrive.StorageSize <= 0) { continue; }
                    // This branch leaves returnValue unset, so a drive erased here on its own
                    // neither starts nor keeps the six-hour clock.
                    if (lifeboatDrive.EraseNow)
                    {
                        LANVADEXLogger.Info(LogKey.EraseAhead, "We need to erase this drive now. It's below the danger zone " + lifeboatDrive.Caption + "Current Storage Size " + lifeboatDrive.StorageSize);
                        Erasers.Add(new Eraser(lifeboatDrive.Caption, Canceller));
                    }
                    else if (lifeboatDrive.IsInDangerZone)
                    {
                        // The entry message is logged only while the clock is unset. The clock
                        // itself is set after the loop.
                        if (!this.InDangerZone)
                        {
                            LANVADEXLogger.Info(LogKey.EraseAhead, "This drive entered the danger zone " + lifeboatDrive.Caption);
                        }
                        if (this.EraseNow)
                        {
                            LANVADEXLogger.Info(LogKey.EraseAhead, "6 hours is up and we are still in the danger zone. Make some space.");
                            Erasers.Add(new Eraser(lifeboatDrive.Caption, Canceller));
                        }
                        // Any drive in the zone marks the whole call as in the zone, even when no
                        // Eraser was added for it yet.
                        returnValue = true;
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access, IO and drive-not-ready failures are logged, and the loop moves on to
                    // the next drive.
                    LANVADEXLogger.Error(LogKey.EraseAhead, string.Format("Unable to calculate erase ahead bytes on {0}", lifeboatDrive.Caption), ex);
                }
                catch (System.IO.IOException ex)
                {
                    LANVADEXLogger.Error(LogKey.EraseAhead, string.Format("Unable to calculate erase ahead bytes on {0}", lifeboatDrive.Caption), ex);
                }
                catch (DriveNotReadyException ex)
                {
                    LANVADEXLogger.Error(LogKey.EraseAhead, string.Format("Unable to calculate erase ahead bytes on {0}", lifeboatDrive.Caption), ex);
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and rethrown. This ends the loop and skips the
                    // timestamp update below.
                    LANVADEXLogger.Error(LogKey.EraseAhead, string.Format("Unable to calculate erase ahead bytes on {0}", lifeboatDrive.Caption), ex);
                    throw ex;
                }
            }
            if (!returnValue)
            {
                if (this.InDangerZone)
                {
                    LANVADEXLogger.Info(LogKey.EraseAhead, "We just left the danger zone.");
                }
            }
            
            // The clock is set only when it is not already running, so repeated calls keep the
            // original entry time. A call with no drive in the zone puts it back to the marker.
            if (returnValue)
            {
                if (!this.InDangerZone)
                {
                    this._enteredDangerZone = DateTime.Now;
                }
            }
            else 
            {
                this._enteredDangerZone = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
            }
            return true;
        }
        #endregion
    }
}
