using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using Common.GateKeeper.Enums;
using Common.GateKeeper.Events;

namespace Common.GateKeeper
{
    /// <summary>
    /// <para>Uses the single responsibility principle, specifically just to check if the given license server is still responding to requests.</para>
    /// <para>This class assumes that the application is running in the context of a service (aka server application) and that for
    /// the duration of the life time of the application GateKeeper will remain present and running.</para>
    /// </summary>
    public class GateKeeperWatchDog
    {
        public event EventHandler<LicenseServerEventArgs> LicenseServerStatusChanged;

        /// <summary>
        /// <para>We keep a state of the last reported status of the license server so that we can relay the last
        /// known status, on demand, to any and all interested listeners.</para>
        /// </summary>
        public ENLicenseServerStatus LastKnownLicenseServerStatus { get; private set; } =
            ENLicenseServerStatus.LICENSE_SERVER_UNAVAILABLE;

        /// <summary>
        /// <para>The polling period in milliseconds.</para>
        /// <para>Please treat this value with caution.</para>
        /// <para>If you set this value too low then you might flood FNPLicensingService.exe with unneeded requests.</para>
        /// <para>If you set this value too high (defined as more than once every 20 seconds) then FNPLicensingService.exe sets
        /// its status to "Stalled"</para>
        /// </summary>
        private const int PollingPeriod = 30000;

        private bool _mDoPolling;

        private readonly ReaderWriterLock _mReaderWriterLock = new ReaderWriterLock();

        protected void OnLicenseServerStatusChanged(LicenseServerEventArgs e)
        {
            //Put in additional check to see if the new value differs from a previous one.
            if (e.LicenseServerStatus == LastKnownLicenseServerStatus)
            {
                // Repeated statuses are dropped, so listeners hear only transitions, never every
                // heartbeat.
                return;
            }

            //Make sure that if the status changes while we are changing what the last known
            //license server status is we only return one value.
            lock (this)
            {
                //Update the last know license server status
                LastKnownLicenseServerStatus = e.LicenseServerStatus;
                // The handler runs inside the lock, so a slow listener holds up any other status
                // update.
                LicenseServerStatusChanged?.Invoke(this, e);
            }
        }

        private bool DoPolling
        {
            get
            {
                // Reads and writes of both flags go through the same _mReaderWriterLock, held for
                // the scope of the using block.
                using (new ReaderWriterLockManager(_mReaderWriterLock,
                                                    ReaderWriterLockManager.LockType.Read))
                {
                    return _mDoPolling;
                }
            }
            set
            {
                using (new ReaderWriterLockManager(_mReaderWriterLock,
                                                    ReaderWriterLockManager.LockType.Write))
                {
                    _mDoPolling = value;
                }
            }
        }

        private bool _mBusy;

        private bool Busy
        {
            get
            {
                using (new ReaderWriterLockManager(_mReaderWriterLock,
                                                    ReaderWriterLockManager.LockType.Read))
                {
                    return _mBusy;
                }
            }
            set
            {
                using (new ReaderWriterLockManager(_mReaderWriterLock,
                                                    ReaderWriterLockManager.LockType.Write))
                {
                    _mBusy = value;
                }
            }
        }

        /// <summary>
        /// Checks that a listener is in this class's callbacklist, where the caller attached it,
        /// and optionally invokes all callbacks with the current status.
        /// </summary>
        /// <param name="reportInitialStatus">
        /// If this parameter is equal to true it invokes all
        /// relevant callbacks with the current status to 
        /// initialize the status of the delegate.
        /// </param>
        internal void AddServerStatusChangeListener(bool reportInitialStatus)
        {
            // Throws when no handler is attached to the event.
            if (LicenseServerStatusChanged == null)
            {
                throw new ArgumentNullException(nameof(LicenseServerStatusChanged));
            }

            lock (this)
            {
                if (reportInitialStatus)
                {
                    LicenseServerStatusChanged(this, new LicenseServerEventArgs(LastKnownLicenseServerStatus));
                }
            }
        }

        /// <summary>
        /// Removes an object's LicenseServerEventHandler
        /// from this class's callbacklist.
        /// </summary>
        internal void RemoveServerStatusChangeListener()
        {
            if (LicenseServerStatusChanged == null)
            {
                throw new ArgumentNullException(nameof(LicenseServerStatusChanged));
            }

            LicenseServerStatusChanged -= LicenseServerStatusChanged;
        }

        private Thread _mLicenseSupervisionThread;

        /// <summary>
        /// FlexInterface is the one that does the actual work.
        /// </summary>
        private IFlexInterface _flexInterface;

        private readonly IntPtr _flexJobHandle = IntPtr.Zero;

        private string _licenseHost;

        /// <summary>
        /// The job handle is fixed here and passed to every heartbeat.
        /// </summary>
        internal GateKeeperWatchDog(IFlexInterface flexInterface, IntPtr JobHandle)
        {
            _flexInterface = flexInterface;
            _flexJobHandle = JobHandle;
        }

        internal void StartMonitoring(string host)
        {
            _licenseHost = host;
            // This must be set before the thread starts, or the loop in Run would exit at once.
            DoPolling = true;

            // Checks once on the caller's thread so the status is settled before the thread
            // starts. The default is unavailable, so an unavailable result here raises no event.
            OnLicenseServerStatusChanged(_flexInterface.DoHeartBeat(_flexJobHandle)
                                             ? new
                                                   LicenseServerEventArgs(ENLicenseServerStatus.LICENSE_SERVER_AVAILABLE)
                                             : new
                                                   LicenseServerEventArgs(ENLicenseServerStatus.
                                                                              LICENSE_SERVER_UNAVAILABLE));

            // A background thread does not keep the process alive when the service shuts down.
            _mLicenseSupervisionThread = new Thread(Run)
            {
                Name = "License supervision",
                IsBackground = true
            };
            _mLicenseSupervisionThread.Start();
        }

        internal void Run()
        {
            while (DoPolling)
            {
                OnLicenseServerStatusChanged(_flexInterface.DoHeartBeat(_flexJobHandle)
                                                 ? new
                                                       LicenseServerEventArgs(ENLicenseServerStatus
                                                                                  .LICENSE_SERVER_AVAILABLE)
                                                 : new
                                                       LicenseServerEventArgs(ENLicenseServerStatus
                                                                                  .LICENSE_SERVER_UNAVAILABLE));
                // Checks again so that a stop requested during the heartbeat skips the sleep. A
                // stop requested during the sleep still waits out the rest of the 30 s period.
                if (DoPolling)
                    Thread.Sleep(PollingPeriod);
            }

            // Releases the interface once the loop has exited.
            _flexInterface = null;
        }

        /// <summary>
        /// This only clears the flag. The thread ends after its current heartbeat or sleep, which
        /// can take up to one polling period, and it is not joined.
        /// </summary>
        internal void StopPolling()
        {
            if (!DoPolling)
            {
                return;
            }

            DoPolling = false;
        }
    }
}
