/*
 * Integration tests for floating licenses. xUnit builds a new instance for each test, so each test
 * gets its own LicenseServer on a loopback port, and Dispose stops it. Each test points a
 * GateKeeper at the server's port@host and checks holders, usage counts, refusals, a forced
 * check-in and server status events. Two tests stop the server early to see how GateKeeper behaves
 * with no server, before or after it connects.
 */
using System;
using System.Collections.Generic;
using Common.GateKeeper.Enums;
using Common.GateKeeper.Events;
using Common.GateKeeper.Exceptions;
using Xunit;

namespace Common.GateKeeper.Tests
{
    /// <summary>
    /// A floating license served by a test server, read through the stand-in lmgr11.dll.
    /// </summary>
    public class FloatingTests : IDisposable
    {
        /// <summary>
        /// Analyzer has a FEATURE line for 5 and an INCREMENT for 3, plus two USER lines. The first
        /// USER line is the current user on this machine, so the this-user and this-host queries
        /// find it. Viewer is held only by a remote user.
        /// </summary>
        private static readonly string LicenseText =
            "SERVER localhost ANY\n" +
            "FEATURE Analyzer BIOPHARM 2.0 permanent 5 SIGN=0\n" +
            "INCREMENT Analyzer BIOPHARM 2.0 permanent 3 SIGN=0\n" +
            "FEATURE Viewer BIOPHARM 1.0 permanent 2 SIGN=0\n" +
            "USER Analyzer " + Environment.UserName + " " + Environment.MachineName + "\n" +
            "USER Analyzer bob lab-pc2\n" +
            "USER Viewer carol lab-pc3\n";

        /// <summary>
        /// The field initializer starts the server, and Dispose stops it, once per test.
        /// </summary>
        private readonly LicenseServer _server = new LicenseServer(LicenseText);

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public void ShowsWhoHoldsAFeature()
        {
            using (var gateKeeper = new GateKeeper(ENLicenseType.Floating, _server.Host))
            {
                // The expected order follows the order of the Analyzer USER lines in the license
                // text.
                Assert.Equal(new[] { Environment.UserName, "bob" }, gateKeeper.GetUsers("Analyzer"));
                Assert.Equal(new[] { Environment.MachineName, "lab-pc2" }, gateKeeper.GetHosts("Analyzer"));
                Assert.Equal(new[] { Environment.UserName + "@" + Environment.MachineName, "bob@lab-pc2" },
                             gateKeeper.GetHostAndUserOfFeature("Analyzer"));
                Assert.True(gateKeeper.UserHasCheckedOutFeature("Analyzer"));
                Assert.True(gateKeeper.HostHasCheckedOutFeature("Analyzer"));
                // Viewer's only holder is carol at lab-pc3, so this machine does not hold it.
                Assert.False(gateKeeper.HostHasCheckedOutFeature("Viewer"));
            }
        }

        [Fact]
        public void FeatureUsageCountsLicensesAndUsers()
        {
            using (var gateKeeper = new GateKeeper(ENLicenseType.Floating, _server.Host))
            {
                var usage = gateKeeper.GetFeatureUsage("Analyzer", "1.0");

                // 8 is the FEATURE count 5 plus the INCREMENT count 3. InUse is 2, one for each
                // Analyzer USER line. Asking for version 1.0 still counts the 2.0 lines.
                Assert.Equal(8, usage.TotalAvailable);
                Assert.Equal(2, usage.InUse);
            }
        }

        [Fact]
        public void UnknownFeatureAndTooNewVersionAreRefused()
        {
            using (var gateKeeper = new GateKeeper(ENLicenseType.Floating, _server.Host))
            {
                Assert.Throws<ArgumentException>(() => gateKeeper.GetUsers("Absent"));
                // 3.0 is newer than the 2.0 on every Analyzer line, so the checkout must be
                // refused with code -21.
                Assert.Equal(-21, Assert.Throws<CheckOutFailedException>(() => gateKeeper.CheckOutLicense("Analyzer", "3.0", 1)).ErrorCode);
            }
        }

        [Fact]
        public void CheckInAllFeaturesOnHostRemovesThatUserAtHost()
        {
            var flex = new FlexInterface();
            // The FlexInterface is passed in so the test can call it directly with the same job
            // handle the GateKeeper uses.
            using (var gateKeeper = new GateKeeper(ENLicenseType.Floating, _server.Host, flex))
            {
                // Removes bob at lab-pc2, which leaves only the local user's entry for Analyzer.
                flex.CheckInAllFeaturesOnHost(gateKeeper.FlexJobHandle, "bob", "lab-pc2", "");

                Assert.Equal(new[] { Environment.UserName + "@" + Environment.MachineName },
                             gateKeeper.GetHostAndUserOfFeature("Analyzer"));
            }
        }

        [Fact]
        public void ServerGoneMakesTheSourceUnavailable()
        {
            using (var gateKeeper = new GateKeeper(ENLicenseType.Floating, _server.Host))
            {
                // The server stops while the GateKeeper is alive. Queries must then throw
                // LicenseSourceUnavailableException, and checkouts must fail with code -15.
                _server.Dispose();

                Assert.Throws<LicenseSourceUnavailableException>(() => gateKeeper.GetAllFeatures());
                Assert.Equal(-15, Assert.Throws<CheckOutFailedException>(() => gateKeeper.CheckOutLicense("Analyzer", "1.0", 1)).ErrorCode);
            }
        }

        [Fact]
        public void ConnectReportsAnAvailableServerOnce()
        {
            var statuses = new List<ENLicenseServerStatus>();
            var gateKeeper = new GateKeeper(ENLicenseType.Floating, _server.Host);
            // The handler is attached before Connect so the status raised by Connect is recorded.
            gateKeeper.LicenseServerStatusChanged += (sender, e) => statuses.Add(e.LicenseServerStatus);

            gateKeeper.Connect();
            // The first poll of the watchdog's thread is the second connection; once it is made,
            // the job is no longer in use there and can be released.
            Assert.True(_server.WaitForConnections(2));

            // Exactly one status, AVAILABLE, must have been raised by Connect and the first poll
            // together.
            Assert.Equal(ENLicenseServerStatus.LICENSE_SERVER_AVAILABLE, Assert.Single(statuses));
            Assert.True(gateKeeper.IsLicenseServerAvailable());
            // Calling the listener directly with true must raise one more status event.
            gateKeeper.ConnectLicenseServerListener(true);
            Assert.Equal(2, statuses.Count);
            gateKeeper.Dispose();
        }

        [Fact]
        public void ConnectToAClosedPortReportsNothing()
        {
            // The server stops before the GateKeeper exists, so Connect meets a closed port.
            _server.Dispose();
            var statuses = new List<ENLicenseServerStatus>();
            // Not disposed: the watchdog's thread is not joined and may still be polling the job.
            var gateKeeper = new GateKeeper(ENLicenseType.Floating, _server.Host);
            gateKeeper.LicenseServerStatusChanged += (sender, e) => statuses.Add(e.LicenseServerStatus);

            gateKeeper.Connect();

            // No event is raised when the server was never reached, and availability reports
            // false.
            Assert.Empty(statuses);
            Assert.False(gateKeeper.IsLicenseServerAvailable());
        }
    }
}
