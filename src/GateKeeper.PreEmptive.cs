using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Common.GateKeeper;
using Common.GateKeeper.DataSets;
using Common.GateKeeper.Enums;
using Common.GateKeeper.Events;
using Common.GateKeeper.Exceptions;

namespace Common.GateKeeper
{
	/// <summary>
	/// This class provides a platform independent way of 
	/// interfacing with different license servers.
	///
	/// Users can check for license server availability,
	/// check licenses in/ out, get allocated, available features etc.
	/// </summary>
	public class GateKeeper : ILicenseSource , IDisposable
	{
		#region ATTRIBUTES
		private bool _isDisposed;
		private readonly ReaderWriterLock _mReaderWriterLock = new ReaderWriterLock();
		#endregion //Attributes

		#region properties
		/// <summary>
		/// Determines if the license settings should be refreshed for every check-in/check-out.
		/// ClearFlexCache is only applied in case of floating license types
		/// </summary>
		public bool ClearFlexCache { get; set; } = true;

		/// <summary>
		/// Gets the license file path used to initialized the program in case of node locked license type
		/// </summary>
		private string LicenseFilePath { get; } = "";

		/// <summary>
		/// Gets the features associated with license type and path
		/// </summary>
		private List<string> Features { get; } = new List<string>();

		/// <summary>
		/// Gets the license host used to initialized the program in case of floating license type.
		/// Can be IP Address of the server or Port@Server
		/// </summary>
		private string LicenseServerHost { get; } = "";

		/// <summary>
		/// Data source to fetch information regarding all checked in and checked out features
		/// </summary>
		private readonly DSAllocatedLicenses _dsAllocatedFeatures;
		#endregion //Properties

		#region Constructer
		/// <summary>
		/// Used to initialize feature library based on the license type.
		/// Also, used to add a licenseHost or licensefile for gatekeeper watchdog to watch.
		/// If the licenseHostOrPath is already been added then request is silently ignored.
		/// In such case, multiple control objects will be provided to the software.
		/// </summary>
		/// <param name="licenseType">Type of license of the system</param>
		/// <param name="licenseHostOrPath">
		/// IP Address or Host ID of the machine to connect if license type is floating.
		/// Otherwise, license path of node locked license file.
		/// </param>
		public GateKeeper(ENLicenseType licenseType, string licenseHostOrPath)
			: this(licenseType, licenseHostOrPath, new FlexInterface())
		{
		}


		/// <summary>
		/// Used to initialize feature library based on the license type.
		/// Also, used to add a licenseHost or licensefile for gatekeeper watchdog to watch.
		/// If the licenseHostOrPath is already been added then request is silently ignored.
		/// In such case, multiple control objects will be provided to the software.
		/// </summary>
		/// <param name="licenseType">Type of license of the system</param>
		/// <param name="licenseHostOrPath">
		/// IP Address or Host ID of the machine to connect if license type is floating.
		/// Otherwise, license path of node locked license file.
		/// </param>
		/// <param name="flexServer">
		/// Interface to connect Flexera Server.
		/// Can be any other FlexServer or inherit its behaviours of the original license server.
		/// </param>
		public GateKeeper(ENLicenseType licenseType, string licenseHostOrPath, IFlexInterface flexServer)
		{
			// Set first, because the branch below and GetLicenseHostOrPath both read it.
			LicenseType = licenseType;
			// Any type other than Floating is treated as a node-locked license file path.
			if (LicenseType == ENLicenseType.Floating)
			{
				LicenseServerHost = licenseHostOrPath;
			}
			else
			{
				LicenseFilePath = licenseHostOrPath;
			}

			FlexInterface = flexServer;

			// Needs FlexInterface and the host or path already set, since GetLicenseHostOrPath
			// reads them.
			FlexJobHandle = FlexInterface.InitializeJobHandle(GetLicenseHostOrPath(), licenseType);
			// A zero handle means initialization failed; throwing here means no instance ever
			// exists without a valid handle.
			if (FlexJobHandle == IntPtr.Zero)
			{
				throw new ApplicationException("Failed to initialize License Manager.");
			}
			_dsAllocatedFeatures = new DSAllocatedLicenses();
		}
		#endregion // Constructor

		#region Activation OR Initialize methods

		/// <summary>
		/// This method will start a watcher thread on your behalf, which will inform your application
		/// regarding changes in status in the license server.
		/// Please attach eventhandler to the event: LicenseServerStatusChanged
		/// (otherwise you won't be notified about the changed)
		///
		/// (call this AFTER attaching event handler to "LicenseServerStatusChanged" event)      
		/// </summary>
		public void Connect()
		{
			// Connection will only make sense if flex database is configured as floating license server.
			if (LicenseType == ENLicenseType.Floating)
			{
				MyWatchDog = new GateKeeperWatchDog(FlexInterface, FlexJobHandle);
				// This adds the handlers attached at this moment; handlers attached to
				// LicenseServerStatusChanged afterwards are not forwarded to the watchdog.
				MyWatchDog.LicenseServerStatusChanged += LicenseServerStatusChanged;
				// ConnectLicenseServerListener throws when no handler is attached, so it is only
				// called when one is; false means no initial status report.
				if (LicenseServerStatusChanged != null)
				{
					ConnectLicenseServerListener(false);
				}
				// Monitoring starts after the listener is registered, so the first status change
				// can reach the handlers.
				MyWatchDog.StartMonitoring(LicenseServerHost);
			}
		}

		/// <summary>
		/// Please call this LAST before your application exits.
		/// (You may call explicitly or leave it to GC)
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// If you need thread safety, use a lock around these  
			// operations, as well as in your methods that use the resource. 
			if (_isDisposed)
				return;

			// Every feature name recorded by AddLicenseInfo is checked in with keep false. Rows
			// are not removed here, so enumerating the table stays valid.
			foreach (DSAllocatedLicenses.AllocatedFeaturesRow allocatedFeature in _dsAllocatedFeatures.AllocatedFeatures)
			{
				// A failed check-in is swallowed so the remaining features, the watchdog stop and
				// the handle release still run.
				try
				{
					FlexInterface.CheckInLicense(FlexJobHandle, allocatedFeature.FeatureName, false);
				}
				catch (Exception)
				{
					// try checking all licenses back in
				}
			}

			// Null for node-locked instances, or when Connect was never called.
			if (MyWatchDog != null)
			{
				// Polling stops before the job handle it was built with is released.
				MyWatchDog.StopPolling();
				MyWatchDog = null;
			}
			// releases not allocated feature/library for next ease.
			FlexInterface.ReleaseJobHandle(FlexJobHandle);

			// Note disposing has been done. 
			_isDisposed = true;
		}

		#endregion // Activation OR initialize methods

		#region License Management Methods

		/// <summary>
		/// Checks out the licenses.
		/// Throws exception in case of any errors.
		/// checks in license if current host has already checked out the licenses.
		/// </summary>
		public void CheckOutLicense(string featureName, string featureVersion, int howMany)
		{
			// Read mode with an infinite wait.
			using (new ReaderWriterLockManager(_mReaderWriterLock, ReaderWriterLockManager.LockType.Read, Timeout.Infinite))
			{
				// If the check-out throws, AddLicenseInfo is skipped, so only successful
				// check-outs are recorded.
				FlexInterface.CheckOutLicense(FlexJobHandle, LicenseType, howMany, featureName, featureVersion, ClearFlexCache);
				// Only the name is tracked, not howMany or the version; repeated check-outs of one
				// feature keep a single row.
				AddLicenseInfo(featureName);
			}
		}
		#endregion // License management methods

		#region private methods

		/// <summary>
		/// Returns host of the license server, i.e. Port@Host in case of floating license
		/// License file path in case of node locked license.
		/// </summary>
		private string GetLicenseHostOrPath()
		{
			return LicenseType == ENLicenseType.Floating ? LicenseServerHost : LicenseFilePath;
		}

		/// <summary>
		/// Provides all the users owning the checked out feature
		/// </summary>
		/// <param name="featureName">case sensitive feature name</param>
		/// <returns>list of users checked out with this feature</returns>
		public List<string> GetUsers(string featureName)
		{
			return FlexInterface.GetAllUsersOfFeature(FlexJobHandle, featureName);
		}

		/// <summary>
		/// Provides all the host(s) that checked out the feature
		/// </summary>
		/// <param name="featureName">case sensitive feature name</param>
		/// <returns>list of hosts checked out with this feature</returns>
		public List<string> GetHosts(string featureName)
		{
			return FlexInterface.GetAllHostsUsingFeature(FlexJobHandle, featureName);
		}
		/// <summary>
		/// Provides all the hosts separated by the users owning the checked out feature.
		/// </summary>
		/// <param name="featureName">case sensitive feature name</param>
		/// <returns>list of host and user checked out with this feature</returns>
		public List<string> GetHostAndUserOfFeature(string featureName)
		{
			return FlexInterface.GetHostAndUserOfFeature(FlexJobHandle, featureName);
		}
		/// <summary>
		/// Returns all available features in the source
		/// </summary>
		/// <returns>list of features available in Flex database</returns>
		public List<string> GetAllFeatures()
		{
			return FlexInterface.GetFeatureList(FlexJobHandle);
		}

		/// <summary>
		/// Checks if the feature does exist in the license source
		/// </summary>
		/// <param name="feature">feature to check for availability in source</param>
		/// <returns>true or false</returns>
		public bool FeatureExists(string feature)
		{
			// Fetches the full list on every call; List.Contains compares strings exactly and
			// case-sensitively.
			return GetAllFeatures().Contains(feature);
		}

		/// <summary>
		/// Indicates whether the host has checked out the license or not in case of floating license
		/// </summary>
		/// <param name="feature">case sensitive feature</param>
		/// <returns>true or false</returns>
		public bool HostHasCheckedOutFeature(string feature)
		{
			// Check if license type is floating
			if (LicenseType != ENLicenseType.Floating)
				throw new LicenseSourceUnavailableException();

			// Check if Machine Name is valid host for license checkout
			return GetHosts(feature).Contains(Environment.MachineName);
		}

		/// <summary>
		/// Indicates whether user has checked out the license or not
		/// </summary>
		/// <param name="feature">case sensitive feature</param>
		/// <returns>true or false</returns>
		public bool UserHasCheckedOutFeature(string feature)
		{
			// Matches Environment.UserName exactly, including case.
			return GetUsers(feature).Contains(Environment.UserName);
		}

		/// <summary>
		/// Retrieves Feature usages of passed feature
		/// </summary>
		/// <param name="feature">Feature to consider to retrieve usage from Flex API</param>
		/// <param name="version">Version of the feature to retrieve usage from Flex Server</param>
		/// <returns>Feature usage information</returns>
		public FeatureUsage GetFeatureUsage(string feature, string version)
		{
			// Feature usage is attached for only floating licenses.
			// Because, floating license maintains the count
			// of feature units consumed by each host.
			if (LicenseType == ENLicenseType.NodeLocked)
			{
				// Node-locked usage is not queried; only existence is checked, and the version is
				// ignored.
				if (!FeatureExists(feature))
					throw new ApplicationException("Feature does not exist in source.");
				return FeatureUsage.Infinite;
			}

			// Every type other than NodeLocked is queried on the server.
			return FlexInterface.GetFeatureUsageData(FlexJobHandle, feature, version);
		}

		#endregion // private methods

		/// <summary>
		/// If the system can hold on using freed feature, then keep is provided true.
		/// Otherwise, false.
		/// 
		/// Please note that you are also responsible for checking out the full amount of feature every time you
		/// keep the feature.
		/// If you fail to do so, it could result in loss of license on the gate keeper controller with or without any or 
		/// apparent reason.
		/// </summary>
		/// <param name="featureName">case sensitive feature name</param>
		/// <param name="keep">true or false</param>
		public void CheckInLicense(string featureName, bool keep)
		{
			using (new ReaderWriterLockManager(_mReaderWriterLock, ReaderWriterLockManager.LockType.Read, Timeout.Infinite))
			{
				// If the check-in throws, the record is kept, so Dispose will try to check it in
				// again.
				FlexInterface.CheckInLicense(FlexJobHandle, featureName, keep);
				// The row is removed whatever the value of keep.
				RemoveLicenseInfo(featureName);
			}
		}

		/// <summary>
		/// In floating license, license server availability is checked every X number of seconds.
		/// Whenever, the information is changed, this event will be invoked to notify the user of library.
		/// 
		/// Please note that, you must provide a license server (provided in flexconfig.xml)
		/// before invoking this method. If you have not provided event handler
		/// to LicenseServerStatusChanged event, then you will receive ArgumentNullException.
		/// 
		/// License type must be Floating.
		/// </summary>
		/// <param name="reportInitialStatus">reports initial status of the server just after connection has been made.</param>
		public void ConnectLicenseServerListener(bool reportInitialStatus)
		{
			if (LicenseServerStatusChanged == null)
			{
				throw new ArgumentNullException("LicenseServerStatusChanged");
			}
			// After the handler check, this does nothing when Connect has not created a watchdog.
			MyWatchDog?.AddServerStatusChangeListener(reportInitialStatus);
		}

		/// <summary>
		/// Indicates whether the license server is available currently or not
		/// </summary>
		/// <returns>true or false</returns>
		public bool IsLicenseServerAvailable()
		{
			// Short-circuits to false for non-floating types without touching MyWatchDog; a
			// floating instance must have called Connect first, since MyWatchDog is dereferenced.
			return LicenseType == ENLicenseType.Floating &&
				   MyWatchDog.LastKnownLicenseServerStatus == ENLicenseServerStatus.LICENSE_SERVER_AVAILABLE;
		}

		/// <summary>
		/// Event invoked when license server status changes from available to unavailable or from unavailable to available.
		///
		/// Please note that, this event can be invoked anytime during the execution of your program.
		/// </summary>
		public event EventHandler<LicenseServerEventArgs> LicenseServerStatusChanged;

		/// <summary>
		/// Flex job handle of this current instance
		/// </summary>
		public IntPtr FlexJobHandle { get; }

		/// <summary>
		/// Watchdog instance to watch the license server and notify its status
		/// </summary>
		private GateKeeperWatchDog MyWatchDog
		{
			// Set by Connect and cleared by Dispose.
			get; set;
		}
		private IFlexInterface FlexInterface { get; }

		/// <summary>
		/// License type of this instance
		/// </summary>
		private ENLicenseType LicenseType { get; }

		/// <summary>
		/// Adds the license info utilized in this instance
		/// </summary>
		/// <param name="featureName">Feature utilized from the server</param>
		private void AddLicenseInfo(string featureName)
		{
			// Exact, case-sensitive name match; the check keeps at most one row per feature.
			var checkouts = _dsAllocatedFeatures.AllocatedFeatures.Where(feature => feature.FeatureName == featureName).ToList();
			if (checkouts.Count == 0)
			{
				_dsAllocatedFeatures.AllocatedFeatures.AddAllocatedFeaturesRow(featureName);
			}
		}

		/// <summary>
		/// Removes the license info utilized in this instance
		/// </summary>
		/// <param name="featureName">Feature removed to the server</param>
		private void RemoveLicenseInfo(string featureName)
		{
			// Single quotes are doubled to escape them in the filter literal, e.g. a'b becomes
			// 'a''b'. A null name gives the filter FeatureName = ''.
			var checkouts = _dsAllocatedFeatures.AllocatedFeatures.Select("FeatureName = '" + featureName?.Replace("'", "''") + "'");
			// DataTable.Select returns an array, so rows can be removed from the table inside this
			// loop.
			foreach (DSAllocatedLicenses.AllocatedFeaturesRow c in checkouts)
			{
				_dsAllocatedFeatures.AllocatedFeatures.Rows.Remove(c);
			}
		}
	}
}
