using System;
using Common.GateKeeper.Enums;

namespace Common.GateKeeper.Exceptions
{
    /// <summary>
    /// Exception for when the application cannot find a valid license file or connect to the license server.
    /// </summary>
    public class LicenseSourceUnavailableException : Exception
    {
        /// <summary>
        /// Passes a default message on to the string constructor.
        /// </summary>
        public LicenseSourceUnavailableException() : this("License source is unavailable")
        {
        }

        /// <summary>
        /// Every license type other than Floating gets the license-file message.
        /// </summary>
        public LicenseSourceUnavailableException(ENLicenseType type)
            : base(type == ENLicenseType.Floating
                       ? "Cannot connect to license server"
                       : "Cannot find or verify license file")
        {
        }

        public LicenseSourceUnavailableException(string message) : base(message)
        {
        }
    }
}
