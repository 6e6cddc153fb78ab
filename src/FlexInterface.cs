/*
 * Wraps the native license-manager calls behind FLEX_Communicator into checkout, checkin,
 * heartbeat, user and feature queries, and reports their failures as exceptions.
 * InitializeJobHandle must run first: it creates the shared static lmgr and stores the license
 * path, and every later method calls through lmgr using the job handle it returned. Feature names
 * read from the server are cached per instance for up to 120 seconds. The user-list methods check
 * that cache so they can reject an unknown feature before asking the server for its users. Native
 * return codes become text through GetDescriptionForCheckOutReturnValue and the constants at the
 * end of the class. Two fixed value names are removed from the license manager registry key in
 * both hives before a job is created, and optionally again before a checkout.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Common.GateKeeper
{
    /// <summary>
    /// Functionalities of the FLEXnet( Macrovision ) dll that this class provide are:
    /// 1.Initialize the Checkout Job
    /// 2.Checkout Capabilities by specifying the apprpriate policy type
    /// 3.Get the Persons who have check out the licence if any
    /// 4.Get the features availabile in the Server.
    /// To Use this ,initialise the Job handle and specify the polict
    ///after that call corresponding functions for each of the ones above.
    /// </summary>
    public class FlexInterface : Common.GateKeeper.IFlexInterface
    {
        /// <summary>
        /// Static, so one communicator is shared by all instances of this class. It is null until
        /// InitializeJobHandle runs, so any method that calls through lmgr before then throws
        /// NullReferenceException. Each InitializeJobHandle call replaces it with a new
        /// FLEX_Communicator.
        /// </summary>
        private static ILmgrInterface lmgr;
        /// <summary>
        /// Starts at LM_RESTRICTIVE (1) and changes only through the Policy setter, which limits it
        /// to one of seven listed policy values.
        /// </summary>
        private int _myPolicy = FLEX_Communicator.LM_RESTRICTIVE;
        /// <summary>
        /// Set by InitializeJobHandle, with an '@' prefix added for floating licenses.
        /// CheckOutLicense makes no checkout attempt while it is empty.
        /// </summary>
        private string licensePath = string.Empty;
        /// <summary>
        /// Initializes the job handle.Specify the Policy
        /// and use that appropriately.
        /// </summary>
        /// <returns></returns>
        public IntPtr InitializeJobHandle(string licenseHostOrPath, Enums.ENLicenseType licType)
        {
            //clear the license search path cache that may be preserved in the registry so  possibly the wrong license path info from the previous session
            ClearMacroVisionCache();

            // Created after the registry clear; ClearMacroVisionCache is static and works only on
            // the registry, so it does not need lmgr.
            lmgr = new FLEX_Communicator();
            licensePath = licenseHostOrPath;

            // For Floating licenses a server name gets an '@' prefix unless it already starts with
            // one: "lichost" becomes "@lichost" and "@lichost" stays as it is. An empty string
            // stays empty because of the length check, and every other license type keeps the path
            // exactly as given.
            if (licType == Enums.ENLicenseType.Floating && licensePath.Length > 0 && !licensePath.StartsWith("@")) {
                licensePath = "@" + licensePath;
            }

            // The native call's own return value is discarded; the handle comes back only through
            // the out parameter, and a zero handle is what the other methods treat as invalid.
            IntPtr retVal;
            lmgr.NewJob(out retVal, licensePath);
            return retVal;
        }
        /// <summary>
        /// Releases the job handle passed across.
        /// </summary>
        public void ReleaseJobHandle(IntPtr flexJobHandle)
        {
            // A zero handle is skipped, so the native release is never given IntPtr.Zero; a
            // nonzero handle is passed on unchecked.
            if (flexJobHandle != IntPtr.Zero)
                lmgr.ReleaseJobHandle(flexJobHandle);
        }


        /// <summary>
        /// Set the policy for checking out the license.
        /// </summary>
        public int Policy
        {
            // Returns the stored value, LM_RESTRICTIVE unless a valid value was set.
            get
            {
                return _myPolicy;
            }
            set
            {
                // Each allowed value is compared whole, so a combination such as LM_RESTRICTIVE |
                // LM_MANUAL_HEARTBEAT (1 | 256 = 257) matches none of the seven and is rejected.
                if (
                    value == FLEX_Communicator.LM_CHECK_BADDATE ||
                    value == FLEX_Communicator.LM_FAILSAFE ||
                    value == FLEX_Communicator.LM_LENIENT ||
                    value == FLEX_Communicator.LM_MANUAL_HEARTBEAT ||
                    value == FLEX_Communicator.LM_QUEUE ||
                    value == FLEX_Communicator.LM_RESTRICTIVE ||
                    value == FLEX_Communicator.LM_RETRY_RESTRICTIVE)
                {
                    _myPolicy = value;
                }
                else
                {
                    // The stored policy stays unchanged when this throws.
                    throw new System.Exception("Policy not supported by FLEXlm API");
                }
            }
        }

        /// <summary>
        /// Checkout the Feature depending upon the policy.       
        /// </summary>
        public void CheckOutLicense(IntPtr flexJobHandle, Enums.ENLicenseType licType, int howMany, string featureName, string featureVersion,bool clearCache)
        {
            // Uses the same message as the LM_JOB_HANDLE_INVALID case below, so a zero handle and
            // a handle the native layer rejects give the caller the same error.
            if (!JobHandleIsValid(flexJobHandle))
                throw new System.ApplicationException("Invalid handle. Please re-initialize GateKeeper");

            // Stays as the result when no checkout is attempted: with an empty licensePath, or
            // with a non-floating type and no matching .lic file, the method ends by throwing
            // CheckOutFailedException described as "No such feature exists (error code -5)".
            int returnCode = LM_ERROR_NO_SUCH_FEATURE;


            if (licensePath != string.Empty)
            {
                // temp fix for node lock (continue for unity), it crashes on macos environment for some reason
                bool nodeLockWorkAround = false;
                // Only a licensePath that names an existing directory is scanned; a server name or
                // a single file path skips the scan, so only Floating licenses then reach the
                // checkout call.
                if (Directory.Exists(licensePath))
                {
                    DirectoryInfo di = new DirectoryInfo(licensePath);
                    // Every .lic file in the directory itself is considered, subdirectories
                    // excluded, and the scan stops at the first file that matches.
                    foreach (FileInfo FoundFile in di.GetFiles("*.lic"))
                    {
                        using (StreamReader sr = FoundFile.OpenText())
                        {
                            // Each file is read whole and searched, case-sensitively, for the
                            // feature name followed by a space and a fixed marker word; for
                            // feature "ABC" a file holding "ABC" plus that marker enables the
                            // checkout branch below.
                            nodeLockWorkAround = sr.ReadToEnd().Contains(featureName + " BIOPHARM");
                            if (nodeLockWorkAround)
                                break;
                        }
                    }
                }


                // Checkout runs for Floating licenses, or for any license type once the scan above
                // found a matching file.
                if (nodeLockWorkAround || licType == Enums.ENLicenseType.Floating)
                {
                    // The optional registry clear happens only on this branch, directly before the
                    // native checkout, so the checkout cannot read path values cleared here.
                    if (clearCache == true)
                    	ClearMacroVisionCache();	// Clear Macrovision license location cache
					try
                    {
						// LM_CO_NOWAIT requests the licenses at once instead of queueing; howMany
						// is passed as the license count.
						returnCode = lmgr.CheckoutFeature(flexJobHandle, featureName, featureVersion, howMany, FLEX_Communicator.LM_CO_NOWAIT);     
						// Only a result of -1 triggers exactly one more identical attempt; its
						// result replaces the first one whatever it is, and no third attempt
						// follows.
						if (returnCode == LM_ERROR_CANT_FIND_LICENSE_FILE)
                            //A possible issue with Flexlm,might have to checkit at some stage,try checking out twice,
                            //this abates the errors.
                            returnCode = lmgr.CheckoutFeature(flexJobHandle, featureName, featureVersion, howMany, FLEX_Communicator.LM_CO_NOWAIT);
					}
					catch (Exception ex)
					{
						// Any exception from the native call is rethrown as ApplicationException
						// with only its message; the original exception type is not kept.
						throw new System.ApplicationException(ex.Message);
					}
				}
            }

            // Zero means success and the method returns normally. -9999 becomes the invalid-handle
            // ApplicationException; any other code becomes CheckOutFailedException with the code
            // and its text, e.g. -4 gives "Licensed number of users already reached (error code
            // -4)".
            if (returnCode != FlexInterface.LM_REQUEST_OK)
            {
                if (returnCode == FlexInterface.LM_JOB_HANDLE_INVALID)
                    throw new System.ApplicationException("Invalid handle. Please re-initialize GateKeeper");

                throw new Exceptions.CheckOutFailedException(returnCode, GetDescriptionForCheckOutReturnValue(returnCode));
            }
        }

        //The function for getting the list of users(including hostnames for floating licence)
        private IntPtr GetUserList(IntPtr flexJobHandle, string featureName, bool clearCache)
        {
            // A zero handle yields IntPtr.Zero, which the public user-list methods turn into
            // LicenseSourceUnavailableException.
            if (!JobHandleIsValid(flexJobHandle))
                return IntPtr.Zero;

            // The public callers in this class all pass false, so the registry clear is not
            // reached from them.
            if (clearCache == true)
                ClearMacroVisionCache();	// Clear Macrovision license location cache

            try
            {
                // A zero pointer is fetched once more; a second zero is returned as is.
                IntPtr userListPtr = lmgr.GetUserList(flexJobHandle, featureName);
                //Getting the userlistpointer was somehow erraticaly ,try again when fails.
                if (userListPtr == IntPtr.Zero)
                    userListPtr = lmgr.GetUserList(flexJobHandle, featureName);

                // The returned pointer is the start of a chain that GetNextUser walks.
                return userListPtr;
            }
            catch (Exception ex)
            {
                // Exceptions from the native call are rethrown as ApplicationException carrying
                // only the message.
                throw new System.ApplicationException(ex.Message);
            }
        }

        /// <summary>
        /// Returns the next member from the list.
        /// </summary>
        private static IntPtr GetNextUser(IntPtr userList)
        {
            // A zero input yields zero without a native call, and a zero result ends the loops in
            // the user-list methods.
            if (userList != IntPtr.Zero)
                return lmgr.NextUser(userList);
            else
                return IntPtr.Zero;
        }

        /// <summary>
        ///Function to pass back boolen true if the checkoutjob succeeds 
        ///as the c# app cannot caryy IntPtr.
        /// </summary>
        private static bool JobHandleIsValid(System.IntPtr handle)
        {
            // Only compares with zero; a nonzero handle that was already released still passes.
            return (handle != IntPtr.Zero);
        }

        /// <summary>
        /// Function which returns the person using the feature from the list.
        /// </summary>
        private static string GetUserName(IntPtr user)
        {
            // PtrToStringAnsi returns null for a zero pointer, so a user node without a name gives
            // null rather than an exception.
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(lmgr.GetUserName(user));
        }

        /// <summary>
        /// Function which returns the Host of the above person .
        /// </summary>
        public static string GetHostName(IntPtr user)
        {
            // Public and static but still calls through lmgr, so it also requires
            // InitializeJobHandle to have run; a zero name pointer becomes null.
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(lmgr.GetHostName(user));
        }

        /// <summary>
        /// Get the Number of checkouts of a particular user.
        /// </summary>
        private int GetNumberOfCheckoutLicenses(System.IntPtr user)
        {
            // Passes the native count for one user node through unchanged.
            return lmgr.GetNumberOfCheckoutLicenses(user);
        }

        /// <summary>
        /// Get the List of users who have checked out the license.
        /// </summary>
        public System.Collections.Generic.List<string> GetAllUsersOfFeature(System.IntPtr jobHandle, string feature)
        {
            // Work around to FLEX API bug.  If you ask for the user list of a feature that does not exist, it
            // will return that the license server is unavailable rather than that the feature is not exist.
            if (!FeatureExistsInFeatureList(jobHandle, feature))
                throw new System.ArgumentException("The specified feature is not a valid feature.");
            // Reached only when the feature is in the cached feature list; clearCache is false, so
            // the registry is left alone here.
            var userListPtr = GetUserList(jobHandle, feature, false);
            // A zero list pointer, including one caused by a zero job handle, is reported as an
            // unavailable license source.
            if (userListPtr == IntPtr.Zero)
                throw new Exceptions.LicenseSourceUnavailableException();
            List<string> users = new List<string>();
            // The pointer is advanced before the first read, so the node GetUserList returned is
            // never read itself; names come from the nodes after it. If no node follows, the
            // result is an empty list, not an exception.
            while ((userListPtr = GetNextUser(userListPtr)) != IntPtr.Zero)
            {
                users.Add(GetUserName(userListPtr));
            }

            // One entry per node in chain order, duplicates kept.
            return users;
        }

        /// <summary>
        /// Get the List of Hosts with Users who have checked out the license.
        /// </summary>
        public System.Collections.Generic.List<string> GetAllHostsUsingFeature(System.IntPtr jobHandle, string feature)
        {
            // Work around to FLEX API bug.  If you ask for the user list of a feature that does not exist, it
            // will return that the license server is unavailable rather than that the feature is not exist.
            if (!FeatureExistsInFeatureList(jobHandle, feature))
                throw new System.ArgumentException("The specified feature is not a valid feature.");
            // Same checks as GetAllUsersOfFeature: unknown feature gives ArgumentException, zero
            // list gives LicenseSourceUnavailableException.
            var userListPtr = GetUserList(jobHandle, feature, false);
            if (userListPtr == IntPtr.Zero)
                throw new Exceptions.LicenseSourceUnavailableException();
            List<string> users = new List<string>();
            // Walks the same chain as the user query; a host with two checkouts appears twice in
            // the result.
            while ((userListPtr = GetNextUser(userListPtr)) != IntPtr.Zero)
            {
                users.Add(GetHostName(userListPtr));
            }
            return users;
        }

        /// <summary>
        /// Get the List of Users at Hosts who have checked out the license.
        /// </summary>
        public System.Collections.Generic.List<string> GetHostAndUserOfFeature(System.IntPtr jobHandle, string feature)
        {
            // Work around to FLEX API bug.  If you ask for the user list of a feature that does not exist, it
            // will return that the license server is unavailable rather than that the feature is not exist.
            if (!FeatureExistsInFeatureList(jobHandle, feature))
                throw new System.ArgumentException("The specified feature is not a valid feature.");

            // Same checks and chain walk as the two methods above.
            IntPtr userListPtr = GetUserList(jobHandle, feature, false);
            if (userListPtr == IntPtr.Zero)
                throw new Exceptions.LicenseSourceUnavailableException();
            List<string> users = new List<string>();
            while ((userListPtr = GetNextUser(userListPtr)) != IntPtr.Zero)
            {
                // Each entry joins both parts with '@', e.g. "user1@host1"; a null part is
                // concatenated as an empty string, giving "@host1".
                users.Add(GetUserName(userListPtr) + "@" + GetHostName(userListPtr));
            }
            return users;
        }

        /// <summary>
        /// Function To Get Thte List of Features
        /// </summary>
        private IntPtr GetFeatureListPtr(System.IntPtr jobHandle)
        {
            // A zero result makes GetFeatureList throw LicenseSourceUnavailableException.
            return lmgr.GetFeatureList(jobHandle);
        }
        private string GetFeature(IntPtr featureArray, int index)
        {
            // Returns null for a zero array or a zero name pointer, and that null is what ends the
            // loop in GetFeatureList.
            if (featureArray != IntPtr.Zero)
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(lmgr.GetFeature(featureArray, index));
            else
                return null;
        }

        /// <summary>
        /// Function to Get the Actual String List of the Features
        /// </summary>
        public System.Collections.Generic.List<string> GetFeatureList(System.IntPtr jobHandle)
        {
            // This call is not cached; UpdateFeatures and CheckInAllFeaturesOnHost both end up
            // here.
            IntPtr featureListPtr = GetFeatureListPtr(jobHandle);
            if (featureListPtr == IntPtr.Zero)
                throw new Exceptions.LicenseSourceUnavailableException();
            string name;
            List<string> features = new List<string>();
            int index = 0;
            // The index counts up from 0 and stops at the first index whose name is null: with
            // three names, indexes 0 to 2 are added and index 3 ends the loop. A nonzero list with
            // no names yields an empty list.
            while ((name = GetFeature(featureListPtr, index)) != null)
            {
                features.Add(name);
                ++index;
            }
            return features;
        }

        private static void ClearMacroVisionCache()
        {
            // Current user first, then local machine; each hive is handled on its own, with the
            // same two value names.
            ClearMacroVisionCache(Microsoft.Win32.Registry.CurrentUser);
            ClearMacroVisionCache(Microsoft.Win32.Registry.LocalMachine);
        }


        /// <summary>
        /// The key is opened once for reading. The values are deleted through a writable handle
        /// opened separately for each delete. Every handle is disposed.
        /// </summary>
        private static void ClearMacroVisionCache(Microsoft.Win32.RegistryKey hive)
        {
            //Get all value names from key path "HKEY_CURRENT_USER\SOFTWARE\FLEXlm License Manager"
            using (Microsoft.Win32.RegistryKey software = hive.OpenSubKey("SOFTWARE"))
            using (Microsoft.Win32.RegistryKey key = software.OpenSubKey("FLEXlm License Manager"))
            if (key != null && key.ValueCount >= 1)
            {
                // Every value name under the key is listed, but only the two fixed names below are
                // deleted.
                foreach (string sValueName in key.GetValueNames())
                {
                    try
                    {
                        // A writable handle is opened separately for each matching name and
                        // disposed right after the delete.
                        if (sValueName == "BIOPHARM_LICENSE_FILE" || sValueName == "MIMERA_LICENSE_FILE")
                            using (Microsoft.Win32.RegistryKey writable = software.OpenSubKey("FLEXlm License Manager", true))
                                writable.DeleteValue(sValueName);
                    }
                    catch (Exception e)
                    {
                        // A failed delete, such as one refused for lack of rights on the local
                        // machine hive, is written to the console and the loop moves on to the
                        // next value.
                        System.Console.WriteLine("Could not remove Macrovision license cache entry <" + sValueName + "> " +
                        "from registry.\n" + e.Message);
                    }

                }
            }
        }
        /// <summary>
        /// Checkin the feature which is checked out.If any error occurs,assume 
        /// the license has been checked in.
        /// </summary>
        public void CheckInLicense(IntPtr flexJobHandle, string featureName, bool keep)
        {
            // A zero handle throws before any native call.
            if (!JobHandleIsValid(flexJobHandle))
                throw new System.ApplicationException("Invalid handle. Please re-initialize GateKeeper");

            // Up to ten attempts; only an exception counts as a failure here, while the integer
            // result of the native call is not examined.
            for (int i = 0; i < MaxNoOfRetry; i++)
            {
                try
                {
                    // keep is passed as 1 for true and 0 for false.
                    lmgr.CheckinFeature(flexJobHandle, featureName, keep ? 1 : 0);
                }
                catch (System.Exception e)
                {
                    // After the tenth throwing attempt the last exception's message is rethrown as
                    // ApplicationException.
                    if (i + 1 >= MaxNoOfRetry)
                        throw new System.ApplicationException(e.Message);
                    // One second between attempts: if attempts one to three throw and the fourth
                    // returns, about three seconds pass; ten failures wait nine seconds in total.
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                // The first attempt that does not throw ends the loop.
                break;
            }
        }

        /// <summary>
        /// Shared attempt limit for CheckInLicense and DoHeartBeat.
        /// </summary>
        private const int MaxNoOfRetry = 10;//Trying to make the operation successful in successive tries.

        public bool DoHeartBeat(IntPtr flexJobHandle)
        {
            // A zero handle returns false without a native call.
            if (flexJobHandle == IntPtr.Zero)
                return false;

            // Passed by reference, so the native call may change it; it starts at 1 and is not
            // read afterwards.
            int reconnects = 1;

            for (int i = 0; i < MaxNoOfRetry; i++)
            {
                try
                {
                    // The first call that does not throw decides the result: true only for 0, and
                    // any other code returns false without a retry.
                    return lmgr.Heartbeat(flexJobHandle, ref reconnects, 0) == LM_HEARTBEAT_GOOD;
                }
                catch (System.Exception)
                {
                    // Only exceptions are retried, immediately and without the pause
                    // CheckInLicense uses.
                    continue;
                }

            }

            // Reached only after ten throwing attempts.
            return false;
        }

        /// <summary>
        /// Cache for FeatureExistsInFeatureList. It is per instance, unlike lmgr, which is static.
        /// </summary>
        private List<string> Features { get; } = new List<string>();

        /// <summary>
        /// Maximum age of the cached list before UpdateFeatures fetches it again.
        /// </summary>
        private TimeSpan UpdateFrequency { get; } = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Starts at DateTime.MinValue, so the first check always fetches, and is updated only
        /// after a non-empty fetch.
        /// </summary>
        private DateTime LastFeatureRequest { get; set; } = DateTime.MinValue;

        private bool FeatureExistsInFeatureList(System.IntPtr jobHandle, string feature)
        {
            // May throw LicenseSourceUnavailableException when a fetch is due and the server
            // returns no list.
            UpdateFeatures(jobHandle);

            // List.Contains compares names exactly, so case and spacing must match the server's
            // names.
            return Features.Contains(feature);
        }

        private void UpdateFeatures(IntPtr jobHandle)
        {
            // The cache is reused while it is non-empty and younger than 120 seconds: filled at t
            // = 0 s, a call at t = 90 s uses it, and a call at t = 120 s or later fetches again.
            if (Features.Count > 0 && (DateTime.Now - LastFeatureRequest) < UpdateFrequency)
                return;

            // A zero list pointer throws here and the old cache stays in place.
            var features = GetFeatureList(jobHandle);
            // An empty result keeps the old names and timestamp, so the next call fetches again.
            if (features.Count <= 0)
                return;

            // Clear and refill replace the cache in one step; names that left the server disappear
            // here.
            Features.Clear();
            Features.AddRange(features);
            // The timestamp is taken after the fetch completes, so the 120-second window counts
            // from then.
            LastFeatureRequest = DateTime.Now;
        }

        #region "Flexlm Centrix License Manager Requests"
        /// <summary>
        /// Gets the description.
        /// </summary>
        internal static string GetDescriptionForCheckOutReturnValue(int returnValue)
        {
            // The description begins empty and the error-code suffix is always appended.
            string desc = "";
            // Every named constant in the class except LM_JOB_HANDLE_INVALID and LM_HEARTBEAT_GOOD
            // has a case here; any other value, e.g. -20, reaches default and yields only " (error
            // code -20)".
            switch (returnValue)
            {
                // Zero maps to the success text, so a code of 0 gives "Checkout was successful
                // (error code 0)".
                case FlexInterface.LM_REQUEST_OK: desc += "Checkout was successful"; break;
                case FlexInterface.LM_ERROR_CANT_FIND_LICENSE_FILE: desc += "Cannot find license file"; break;
                case FlexInterface.LM_ERROR_LICENSE_FILE_SYNTAX_ERROR: desc += "Invalid license file syntax"; break;
                // Also used for checkin and host-wide checkin failures, so the texts describe the
                // code, not the operation.
                case FlexInterface.LM_ERROR_NO_SERVER_FOR_FEATURE: desc += "No server for feature"; break;
                case FlexInterface.LM_ERROR_NOT_ENOUGH_LICENCES: desc += "Licensed number of users already reached"; break;
                case FlexInterface.LM_ERROR_NO_SUCH_FEATURE: desc += "No such feature exists"; break;
                case FlexInterface.LM_ERROR_NO_TCP_OR_PORT: desc += "TCP/IP port number not found in license file"; break;
                case FlexInterface.LM_ERROR_NO_SERVER_SOCKET_CONNECTION: desc += "No socket connection to license manager server"; break;
                case FlexInterface.LM_ERROR_BAD_LICENCE_SIGNATURE: desc += "Invalid or inconsistent license key signature"; break;
                case FlexInterface.LM_ERROR_INVALID_HOST: desc += "Invalid host"; break;
                case FlexInterface.LM_ERROR_FEATURE_EXPIRED: desc += "Feature has expired"; break;
                case FlexInterface.LM_ERROR_BAD_DATE_FORMAT_LICFILE: desc += "Invalid date format in license file"; break;
                case FlexInterface.LM_ERROR_INVALID_LICENSING_DATA_FROM_SERVER: desc += "Invalid returned data from license server"; break;
                case FlexInterface.LM_ERROR_NO_SERVER_LINES_IN_LICFILE: desc += "No SERVER lines in license file"; break;
                case FlexInterface.LM_ERROR_CANT_FIND_HOST_IN_NETW_DB: desc += "Cannot find SERVER hostname in network database"; break;
                case FlexInterface.LM_ERROR_CANT_CONNECT_TO_SERVER: desc += "Cannot connect to license server"; break;
                case FlexInterface.LM_ERROR_CANT_READ_FROM_SERVER: desc += "Cannot read data from license server system"; break;
                case FlexInterface.LM_ERROR_CANT_WRITE_TO_SERVER: desc += "Cannot write data to license server system"; break;
                case FlexInterface.LM_ERROR_FEATURE_NOT_SUPPORTED_BY_SERVER: desc += "Feature is not supported by license server"; break;
                case FlexInterface.LM_ERROR_SELECT_SYSTEM_CALL: desc += "Error in select system call"; break;
                case FlexInterface.LM_ERROR_THIS_VERSION_NOT_SUPPORTED_BY_LIC_FILE: desc += "License file does not support this version"; break;
                case FlexInterface.LM_ERROR_FEATURE_CHECKIN_FAILED_ON_SERVER: desc += "Feature checkin failure detected at license server system"; break;
                case FlexInterface.LM_ERROR_USERS_QUEUED_FOR_FEATURE: desc += "Users are queued for this feature"; break;
                case FlexInterface.LM_ERROR_VERSION_NOT_SUPPORTED_BY_SERVER: desc += "Feature version is not supported by license server"; break;
                case FlexInterface.LM_ERROR_MORE_LICENCES_THAN_FEATURE_SUPPORTS: desc += "Request for more licenses than this feature supports"; break;
                case FlexInterface.LM_ERROR_CANT_FIND_ETHERNET_DEVICE: desc += "Cannot find ethernet device"; break;
                case FlexInterface.LM_ERROR_CANT_READ_LICENSE_FILE: desc += "Cannot read license file"; break;
                case FlexInterface.LM_ERROR_FEATURE_START_DATE: desc += "Feature start date is in the future"; break;
                case FlexInterface.LM_ERROR_NO_SUCH_ATTRIBUTE: desc += "No such attribute"; break;
                case FlexInterface.LM_ERROR_BAD_ENCRYPTION_HANDSHAKE: desc += "Bad encryption handshake - encryption do not match"; break;
                case FlexInterface.LM_ERROR_CLOCK_DIFFERENCE_TOO_LARGE_BETWEEN_CLIENT_AND_SERVER: desc += "Clock difference too large between client and license server system"; break;
                case FlexInterface.LM_ERROR_IN_QUEUE_FOR_FEATURE: desc += "In the queue for this feature"; break;
                case FlexInterface.LM_ERROR_FEATURE_DATABASE_CORRUPTED_IN_DAEMON: desc += "Feature database corrupted in vendor daemon"; break;
                case FlexInterface.LM_ERROR_DUPLICATE_SELECTION_MISMATCH_FOR_THIS_FEATURE: desc += "Duplicate selection mismatch for this feature"; break;
                case FlexInterface.LM_ERROR_ON_EXCLUDE_LIST_FOR_FEATURE: desc += "User/host on EXCLUDE list for feature"; break;
                case FlexInterface.LM_ERROR_NOT_ON_INCLUDE_LIST_FOR_FEATURE: desc += "User/host not on INCLUDE list for feature"; break;
                case FlexInterface.LM_ERROR_CANT_ALLOCATE_DYNAMIC_MEMORY: desc += "Cannot allocate dynamic memory"; break;
                case FlexInterface.LM_ERROR_FEATURE_NEVER_CHECKED_OUT: desc += "Feature was never checked out"; break;
                case FlexInterface.LM_ERROR_INVALID_PARAMETER: desc += "Invalid parameter"; break;
                case FlexInterface.LM_ERROR_CLOCK_SETTING_CHECK_NOT_AVAILABLE_IN_DAEMON: desc += "Clock setting check not available in vendor daemon"; break;
                case FlexInterface.LM_ERROR_TIMEOUT: desc += "Vendor daemon did not respond within timeout interval"; break;
                case FlexInterface.LM_ERROR_CHECKOUT_FILTERED: desc += "Checkout request rejected by vendor-defined checkout filter"; break;
                case FlexInterface.LM_ERROR_NO_FEATURE_SET_LINE_IN_FILE: desc += "No FEATURESET line in license file"; break;
                case FlexInterface.LM_ERROR_INCORRECT_FEATURE_SET_LINE_IN_FILE: desc += "Incorrect FEATURESET line in license file"; break;
                case FlexInterface.LM_ERROR_CANT_COMPUTE_FEATURE_SET_DATA_FROM_FILE: desc += "Cannot compute FEATURESET data from license file"; break;
                case FlexInterface.LM_ERROR_SOCKET_CALL_FAILED: desc += "socket() call failed"; break;
                case FlexInterface.LM_ERROR_CHECKSUM_FAILURE: desc += "Message checksum failure"; break;
                case FlexInterface.LM_ERROR_CHECKSUM_FAILURE_IN_LICENSE_SERVER: desc += "License server system message checksum failure"; break;
                case FlexInterface.LM_ERROR_CANT_READ_LIC_FILE_DATA_FROM_SERVER: desc += "Cannot read license file data from license server system"; break;
                case FlexInterface.LM_ERROR_NO_NETWORK_SOFTWARE: desc += "Network software (TCP/IP) not available"; break;
                case FlexInterface.LM_ERROR_NOT_A_LICENSE_ADMIN: desc += "You are not a license administrator"; break;
                case FlexInterface.LM_ERROR_LMREMOVE_BEFORE_MIN_LMREMOVE: desc += "lmremove request before the minimum lmremove interval"; break;
                case FlexInterface.LM_ERROR_NO_LICENSES_TO_BORROW: desc += "No licenses available to borrow"; break;
                case FlexInterface.LM_ERROR_BORROW_NOT_ENABLED: desc += "License BORROW support not enabled"; break;
                case FlexInterface.LM_ERROR_CANT_RUN_STANDALONE_ON_LIC_SERVER: desc += "FLOAT_OK can’t run standalone on license server system"; break;
                case FlexInterface.LM_ERROR_INVALID_TZ_ENVIRONMENT_VAR: desc += "Invalid TZ environment variable"; break;
                case FlexInterface.LM_ERROR_LOCAL_CHECKOUT_FILTERED: desc += "Local checkout filter rejected request"; break;
                case FlexInterface.LM_ERROR_READ_BEYOND_END_OF_FILE_PATH: desc += "Attempt to read beyond end of license file path"; break;
                case FlexInterface.LM_ERROR_SYS_SETIMR_FAILED: desc += "SYS$SETIMR call failed (VMS)"; break;
                case FlexInterface.LM_ERROR_INTERNAL_ERROR: desc += "Internal FLEXnet Licensing error"; break;
                case FlexInterface.LM_ERROR_BAD_VERSION_NUMBER_NO_LETTERS: desc += "Bad version number must be floating-point number with no letters"; break;
                case FlexInterface.LM_ERROR_INVALID_PACKAGE_IN_FILE: desc += "Invalid PACKAGE line in license file"; break;
                case FlexInterface.LM_ERROR_FLEXLM_CLIENT_NEWER_THAN_SERVER: desc += "FLEXnet Licensing version of client newer than server"; break;
                case FlexInterface.LM_ERROR_USER_BASED_LICENSE_HAS_NO_USERS_SPECIFIED: desc += "USER_BASED license has no specified users - see license server system log"; break;
                case FlexInterface.LM_ERROR_LICENSE_SERVER_DOES_NOT_SUPPORT_REQUEST: desc += "License server system doesn’t support this request"; break;
                case FlexInterface.LM_ERROR_CHECKOUT_EXCEEDS_MAX_SPECIFIED_IN_OPTFILE: desc += "Checkout exceeds MAX specified in options file"; break;
                case FlexInterface.LM_ERROR_SYSTEM_CLOCK_SET_BACK_DETECTED: desc += "System clock has been set back"; break;
                case FlexInterface.LM_ERROR_PLATFORM_NOT_AUTHORIZED_IN_LIC: desc += "This platform not authorized by license"; break;
                case FlexInterface.LM_ERROR_CHECKOUT_COULD_NOT_BE_PERFORMED_DUE_TO_EXCEPTION: desc += "Checkout could not be performed since an exception was caught"; break;
                case FlexInterface.LM_ERROR_ENCRYPTION_SEEDS_ARE_NONUNIQUE: desc += "Encryption seeds are non-unique"; break;
                case FlexInterface.LM_ERROR_FEATURE_REMOVED_DURING_READ_OR_WRONG_HOSTID: desc += "Feature removed during lmreread, or wrong SERVER line hostid"; break;
                case FlexInterface.LM_ERROR_FEATURE_AVAILABLE_IN_DIFFERENT_LICENSE_POOL: desc += "This feature is available in a different license pool"; break;
                case FlexInterface.LM_ERROR_ATTEMPT_TO_GENERATE_LIC_WITH_INCOMPATIBLE_VAL: desc += "Attempt to generate license with incompatible attributes"; break;
                case FlexInterface.LM_ERROR_INVALID_VAL_FOR_CONCURRENT_LIC_FILE: desc += "Invalid usage of a concurrent license file without license server, or network connect to THIS_HOST failed"; break;
                case FlexInterface.LM_ERROR_LICENSE_SERVER_IS_DOWN_OR_NOT_RESPONDING: desc += "Server is down or not responding"; break;
                case FlexInterface.LM_ERROR_VENDOR_DAEMON_DOWN_1: desc += "The desired vendor daemon is down. 1) Check the lmgrd log file, or 2) Try lmreread"; break;
                case FlexInterface.LM_ERROR_OUT_OF_LICSERVER_NETW_CONNECTIONS: desc += "License server system out of network connections"; break;
                case FlexInterface.LM_ERROR_BORROW_FAILED: desc += "BORROW failed"; break;
                case FlexInterface.LM_ERROR_INVALID_SERVER_PORT_VALUE: desc += "Invalid server port number"; break;
                case FlexInterface.LM_ERROR_INVALID_INTEGER_VAL_IN_LIC: desc += "Invalid value in license where an integer was expected"; break;
                case FlexInterface.LM_ERROR_INVALID_VAL_SUPPLIED_FOR_COUNT_IN_LIC: desc += "Invalid value supplied for count"; break;
                case FlexInterface.LM_ERROR_INVALID_HOSTID_SUPPLIED_IN_LIC: desc += "Invalid hostid supplied in license"; break;
                case FlexInterface.LM_ERROR_INVALID_HOST_SUPPLIED_IN_LIC: desc += "Invalid hostid type supplied"; break;
                case FlexInterface.LM_ERROR_BAD_FEATURE_LINE_SYNTAX: desc += "Bad feature line syntax"; break;
                case FlexInterface.LM_ERROR_INTERNAL_FLEXNET_LIC_ERROR: desc += "Internal FLEXnet Licensing error"; break;
                case FlexInterface.LM_ERROR_BAD_DATE_FORMAT_IN_LIC_FILE: desc += "Bad date format in license file"; break;
                case FlexInterface.LM_ERROR_BAD_SERVER_LINE: desc += "Bad SERVER line"; break;
                case FlexInterface.LM_ERROR_BAD_LICENSE_STRING: desc += "Bad license string"; break;
                case FlexInterface.LM_ERROR_SERVERS_FEATURE_DOESNT_AUTH_ON_CLIENT_SIDE: desc += "Server's feature doesn't authenticate on client side"; break;
                case FlexInterface.LM_ERROR_NO_LICENSE_CHECKED_OUT: desc += "No license checked out"; break;
                case FlexInterface.LM_ERROR_LICENSE_ALREADY_CHECKED_OUT: desc += "License already checked out"; break;
                // The default leaves desc empty, so only the suffix is returned.
                default: desc = desc ?? ""; break;
            }
            // E.g. -15 gives "Cannot connect to license server (error code -15)".
            desc += " (error code " + returnValue + ")";
            return desc;
        }

        public FeatureUsage GetFeatureUsageData(System.IntPtr jobHandle, string feature, string version)
        {
            // The counts start at zero and are then whatever the native call writes into them.
            int total = 0, inUse = 0, overdraft = 0;
            // The integer result of the native call is not examined; the counts go into the struct
            // as they are.
            lmgr.GetFeatureInfo(jobHandle, feature, version, ref total, ref inUse, ref overdraft);
            // A negative total makes FeatureUsage report the feature as uncounted.
            return new FeatureUsage(total, inUse, overdraft);
        }

        public void CheckInAllFeaturesOnHost(IntPtr job, string user, string host, string display)
        {
            // Fetches a fresh feature list, not the cache, and throws
            // LicenseSourceUnavailableException when the server returns none.
            foreach (string featureName in GetFeatureList(job))
            {
                // One native call per feature, each with the same user, host and display.
                int returnCode = lmgr.CheckinAllFeaturesOnHost(job, featureName, user, host, display);
                // 0 and -18 are both accepted; any other code throws at once, so features earlier
                // in the list have been processed and later ones are left untouched.
                if ((returnCode != 0) && (returnCode != LM_ERROR_FEATURE_NOT_SUPPORTED_BY_SERVER))
                    throw new System.ApplicationException(GetDescriptionForCheckOutReturnValue(returnCode));
            }
        }
        #endregion
        #region "Constants"

        /// <summary>
        /// The LM request ok.
        /// </summary>
        const int LM_REQUEST_OK = 0;
        /// <summary>
        /// The LM job handle invalid.
        /// </summary>
        const int LM_JOB_HANDLE_INVALID = -9999;

        //Heart Beat Macros
        /// <summary>
        /// The LM heartbeat good.
        /// </summary>
        const int LM_HEARTBEAT_GOOD = 0;

        /// <summary>
        /// License Problem  :ERROR_CANT_FIND_LICENSE_FILE.COMMON ERROR CODE FREQUENT-MOST APPLICABLE
        /// </summary>
        const int LM_ERROR_CANT_FIND_LICENSE_FILE = -1;
        /// <summary>
        /// License Problem  :ERROR_LICENSE_FILE_SYNTAX_ERROR
        /// </summary>
        const int LM_ERROR_LICENSE_FILE_SYNTAX_ERROR = -2;
        /// <summary>
        /// License Problem  :ERROR_NO_SERVER_FOR_FEATURE
        /// </summary>
        const int LM_ERROR_NO_SERVER_FOR_FEATURE = -3;
        /// <summary>
        /// License Problem  :ERROR_NOT_ENOUGH_LICENCES
        /// </summary>
        const int LM_ERROR_NOT_ENOUGH_LICENCES = -4;//FAIRLY COMMON

        /// <summary>
        /// License Problem  :ERROR_NO_SUCH_FEATURE.MIGHT NOT BE FREQUENT
        /// </summary>
        const int LM_ERROR_NO_SUCH_FEATURE = -5;
        /// <summary>
        /// Codes from here on have no summary; each one has a matching case in
        /// GetDescriptionForCheckOutReturnValue that supplies its text.
        /// </summary>
        const int LM_ERROR_NO_TCP_OR_PORT = -6;
        const int LM_ERROR_NO_SERVER_SOCKET_CONNECTION = -7;
        /// <summary>
        /// License Problem  :ERROR_BAD_LICENCE_SIGNATURE
        /// </summary>
        const int LM_ERROR_BAD_LICENCE_SIGNATURE = -8;

        /// <summary>
        /// License Problem  :ERROR_INVALID_HOST. COULD BE FREQUENT!!!
        /// </summary>
        const int LM_ERROR_INVALID_HOST = -9;

        /// <summary>
        /// License Problem  : ERROR_FEATURE_EXPIRED. COULD BE FREQUENT!!
        /// </summary>
        const int LM_ERROR_FEATURE_EXPIRED = -10;

        /// <summary>
        /// The negative codes are not contiguous; a gap such as -20 or -23 has no constant and gets
        /// only the error-code suffix as its description.
        /// </summary>
        const int LM_ERROR_BAD_DATE_FORMAT_LICFILE = -11;
        const int LM_ERROR_INVALID_LICENSING_DATA_FROM_SERVER = -12;
        const int LM_ERROR_NO_SERVER_LINES_IN_LICFILE = -13;
        const int LM_ERROR_CANT_FIND_HOST_IN_NETW_DB = -14;
        const int LM_ERROR_CANT_CONNECT_TO_SERVER = -15;
        const int LM_ERROR_CANT_READ_FROM_SERVER = -16;
        const int LM_ERROR_CANT_WRITE_TO_SERVER = -17;
        const int LM_ERROR_FEATURE_NOT_SUPPORTED_BY_SERVER = -18;
        const int LM_ERROR_SELECT_SYSTEM_CALL = -19;
        /// <summary>
        /// -20 is skipped between the previous constant and this one.
        /// </summary>
        const int LM_ERROR_THIS_VERSION_NOT_SUPPORTED_BY_LIC_FILE = -21;
        const int LM_ERROR_FEATURE_CHECKIN_FAILED_ON_SERVER = -22;
        const int LM_ERROR_USERS_QUEUED_FOR_FEATURE = -24;
        const int LM_ERROR_VERSION_NOT_SUPPORTED_BY_SERVER = -25;
        const int LM_ERROR_MORE_LICENCES_THAN_FEATURE_SUPPORTS = -26;
        const int LM_ERROR_CANT_FIND_ETHERNET_DEVICE = -29;
        const int LM_ERROR_CANT_READ_LICENSE_FILE = -30;
        const int LM_ERROR_FEATURE_START_DATE = -31;
        const int LM_ERROR_NO_SUCH_ATTRIBUTE = -32;
        const int LM_ERROR_BAD_ENCRYPTION_HANDSHAKE = -33;
        const int LM_ERROR_CLOCK_DIFFERENCE_TOO_LARGE_BETWEEN_CLIENT_AND_SERVER = -34;
        const int LM_ERROR_IN_QUEUE_FOR_FEATURE = -35;
        const int LM_ERROR_FEATURE_DATABASE_CORRUPTED_IN_DAEMON = -36;
        const int LM_ERROR_DUPLICATE_SELECTION_MISMATCH_FOR_THIS_FEATURE = -37;
        const int LM_ERROR_ON_EXCLUDE_LIST_FOR_FEATURE = -38;
        const int LM_ERROR_NOT_ON_INCLUDE_LIST_FOR_FEATURE = -39;
        const int LM_ERROR_CANT_ALLOCATE_DYNAMIC_MEMORY = -40;
        const int LM_ERROR_FEATURE_NEVER_CHECKED_OUT = -41;
        const int LM_ERROR_INVALID_PARAMETER = -42;
        const int LM_ERROR_CLOCK_SETTING_CHECK_NOT_AVAILABLE_IN_DAEMON = -47;
        /// <summary>
        /// -48 to -51 have no constants and fall to the default case.
        /// </summary>
        const int LM_ERROR_TIMEOUT = -52;
        const int LM_ERROR_CHECKOUT_FILTERED = -53;
        const int LM_ERROR_NO_FEATURE_SET_LINE_IN_FILE = -54;
        const int LM_ERROR_INCORRECT_FEATURE_SET_LINE_IN_FILE = -55;
        const int LM_ERROR_CANT_COMPUTE_FEATURE_SET_DATA_FROM_FILE = -56;
        const int LM_ERROR_SOCKET_CALL_FAILED = -57;
        const int LM_ERROR_CHECKSUM_FAILURE = -59;
        const int LM_ERROR_CHECKSUM_FAILURE_IN_LICENSE_SERVER = -60;
        const int LM_ERROR_CANT_READ_LIC_FILE_DATA_FROM_SERVER = -61;
        const int LM_ERROR_NO_NETWORK_SOFTWARE = -62;
        const int LM_ERROR_NOT_A_LICENSE_ADMIN = -63;
        const int LM_ERROR_LMREMOVE_BEFORE_MIN_LMREMOVE = -64;
        const int LM_ERROR_NO_LICENSES_TO_BORROW = -67;
        const int LM_ERROR_BORROW_NOT_ENABLED = -68;
        const int LM_ERROR_CANT_RUN_STANDALONE_ON_LIC_SERVER = -69;
        const int LM_ERROR_INVALID_TZ_ENVIRONMENT_VAR = -71;
        const int LM_ERROR_LOCAL_CHECKOUT_FILTERED = -73;
        const int LM_ERROR_READ_BEYOND_END_OF_FILE_PATH = -74;
        const int LM_ERROR_SYS_SETIMR_FAILED = -75;
        const int LM_ERROR_INTERNAL_ERROR = -76;
        const int LM_ERROR_BAD_VERSION_NUMBER_NO_LETTERS = -77;
        const int LM_ERROR_INVALID_PACKAGE_IN_FILE = -82;
        const int LM_ERROR_FLEXLM_CLIENT_NEWER_THAN_SERVER = -83;
        const int LM_ERROR_USER_BASED_LICENSE_HAS_NO_USERS_SPECIFIED = -84;
        const int LM_ERROR_LICENSE_SERVER_DOES_NOT_SUPPORT_REQUEST = -85;
        const int LM_ERROR_CHECKOUT_EXCEEDS_MAX_SPECIFIED_IN_OPTFILE = -87;
        const int LM_ERROR_SYSTEM_CLOCK_SET_BACK_DETECTED = -88;
        const int LM_ERROR_PLATFORM_NOT_AUTHORIZED_IN_LIC = -89;
        const int LM_ERROR_CHECKOUT_COULD_NOT_BE_PERFORMED_DUE_TO_EXCEPTION = -90;
        const int LM_ERROR_ENCRYPTION_SEEDS_ARE_NONUNIQUE = -91;
        const int LM_ERROR_FEATURE_REMOVED_DURING_READ_OR_WRONG_HOSTID = -92;
        const int LM_ERROR_FEATURE_AVAILABLE_IN_DIFFERENT_LICENSE_POOL = -93;
        const int LM_ERROR_ATTEMPT_TO_GENERATE_LIC_WITH_INCOMPATIBLE_VAL = -94;
        const int LM_ERROR_INVALID_VAL_FOR_CONCURRENT_LIC_FILE = -95;
        const int LM_ERROR_LICENSE_SERVER_IS_DOWN_OR_NOT_RESPONDING = -96;
        const int LM_ERROR_VENDOR_DAEMON_DOWN_1 = -97;
        /// <summary>
        /// After -97 the list jumps to -106 and -117; codes in between are described only by their
        /// number.
        /// </summary>
        const int LM_ERROR_OUT_OF_LICSERVER_NETW_CONNECTIONS = -106;
        const int LM_ERROR_BORROW_FAILED = -117;
        /// <summary>
        /// A separate block from -500 to -512 follows, with every value in that range defined.
        /// </summary>
        const int LM_ERROR_INVALID_SERVER_PORT_VALUE = -500;
        const int LM_ERROR_INVALID_INTEGER_VAL_IN_LIC = -501;
        const int LM_ERROR_INVALID_VAL_SUPPLIED_FOR_COUNT_IN_LIC = -502;
        const int LM_ERROR_INVALID_HOSTID_SUPPLIED_IN_LIC = -503;
        const int LM_ERROR_INVALID_HOST_SUPPLIED_IN_LIC = -504;
        const int LM_ERROR_BAD_FEATURE_LINE_SYNTAX = -505;
        const int LM_ERROR_INTERNAL_FLEXNET_LIC_ERROR = -506;
        const int LM_ERROR_BAD_DATE_FORMAT_IN_LIC_FILE = -507;
        const int LM_ERROR_BAD_SERVER_LINE = -508;
        const int LM_ERROR_BAD_LICENSE_STRING = -509;
        const int LM_ERROR_SERVERS_FEATURE_DOESNT_AUTH_ON_CLIENT_SIDE = -510;
        const int LM_ERROR_NO_LICENSE_CHECKED_OUT = -511;
        /// <summary>
        /// Last code; together with -511 it is the only one that names the checked-out state of a
        /// license.
        /// </summary>
        const int LM_ERROR_LICENSE_ALREADY_CHECKED_OUT = -512;

        #endregion
    }
}
