/*
 * Unit tests that run without a license library. They check which values the FlexInterface.Policy
 * setter accepts, how nested ReaderWriterLockManager scopes take, upgrade and give back a
 * ReaderWriterLock, and that an acquire that times out throws. They also check that
 * CheckOutFailedException survives a BinaryFormatter round trip with its code and message.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Common.GateKeeper.Exceptions;
using Xunit;

namespace Common.GateKeeper.Tests
{
    /// <summary>
    /// The parts that need no license library: the checkout policy, the lock scopes and the
    /// checkout exception.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// Each of the seven single policy constants must round-trip unchanged through the setter.
        /// </summary>
        [Theory]
        [InlineData(FLEX_Communicator.LM_RESTRICTIVE)]
        [InlineData(FLEX_Communicator.LM_QUEUE)]
        [InlineData(FLEX_Communicator.LM_FAILSAFE)]
        [InlineData(FLEX_Communicator.LM_LENIENT)]
        [InlineData(FLEX_Communicator.LM_MANUAL_HEARTBEAT)]
        [InlineData(FLEX_Communicator.LM_RETRY_RESTRICTIVE)]
        [InlineData(FLEX_Communicator.LM_CHECK_BADDATE)]
        public void PolicyTakesEachPolicyConstant(int policy)
        {
            var flex = new FlexInterface { Policy = policy };

            Assert.Equal(policy, flex.Policy);
        }

        [Fact]
        public void PolicyRejectsAnythingElseAndKeepsTheOldValue()
        {
            var flex = new FlexInterface();

            // Two flags joined with | form a value outside the accepted set, so the setter must
            // throw instead of storing it.
            Assert.Throws<System.Exception>(() => flex.Policy = FLEX_Communicator.LM_LENIENT | FLEX_Communicator.LM_MANUAL_HEARTBEAT);
            // A new FlexInterface starts at LM_RESTRICTIVE, and the refused assignment must leave
            // that value in place.
            Assert.Equal(FLEX_Communicator.LM_RESTRICTIVE, flex.Policy);
        }

        [Fact]
        public void NestedReadScopeLeavesTheOuterReaderLockHeld()
        {
            var rwLock = new ReaderWriterLock();
            using (new ReaderWriterLockManager(rwLock, ReaderWriterLockManager.LockType.Read))
            {
                // ReaderWriterLock counts reader acquisitions per thread, so disposing the inner
                // scope must drop only its own count; the outer scope still holds the lock until
                // it is disposed.
                using (new ReaderWriterLockManager(rwLock, ReaderWriterLockManager.LockType.Read))
                {
                }
                Assert.True(rwLock.IsReaderLockHeld);
            }
            Assert.False(rwLock.IsReaderLockHeld);
        }

        [Fact]
        public void WriteScopeInsideReadScopeUpgradesAndDowngradesBack()
        {
            var rwLock = new ReaderWriterLock();
            using (new ReaderWriterLockManager(rwLock, ReaderWriterLockManager.LockType.Read, -1))
            {
                // A plain writer acquire with timeout -1 on a thread that holds a reader lock
                // would wait on itself. The assertions expect an upgrade while this scope lives,
                // and a return to the reader lock once it is disposed.
                using (new ReaderWriterLockManager(rwLock, ReaderWriterLockManager.LockType.Write, -1))
                {
                    Assert.True(rwLock.IsWriterLockHeld);
                }
                Assert.False(rwLock.IsWriterLockHeld);
                Assert.True(rwLock.IsReaderLockHeld);
            }
        }

        [Fact]
        public void TimedOutAcquireThrows()
        {
            var rwLock = new ReaderWriterLock();
            // The thread takes the writer lock and exits without releasing it, so the lock stays
            // writer-held after Join.
            var writer = new Thread(() => rwLock.AcquireWriterLock(-1));
            writer.Start();
            writer.Join();

            // With 10 ms to wait, the read request times out, and ReaderWriterLock throws
            // ApplicationException, which the manager must let through.
            Assert.Throws<System.ApplicationException>(() => new ReaderWriterLockManager(rwLock, ReaderWriterLockManager.LockType.Read, 10));
        }

        [Fact]
        public void CheckOutFailedExceptionKeepsCodeAndMessageThroughSerialization()
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                // Passes only if the exception writes ErrorCode into its serialized data and
                // restores it when deserialized.
                formatter.Serialize(stream, new CheckOutFailedException(-8, "refused"));
                stream.Position = 0;
                var copy = (CheckOutFailedException)formatter.Deserialize(stream);

                Assert.Equal(-8, copy.ErrorCode);
                Assert.Equal("refused", copy.Message);
            }
        }
    }
}
