using System;
using Common.GateKeeper.Enums;

namespace Common.GateKeeper.Events
{
    /// <summary>
    /// Event argument object that we use to relay status changed events with.
    /// </summary>
    public class LicenseServerEventArgs : EventArgs
    {
        /// <summary>
        /// The status is set only in the constructor and has no setter, so every handler sees the
        /// same value.
        /// </summary>
        private ENLicenseServerStatus licenseServerStatus;

        public LicenseServerEventArgs(ENLicenseServerStatus newServerStatus)
        {
            licenseServerStatus = newServerStatus;
        }

        public ENLicenseServerStatus LicenseServerStatus
        {
            get { return licenseServerStatus; }
        }
    }
}
