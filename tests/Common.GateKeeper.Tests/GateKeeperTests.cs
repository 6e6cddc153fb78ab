/*
 * Tests GateKeeper's record of checkouts with no server at all. A private IFlexInterface accepts
 * every checkout and records every check-in. The test compares what Dispose checks in against what
 * was checked out and not returned.
 */
using System;
using System.Collections.Generic;
using Common.GateKeeper.Enums;
using Xunit;

namespace Common.GateKeeper.Tests
{
    /// <summary>
    /// GateKeeper's record of what it has checked out, through a license interface that grants.
    /// </summary>
    public class GateKeeperTests
    {
        [Fact]
        public void DisposeChecksInWhatIsStillCheckedOut()
        {
            var flex = new GrantingFlexInterface();
            // The address is never contacted, because this interface hands back a fixed handle
            // without connecting.
            var gateKeeper = new GateKeeper(ENLicenseType.Floating, "27000@localhost", flex);
            gateKeeper.CheckOutLicense("Analyzer", "1.0", 1);
            // Analyzer is checked out twice, yet the expected list has it once, so a repeated name
            // must be checked in only once.
            gateKeeper.CheckOutLicense("Analyzer", "1.0", 1);
            // A name with a quote character must still be found and removed by CheckInLicense; the
            // expected list shows it is not checked in again.
            gateKeeper.CheckOutLicense("O'Viewer", "1.0", 1);
            gateKeeper.CheckOutLicense("Reporter", "1.0", 1);
            gateKeeper.CheckInLicense("O'Viewer", true);
            // Forget the explicit check-in so that only check-ins made by Dispose are compared.
            flex.CheckedIn.Clear();

            gateKeeper.Dispose();

            // Expected in the order the features were first checked out.
            Assert.Equal(new[] { "Analyzer", "Reporter" }, flex.CheckedIn);
            // Dispose must also release the job handle after checking in.
            Assert.True(flex.Released);
        }

        /// <summary>
        /// Grants every checkout and records the check-ins.
        /// </summary>
        private class GrantingFlexInterface : IFlexInterface
        {
            public List<string> CheckedIn { get; } = new List<string>();

            public bool Released { get; private set; }

            public int Policy { get; set; }

            /// <summary>
            /// Any nonzero handle works; this interface never uses it.
            /// </summary>
            public IntPtr InitializeJobHandle(string licenseHostOrPath, ENLicenseType licType) => new IntPtr(1);

            public void ReleaseJobHandle(IntPtr flexJobHandle) => Released = true;

            public void CheckOutLicense(IntPtr flexJobHandle, ENLicenseType licType, int howMany, string featureName, string featureVersion, bool clearCache)
            {
            }

            public void CheckInLicense(IntPtr flexJobHandle, string featureName, bool keep) => CheckedIn.Add(featureName);

            /// <summary>
            /// The members below throw NotSupportedException so that any call the test does not
            /// expect fails it.
            /// </summary>
            public bool DoHeartBeat(IntPtr flexJobHandle) => throw new NotSupportedException();

            public List<string> GetAllHostsUsingFeature(IntPtr flexJobHandle, string feature) => throw new NotSupportedException();

            public List<string> GetAllUsersOfFeature(IntPtr flexJobHandle, string feature) => throw new NotSupportedException();

            public List<string> GetFeatureList(IntPtr flexJobHandle) => throw new NotSupportedException();

            public List<string> GetHostAndUserOfFeature(IntPtr flexJobHandle, string feature) => throw new NotSupportedException();

            public FeatureUsage GetFeatureUsageData(IntPtr flexJobHandle, string feature, string version) => throw new NotSupportedException();

            public void CheckInAllFeaturesOnHost(IntPtr flexJobHandle, string user, string host, string display) => throw new NotSupportedException();
        }
    }
}
