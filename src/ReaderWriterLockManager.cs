using System;
using System.Threading;

namespace Common.GateKeeper
{
    /// <summary>
    /// ReaderWriterLockManager - Manages thread locking. The object using this class must call the Dispose method
    /// when done with the locking to allow other threads to have access.
    /// </summary>
    public sealed class ReaderWriterLockManager : IDisposable
    {
        private ReaderWriterLock mReaderWriterLock;
        /// <summary>
        /// True when the write lock was obtained by upgrading a reader lock; release must then
        /// downgrade rather than release.
        /// </summary>
        private bool mIsUpgradedLock;
        private readonly LockType mLockType;
        private readonly object mLock = new object();
        /// <summary>
        /// Returned by UpgradeToWriterLock; it is needed to restore the reader lock on release.
        /// </summary>
        private LockCookie mLockCookie;
        /// <summary>
        /// False when the calling thread already held a suitable lock on entry; then the outer
        /// holder releases it and this instance leaves it alone.
        /// </summary>
        private bool mOwnsLock;
        private bool mIsDisposed;

        /// <summary>
        /// Lock types.
        /// </summary>
        public enum LockType
        {
            /// <summary>
            /// The read write lock will will be a read lock.
            /// </summary>
            Read,

            /// <summary>
            /// The read write lock will will be a write lock.
            /// </summary>
            Write
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReaderWriterLockManager"/> class. 
        /// Takes a reader writer lock and attempts to obtain a lock of the specified type withing the specified time.
        /// </summary>
        /// <param name="readerWriterLock">
        /// Reader writer lock to establish.
        /// </param>
        /// <param name="lockType">
        /// Type of lock to establish.
        /// </param>
        /// <param name="timeOut">
        /// Time in milliseconds to wait for lock, negative value signifes infinite.
        /// </param>
        public ReaderWriterLockManager(ReaderWriterLock readerWriterLock, LockType lockType, int timeOut = Timeout.Infinite)
        {
            this.mReaderWriterLock = readerWriterLock;
            this.mLockType = lockType;
            this.AquireLock(timeOut);
        }

        /// <summary>
        /// Aquires the specified lock.
        /// </summary>
        /// <param name="timeOut">
        /// Time in milliseconds to wait for lock, negative value signifes infinite.
        /// </param>
        private void AquireLock(int timeOut)
        {
            if (this.mLockType == LockType.Read)
            {
                // Holder checks are per thread. A thread that already holds either lock gets no
                // new acquisition, so nested scopes do not stack reader counts.
                if (!this.mReaderWriterLock.IsReaderLockHeld && !this.mReaderWriterLock.IsWriterLockHeld)
                {
                    // On timeout ReaderWriterLock throws ApplicationException before mOwnsLock is
                    // set, so nothing is released later.
                    this.mReaderWriterLock.AcquireReaderLock(timeOut);
                    this.mOwnsLock = true;
                }
            }
            else if (this.mLockType == LockType.Write)
            {
                // A thread already holding the writer lock reuses it.
                if (!this.mReaderWriterLock.IsWriterLockHeld)
                {
                    // If read lock is held, update to write lock.
                    if (this.mReaderWriterLock.IsReaderLockHeld)
                    {
                        // Other writers may get the lock while the upgrade waits, so state read
                        // under the reader lock can change before this returns.
                        this.mLockCookie = this.mReaderWriterLock.UpgradeToWriterLock(timeOut);
                        this.mIsUpgradedLock = true;
                    }
                    else
                    {
                        this.mReaderWriterLock.AcquireWriterLock(timeOut);
                    }

                    this.mOwnsLock = true;
                }
            }
            else
            {
                // If we receve here programming error, since we have only have two types.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Releases the lock currently held, if any.
        /// </summary>
        private void ReleaseLock()
        {
            if (this.mOwnsLock)
            {
                if (this.mLockType == LockType.Read)
                {
                    // These holder checks apply to the calling thread, so Dispose must run on the
                    // thread that acquired the lock.
                    if (this.mReaderWriterLock.IsReaderLockHeld)
                    {
                        this.mReaderWriterLock.ReleaseReaderLock();
                    }
                }
                else if (this.mLockType == LockType.Write)
                {
                    if (this.mReaderWriterLock.IsWriterLockHeld)
                    {
                        if (this.mIsUpgradedLock)
                        {
                            // Restores the reader lock held before the upgrade, which its outer
                            // owner still releases.
                            this.mReaderWriterLock.DowngradeFromWriterLock(ref this.mLockCookie);
                        }
                        else
                        {
                            this.mReaderWriterLock.ReleaseWriterLock();
                        }
                    }
                }
                else
                {
                    // If we receve here programming error, since we have only have two types.
                    throw new NotSupportedException();
                }

                this.mOwnsLock = false;
            }
        }

        /// <summary>
        /// Releases the lock held by this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            // This tells the GC not to finalize.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor - if GC invokes the destructor the GC has found an referenced object,
        /// this object should be deleted in the destructor based on the diposing flag.
        /// </summary>
        ~ReaderWriterLockManager()
        {
            // False is passed so the finalizer thread never touches the lock; lock ownership
            // belongs to the thread that acquired it.
            this.Dispose(false);
        }

        /// <summary>
        /// Internal cleanup method. Releases the lock and clears the refences.
        /// Controlled by the mDisposed flag.
        /// </summary>
        /// <param name="disposing">
        /// A value indicating if we are disposing the object or if the GC is destroying the object.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Ensures that of concurrent Dispose calls, only one runs the release.
            lock (this.mLock)
            {
                if (!this.mIsDisposed)
                {
                    // Only an explicit Dispose releases the lock; finalization just marks the
                    // instance disposed.
                    if (disposing && this.mReaderWriterLock != null)
                    {
                        // There is not object to delete here, just have to track so we can clean up.
                        // We do clean up here so we know we are calling into a valid locked object, if done in
                        // the destructor we no longer have guarantees.
                        this.ReleaseLock();

                        // Tells GC we are not pointing to anything here.
                        this.mReaderWriterLock = null;
                    }

                    this.mIsDisposed = true;
                }
            }
        }
    }
}
