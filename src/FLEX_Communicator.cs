using System;
using System.Runtime.InteropServices;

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
    public class FLEX_Communicator : ILmgrInterface
    {
        #region "Constants"
        /**********************************************************/
        /* The way to call lc_checkout() and _lc_checkout()	      */
        /*							      */
        /* minimalist applications:				      */
        /*	(lc,job,FEATURE,version,1,0,&code,LM_DUP_PROC)	      */
        /* basic applications: 					      */
        /*    (lc,job,FEATURE,version,1,LM_CO_NOWAIT,&code,LM_DUP_PROC) */
        /* What these do:					      */
        /* minimalist -- checkout a feature, return LM_NOLICENSES    */
        /*		if no licenses are available.		      */
        /* basic -- checkout a feature, return LM_NOLICENSES if      */
        /*     no licenses are available.			      */
        /*                                                            */
        /* These options are available to block until licenses are   */
        /*     available:					      */
        /*                                                            */
        /* lc_checkout with timeout (wait for n secs) 		      */
        /*    (lc,job,FEATURE,ver,1,timeout,&code,LM_DUP_PROC)	      */
        /* lc_checkout with timeout specified in the job,	      */
        /*     i.e., via lc_set_attr(job,LM_A_MAX_TIMEOUT,timeout)    */
        /*     (lc,job,FEATURE,ver,1,LM_CO_WAIT,&code,LM_DUP_PROC)    */
        /* lc_checkout with an infinite wait                          */
        /*    (lc,job,FEATURE,version,1,LM_CO_WAIT,&code,LM_DUP_PROC) */
        /* and job has LM_A_MAX_TIMEOUT disabled			      */

        /* Request licenses right now, or fail with LM_NOLICENSES     */
        /* This is equivalent to lc_checkout(job,feat,ver,                    */
        /*                      key,license_count,1,codep)            */
        public const int LM_CO_NOWAIT = 0;

        /* Wait an infinite amount of time for the license            */
        /* This is equivalent to lc_checkout(job,feat,ver,key,                */
        /*                      license_count,2,codep)                */
        public const int LM_CO_WAIT = 1;

        /* Use the timeout value that has been specified in the       */
        /* job. This is equivalent to lc_checkout(job,feat,ver,key,           */
        /*                  license_count,lc_get_attr(job,            */
        /*                          LM_A_MAX_TIMEOUT),codep)          */

        public const int LM_CO_QUEUE = 2;

        /* Use the local-test code (i.e. set LM_A_PROTECTED_FOR_USE) */
        /* This is equivalent to lc_checkout(job,feat,ver_val,key,   */
        /*                      license,3,codep)                     */

        public const int LM_CO_LOCALTEST = 3;

        /* Do NOT request a license, just see if one is available     */
        /* without queueing, but don't check out the license (this    */
        /* version is "incompatible" with the FLEXlm V3 version =     */
        /* its return code is always OK or FAIL.		      */
        /* This is equivalent to: lc_checkout(job,feat,ver,key,               */
        /*   license_count,4,codep)                                   */

        public const int LM_CO_AVAIL_NOWAIT = 4;
        /* Do NOT request a license, just see if one is available     */
        /* without queueing, but don't check out the license. This   */
        /* version gives the complete FLEXlm 3 return codes.	      */
        /* This is equivalent to: lc_checkout(job,feat,ver,key,               */
        /*   license_count,LM_CO_AVAIL_NOWAIT_RC,codep)               */

        public const int LM_CO_AVAIL_NOWAIT_RC = 5;
        /**********************************************************/
        /* Checkout modes/policies */
        /**********************************************************/

        public const int LM_RESTRICTIVE = 1;/* FLEXlm V2.0 emulation for restrictive  */
                                            /* quit on a redundancy lose              */
        public const int LM_QUEUE = 2;      /* FLEXlm V2.0 emulation for queued       */
                                            /* queued= blocking till done             */
        public const int LM_FAILSAFE = 3;   /* FLEXlm V2.0 emulation for failsafe     */
                                            /* Allows hot spare                       */
        public const int LM_LENIENT = 4;    /* FLEXlm V2.0 emulation for lenient      */
                                            /* Allows heartbeat failure               */
        public const int LM_MANUAL_HEARTBEAT = 256;   /* Manual control of heartbeat   */
                                                      /* for testing and security      */
        public const int LM_RETRY_RESTRICTIVE = 512;    /* retry restrictive sometimes   */
        /// <summary>
        /// Accepted by the FlexInterface.Policy setter alongside the LM_RESTRICTIVE to
        /// LM_RETRY_RESTRICTIVE values. Values outside that set are rejected there.
        /// </summary>
        public const int LM_CHECK_BADDATE = 2048;
        #endregion "Constants"



        /// <summary>
        /// Every entry point below binds by name to lmgr11.dll, so that DLL must be loadable from
        /// the process search path. Otherwise the first call throws DllNotFoundException. The job
        /// handle comes back through the out parameter, and callers use that value rather than the
        /// return value.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "new_job", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.SysUInt)]
        private static extern IntPtr Newjob(out IntPtr JobHandle,
            [MarshalAs(UnmanagedType.LPStr)]string licPath);

        /// <summary>
        /// Frees a handle obtained from new_job. The handle must not be used again after this call.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "free_job", CharSet = CharSet.Ansi)]
        private static extern void ReleaseJobhandle(IntPtr JobHandle);


        /// <summary>
        /// Returns a pointer to an ANSI string owned by the native side. Callers copy it with
        /// Marshal.PtrToStringAnsi and never free it.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "get_username", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.SysUInt)]
        private static extern IntPtr GetUsername(IntPtr user);

        /// <summary>
        /// Same ownership rule as get_username: the native side owns the returned string and
        /// callers only copy it.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "get_hostname", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.SysUInt)]
        private static extern IntPtr GetHostname(IntPtr user);

        /// <summary>
        /// Returns an indexable native array that is read with get_feature. A zero pointer is
        /// treated by callers as "license source unavailable".
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "get_featurelist", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.SysUInt)]
        private static extern IntPtr GetFeaturelist(IntPtr job);

        /// <summary>
        /// Callers keep increasing index until this returns a pointer that marshals to null, and
        /// treat that as the end of the list.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "get_feature", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.SysUInt)]
        private static extern IntPtr Getfeature(IntPtr featureArray, int index);

        [DllImport("lmgr11.dll", EntryPoint = "get_num_licenses", CharSet = CharSet.Ansi)]
        private static extern int GetNumberofCheckoutLicenses(IntPtr user);


        /// <summary>
        /// Steps along the native user list. A zero result ends every loop that walks it.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "get_next_user", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.SysUInt)]
        private static extern IntPtr Nextuser(IntPtr user);

        /// <summary>
        /// The return code is 0 on success, or one of the negative LM_ERROR codes listed in
        /// FlexInterface.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "checkout", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int Checkoutfeature(IntPtr jobHandle,
            [MarshalAs(UnmanagedType.LPStr)]string featureName,
            [MarshalAs(UnmanagedType.LPStr)]string version,
            [MarshalAs(UnmanagedType.I4)]int numberOfLic,
            [MarshalAs(UnmanagedType.I4)]int flag);

        /// <summary>
        /// keep is passed as an int, with 1 for true and 0 for false. Callers ignore the return
        /// code.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "checkin", CharSet = CharSet.Ansi)]
        private static extern int Checkinfeature(
            [MarshalAs(UnmanagedType.SysUInt)]IntPtr jobHandle,
            [MarshalAs(UnmanagedType.LPStr)]string featureName,
            [MarshalAs(UnmanagedType.I4)]int keep);

        /// <summary>
        /// numberOfReconnects is both read and written by the native side, so it is marshalled by
        /// ref.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "heartbeat", CharSet = CharSet.Ansi)]
        private static extern int HeartBeat(IntPtr jobHandle, ref int numberOfReconnects, int min);

        [DllImport("lmgr11.dll", EntryPoint = "get_userlist", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.SysUInt)]
        private static extern IntPtr GetUserlist(IntPtr jobHandle, string feature);

        /// <summary>
        /// The return is marshalled as a managed string, so the runtime copies the native text.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "errstring", CharSet = CharSet.Ansi)]
        private static extern string lt_errstring(System.IntPtr jobHandle);

        [DllImport("lmgr11.dll", EntryPoint = "l_perror", CharSet = CharSet.Ansi)]
        private static extern void l_perror(System.IntPtr jobHandle, string szErrStr);

        [DllImport("lmgr11.dll", EntryPoint = "lc_cleanup", CharSet = CharSet.Ansi)]
        private static extern void lc_cleanup(System.IntPtr jobHandle);

        /// <summary>
        /// The three counts are written back through ref. Callers pre-set them to 0, so a failed
        /// call yields zero counts.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "get_feature_info", CharSet = CharSet.Ansi)]
        //Not availalble in V3.2 but in V4,enhance to V11.
        private static extern int GetFeatureinfo(System.IntPtr jobHandle,
            [MarshalAs(UnmanagedType.LPStr)]string feature, [MarshalAs(UnmanagedType.LPStr)]string version,
            ref int totalLicenses, ref int inUse, ref int overdraft);

        /// <summary>
        /// Callers pass one feature per call. A result of 0 or
        /// LM_ERROR_FEATURE_NOT_SUPPORTED_BY_SERVER is treated as success.
        /// </summary>
        [DllImport("lmgr11.dll", EntryPoint = "check_in_all_features_on_host", CharSet = CharSet.Ansi)]
        private static extern int CheckinAllFeaturesonHost(IntPtr job,
            [MarshalAs(UnmanagedType.LPStr)]string feature,
            [MarshalAs(UnmanagedType.LPStr)]string user,
            [MarshalAs(UnmanagedType.LPStr)]string host,
            [MarshalAs(UnmanagedType.LPStr)]string display);


        #region ILmgrInterface Members

        /// <summary>
        /// Thin forwarding layer so FlexInterface can reach the native calls through ILmgrInterface
        /// rather than the DllImport declarations.
        /// </summary>
        public IntPtr NewJob(out IntPtr JobHandle, string licPath)
        {
            return Newjob(out JobHandle, licPath);
        }

        public void ReleaseJobHandle(IntPtr JobHandle)
        {
            ReleaseJobhandle(JobHandle);
        }

        public IntPtr GetUserName(IntPtr user)
        {
            return GetUsername(user);
        }

        public IntPtr GetHostName(IntPtr user)
        {
            return GetHostname(user);
        }

        public IntPtr GetFeatureList(IntPtr job)
        {
            return GetFeaturelist(job);
        }

        public IntPtr GetFeature(IntPtr featureArray, int index)
        {
            return Getfeature(featureArray, index);
        }

        public int GetNumberOfCheckoutLicenses(IntPtr user)
        {
            return GetNumberofCheckoutLicenses(user);
        }

        public IntPtr NextUser(IntPtr user)
        {
            return Nextuser(user);
        }

        /// <summary>
        /// The marshalling attributes on these parameters only take effect on the extern
        /// declaration, which carries its own copies.
        /// </summary>
        public int CheckoutFeature(IntPtr jobHandle, [MarshalAs(UnmanagedType.LPStr)]string featureName, [MarshalAs(UnmanagedType.LPStr)]string version, [MarshalAs(UnmanagedType.I4)]int numberOfLic, [MarshalAs(UnmanagedType.I4)]int flag)
        {
            return Checkoutfeature(jobHandle, featureName, version, numberOfLic, flag);
        }

        public int CheckinFeature([MarshalAs(UnmanagedType.SysUInt)]IntPtr jobHandle, [MarshalAs(UnmanagedType.LPStr)]string featureName, [MarshalAs(UnmanagedType.I4)]int keep)
        {
            return Checkinfeature(jobHandle, featureName, keep);
        }

        public int Heartbeat(IntPtr jobHandle, ref int numberOfReconnects, int min)
        {
            return HeartBeat(jobHandle, ref numberOfReconnects, min);
        }

        public IntPtr GetUserList(IntPtr jobHandle, string feature)
        {
            return GetUserlist(jobHandle, feature);
        }

        public string GetLastError(System.IntPtr jobHandle)
        {
            return lt_errstring(jobHandle);
        }
        public void ShowErrorDialog(System.IntPtr jobHandle, string szErrStr)
        {
            l_perror(jobHandle, szErrStr);
        }

        public void Cleanup(System.IntPtr jobHandle)
        {
            lc_cleanup(jobHandle);
        }

        public int GetFeatureInfo(System.IntPtr jobHandle, [MarshalAs(UnmanagedType.LPStr)] string feature, [MarshalAs(UnmanagedType.LPStr)] string version, ref int totalLicenses, ref int inUse, ref int overdraft)
        {
            return GetFeatureinfo(jobHandle, feature, version, ref totalLicenses, ref inUse, ref overdraft);
        }

        public int CheckinAllFeaturesOnHost(IntPtr job, string feature, string user, string host, string display)
        {
            return CheckinAllFeaturesonHost(job, feature, user, host, display);
        }
        #endregion
    }
}
