/*
 * Declares license operations that run through a native job handle. InitializeJobHandle returns an
 * IntPtr for a license host or path and a license type. Each other method takes such a handle as
 * its first argument, and ReleaseJobHandle takes it back. Policy is the only member with no handle
 * parameter.
 */
using Common.GateKeeper.Enums;
using System;
using System.Collections.Generic;

namespace Common.GateKeeper

{
    public interface IFlexInterface
    {
        int Policy { get; set; }
        void CheckInLicense(IntPtr flexJobHandle, String featureName, bool keep);
        void CheckOutLicense(IntPtr flexJobHandle, ENLicenseType licType, int howMany, String featureName, String featureVersion, bool clearCache);
        bool DoHeartBeat(IntPtr flexJobHandle);
        System.Collections.Generic.List<String> GetAllHostsUsingFeature(IntPtr flexJobHandle, String feature);
        System.Collections.Generic.List<String> GetAllUsersOfFeature(IntPtr flexJobHandle, String feature);
        System.Collections.Generic.List<String> GetFeatureList(IntPtr flexJobHandle);
        System.Collections.Generic.List<String> GetHostAndUserOfFeature(IntPtr flexJobHandle, String feature);
        FeatureUsage GetFeatureUsageData(IntPtr flexJobHandle, String feature, String version);
        /// <summary>
        /// Unlike CheckInLicense, this selects what to check in by user, host and display rather
        /// than by one feature name.
        /// </summary>
        void CheckInAllFeaturesOnHost(IntPtr flexJobHandle, String user, String host, String display);
        System.IntPtr InitializeJobHandle(String licenseHostOrPath, ENLicenseType licType);
        void ReleaseJobHandle(IntPtr flexJobHandle);
    }
}
