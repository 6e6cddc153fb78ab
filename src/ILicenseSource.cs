/*
 * Declares a license source with a subset of the IFlexInterface feature operations but no job
 * handle parameter; it extends IDisposable, so callers end its use through Dispose.
 */
using System;
using System.Collections.Generic;

namespace Common.GateKeeper
{
    public interface ILicenseSource : IDisposable
    {
        void CheckInLicense(string featureName, bool keep);
        void CheckOutLicense(string featureName, string featureVersion, int howMany);
        System.Collections.Generic.List<String> GetAllFeatures();
        System.Collections.Generic.List<String> GetHostAndUserOfFeature(string featureName);
        System.Collections.Generic.List<String> GetHosts(string featureName);
        System.Collections.Generic.List<String> GetUsers(string featureName);
        FeatureUsage GetFeatureUsage(string feature, string version);
    }
}
