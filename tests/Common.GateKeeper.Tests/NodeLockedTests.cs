/*
 * Integration tests for node-locked licenses. The constructor writes two license files into a
 * fresh temporary folder, and Dispose deletes it. Across the files, one feature is split over a
 * FEATURE and an INCREMENT line, one is uncounted, one is under another vendor name and one line
 * is commented out. The tests check listing, refused checkouts and their codes, uncounted usage, a
 * floating-only query and the registry value GateKeeper clears.
 */
using System;
using System.IO;
using Common.GateKeeper.Enums;
using Common.GateKeeper.Exceptions;
using Microsoft.Win32;
using Xunit;

namespace Common.GateKeeper.Tests
{
    /// <summary>
    /// A folder of node-locked license files, read through the stand-in lmgr11.dll.
    /// </summary>
    public class NodeLockedTests : IDisposable
    {
        /// <summary>
        /// A random folder name keeps each test instance's files apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public NodeLockedTests()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "a.lic"),
                "FEATURE Analyzer BIOPHARM 2.0 permanent 5 SIGN=0\n" +
                "FEATURE Viewer BIOPHARM 1.0 permanent uncounted SIGN=0\n");
            File.WriteAllText(Path.Combine(_folder, "b.lic"),
                "INCREMENT Analyzer BIOPHARM 2.0 permanent 3 SIGN=0\n" +
                "INCREMENT Reporter OTHER 1.0 permanent 0 SIGN=0\n" +
                "# FEATURE Commented BIOPHARM 1.0 permanent 1\n");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void GetAllFeaturesListsEachLicenseLineNameOnce()
        {
            using (var gateKeeper = new GateKeeper(ENLicenseType.NodeLocked, _folder))
            {
                // Analyzer appears in both files but is listed once, the commented line is
                // skipped, and names keep their first-seen order.
                Assert.Equal(new[] { "Analyzer", "Viewer", "Reporter" }, gateKeeper.GetAllFeatures());
            }
        }

        [Fact]
        public void CheckOutIsRefused()
        {
            using (var gateKeeper = new GateKeeper(ENLicenseType.NodeLocked, _folder))
            {
                var refused = Assert.Throws<CheckOutFailedException>(() => gateKeeper.CheckOutLicense("Analyzer", "1.0", 1));
                Assert.Equal(-8, refused.ErrorCode);
                // The message is the error text followed by the code in parentheses.
                Assert.Equal("Invalid or inconsistent license key signature (error code -8)", refused.Message);

                // Reporter has no "Reporter BIOPHARM" line, so no checkout is tried.
                Assert.Equal(-5, Assert.Throws<CheckOutFailedException>(() => gateKeeper.CheckOutLicense("Reporter", "1.0", 1)).ErrorCode);
                // Checking in after a refused checkout must not throw.
                gateKeeper.CheckInLicense("Analyzer", false);
            }
        }

        [Fact]
        public void FeatureUsageIsUncountedForAPresentFeatureOnly()
        {
            using (var gateKeeper = new GateKeeper(ENLicenseType.NodeLocked, _folder))
            {
                // Analyzer has a count of 5 in its file, yet node-locked usage must report
                // Uncounted; a feature that is absent throws ApplicationException instead.
                Assert.True(gateKeeper.GetFeatureUsage("Analyzer", "1.0").Uncounted);
                Assert.Throws<ApplicationException>(() => gateKeeper.GetFeatureUsage("Absent", "1.0"));
            }
        }

        [Fact]
        public void HostHasCheckedOutFeatureNeedsAFloatingLicense()
        {
            using (var gateKeeper = new GateKeeper(ENLicenseType.NodeLocked, _folder))
            {
                // This query needs a floating license, so a node-locked source must throw
                // LicenseSourceUnavailableException.
                Assert.Throws<LicenseSourceUnavailableException>(() => gateKeeper.HostHasCheckedOutFeature("Analyzer"));
            }
        }

        [Fact]
        public void CreatingAGateKeeperClearsTheCachedLicensePath()
        {
            // Seeds two cached license paths under the current user: one for the vendor in the
            // license files and one for another vendor.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\FLEXlm License Manager"))
            {
                key.SetValue("BIOPHARM_LICENSE_FILE", "/stale/path");
                key.SetValue("OTHER_LICENSE_FILE", "/other/path");
            }

            new GateKeeper(ENLicenseType.NodeLocked, _folder).Dispose();

            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\FLEXlm License Manager", true))
            {
                // Only the value for the vendor in the license files is removed; the other
                // vendor's value must stay.
                Assert.Null(key.GetValue("BIOPHARM_LICENSE_FILE"));
                Assert.Equal("/other/path", key.GetValue("OTHER_LICENSE_FILE"));
                // Deletes the value the GateKeeper left behind, so the registry is as it was
                // before.
                key.DeleteValue("OTHER_LICENSE_FILE");
            }
        }
    }
}
