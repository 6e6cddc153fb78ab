using System;
using System.Linq;

namespace Common.GateKeeper
{
    /// <summary>
    /// Every call below except NewJob takes a job, user or feature-array handle that this contract
    /// produces itself, so a handle is only meaningful while the job it came from has not been
    /// released.
    /// </summary>
    internal interface ILmgrInterface
    {
        /// <summary>
        /// Returns a status pointer and hands the new job back through JobHandle; that handle is
        /// what ReleaseJobHandle, Cleanup and the checkout calls expect.
        /// </summary>
        IntPtr NewJob(out IntPtr JobHandle, string licPath);

        /// <summary>
        /// Releases the LGX job handle and resources associated with it when the job was initiated using NewJob. 
        /// </summary>
        void ReleaseJobHandle(IntPtr JobHandle);

        /// <summary>
        /// This function returns the user name for the specified user handle.
        /// </summary>
        IntPtr GetUserName(IntPtr user);

        /// <summary>
        /// This function returns the host name for the specified user handle. 
        /// Use the GetUserList function to get the user handle.
        /// </summary>
        IntPtr GetHostName(IntPtr user);

        /// <summary>
        /// This function returns an array of all the licensed features encoded in the license file. 
        /// Note that this function may return different arrays on different platforms for the same license file.
        /// </summary>
        IntPtr GetFeatureList(IntPtr job);

        /// <summary>
        /// This function takes the return value from GetFeatureList and a feature index (starting with zero (0)), 
        /// and returns a pointer to the location of the null-terminated name of each feature in the feature array.
        /// </summary>
        IntPtr GetFeature(IntPtr featureArray, int index);

        /// <summary>
        /// This function returns the maximum number of licenses currently checked out. 
        /// Only non-linger-enabled users are counted.
        /// </summary>
        int GetNumberOfCheckoutLicenses(IntPtr user);
        /// <summary>
        /// This function returns the user handle for the next user. 
        /// Use GetUserList for the first user.
        /// </summary>
        IntPtr NextUser(IntPtr user);
        /// <summary>
        /// This function checks out a license from the FlexNet Licensing Service or from the license file
        /// </summary>
        int CheckoutFeature(IntPtr jobHandle, string featureName, string version, int numberOfLic, int flag);

        /// <summary>
        /// This function checks in a feature.
        /// </summary>
        int CheckinFeature(IntPtr jobHandle, string featureName, int keep);

        /// <summary>
        /// The reconnect count is passed by reference, so the implementation can update the
        /// caller's value in place; the caller must hold a variable for it across calls.
        /// </summary>
        int Heartbeat(IntPtr jobHandle, ref int numberOfReconnects, int min);

        /// <summary>
        /// This function returns the user list for a node-locked or locally served license. 
        /// </summary>
        IntPtr GetUserList(IntPtr jobHandle, string feature);

        /// <summary>
        /// This function returns a string that describes the error returned by the last FlexNet Licensing Service function.
        /// </summary>
        string GetLastError(IntPtr jobHandle);

        /// <summary>
        /// This function displays an error message with the specified string.
        /// </summary>
        void ShowErrorDialog(IntPtr jobHandle, string szErrStr);

        /// <summary>
        /// This function performs cleanup after a process terminates 
        /// (with checkin, heartbeats, etc.) normally or abnormally. 
        /// It must be called after every process using the API is finished and terminated. 
        /// This function doesn't checkin any licenses. 
        /// </summary>
        void Cleanup(IntPtr jobHandle);

        /// <summary>
        /// This function returns the server status information for a specified feature
        /// </summary>
        int GetFeatureInfo(IntPtr jobHandle, string feature, string version, ref int totalLicenses, ref int inUse, ref int overdraft);

       /// <summary>
       /// Takes the feature, user, host and display as separate strings, so a checkin can be aimed
       /// at one user on one host rather than at the calling job's own licenses.
       /// </summary>
       int CheckinAllFeaturesOnHost(IntPtr job, string feature, string user, string host, string display);       
    }
}
