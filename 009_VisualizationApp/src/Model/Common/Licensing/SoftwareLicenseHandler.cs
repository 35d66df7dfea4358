/*
 * Keeps the loaded license file and its validity flag as one pair guarded by _LicenseLock, and
 * loads, checks, saves and deletes the license file in the cache directory. A demo period is
 * recorded as a Base64-encoded end date in a binary value under the current user's registry. It is
 * created once and read back by the demo checks. After a change the handler pushes the unlocked
 * features to the ILicensedFeaturesHandler from SimpleIoc and raises OnLicenseLoader. Saving and
 * deleting also reset the reminder acknowledgement, and derived classes reach the pair only
 * through the protected helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;

using Common.Licensing;
using Common.Util;

using Communication.Common.Caching;

using GalaSoft.MvvmLight.Ioc;

using Microsoft.Win32;


using CommonLicensing = Common.Licensing;
using Logging;

namespace Visualization.App.Model.Common.Licensing
{
	/// <summary>
	/// Central class to import and check software licenses.
	/// </summary>
	class SoftwareLicenseHandler : ISoftwareLicenseHandler
	{
		private const string DEMO_REG_KEY = "SOFTWARE\\renreria";
		private const string DEMO_REG_VALUE_NAME = "settings";
		private const int DEMO_RUNTIME_DAYS = 10;

		readonly string _LicensePath = Path.Combine(CacheDirectoryUtil.CacheRootDir, "visualization.lic");

		CommonLicensing.LicenseFile _LicenseFile;
		bool _IsLicenseValid;
		readonly object _LicenseLock = new object();

		/// <summary>
		/// Loads a software license file from the specified path.
		/// Any existing license is overwritten.
		/// </summary>
		/// <param name="licenseFile">Path to the license file that should be loaded.</param>
		public void LoadLicense(string licenseFile)
		{
			// A missing file clears any loaded license but raises no event and does not refresh
			// the licensed features.
			if (!File.Exists(licenseFile))
			{
				ResetLoadedLicenseInternal();
				return;
			}

			var (license, isValid) = FileHandling.ReadLicense(licenseFile);
			// An invalid license is still stored with its flag false, so IsLicenseLoaded becomes
			// true while CheckLicense receives isValid false.
			if (!isValid)
			{
				Logging.Logger.Default().Fatal("Invalid software license loaded!");
			}

			// Storing both fields under one lock keeps readers from seeing a new license paired
			// with the old validity flag.
			lock (_LicenseLock)
			{
				_LicenseFile = license;
				_IsLicenseValid = isValid;
			}

			// The features handler is not notified here; LoadSavedLicense and SaveLicenseInSystem
			// do that afterwards.
			RaiseOnLicenseLoaderEvent();
		}

		/// <summary>
		/// Checks the loaded license against the current date.
		/// </summary>
		/// <returns><see cref="LicenseResult.Fine"/> when the license is loaded, valid and within its validity.</returns>
		public LicenseResult CheckLicense() => CheckLicense(DateTime.Now);

		/// <summary>
		/// Checks the license before the validity check against a tested <paramref name="date"/>.
		/// </summary>
		/// <param name="date">Tested date to check the license with.</param>
		/// <returns><see cref="LicenseResult.Fine"/> when the license is loaded, valid and within its validity.</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public LicenseResult CheckLicense(DateTime date)
		{
			// Synchronized locks on this instance, separately from _LicenseLock, and the pair is
			// read as one snapshot.
			var (license, isValid) = GetLoadedLicenseInternal();
			if (license == null)
			{
				return LicenseResult.NotLoaded;
			}

			return license.CheckLicense(isValid, date, true, true);
		}

		/// <summary>
		/// Saves the license to the default save location.
		/// If another license is loaded, it is overwritten.
		/// </summary>
		public virtual void SaveLicenseInSystem()
		{
			// Writes whatever is loaded, including a license whose validity flag is false.
			var license = GetLoadedLicenseInternal().license;
			FileHandling.WriteLicense(_LicensePath, license);

			// Features are refreshed and listeners informed first; then -1 is stored as
			// acknowledged days, so the next reminder check for this license returns true once it
			// is within the alert range.
			NotifyLicensedFeaturesHandler();
			RaiseOnLicenseLoaderEvent();
			var spwExpirationReminder = new SoftwareLicenseExpirationReminder();
			spwExpirationReminder.ResetAcknowledgedReminder();
		}

		/// <summary>
		/// Checks whether the demo timer can be started.
		/// </summary>
		/// <returns>True when demo mode can be started, false otherwise.</returns>
		public bool IsDemoAvailable()
		{
			// A missing key means the demo has never been started, so it is offered.
			var key = Registry.CurrentUser.OpenSubKey(DEMO_REG_KEY);
			if (key == null)
			{
				return true;
			}

			try
			{
				var tickEncodedStr = (byte[])key.GetValue(DEMO_REG_VALUE_NAME);
				if (tickEncodedStr == null)
				{
					return false;
				}

				// The stored bytes are the ASCII text of a Base64 string whose decoded UTF-8 text
				// is the demo end date, the reverse of what UseDemoMode writes.
				var dateDecodedStr = Convert.FromBase64String(Encoding.ASCII.GetString(tickEncodedStr));
				var dateRunTill = DateTime.Parse(Encoding.UTF8.GetString(dateDecodedStr), CultureInfo.InvariantCulture);

				// The demo stays available until the stored end date passes; an unreadable value
				// ends in the catch and reports no demo.
				return dateRunTill > DateTime.Now;
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				return false;
			}
		}

		/// <summary>
		/// Checks whether the demo timer is active.
		/// </summary>
		/// <returns>True when demo mode is active, false otherwise.</returns>
		public bool IsDemoModeActive()
		{
			// Same decoding as IsDemoAvailable, but here a missing key means no demo was started,
			// so the result is false.
			try
			{
				var key = Registry.CurrentUser.OpenSubKey(DEMO_REG_KEY);
				if (key == null)
				{
					return false;
				}

				var tickEncodedStr = (byte[])key.GetValue(DEMO_REG_VALUE_NAME);
				if (tickEncodedStr == null)
				{
					return false;
				}

				var dateDecodedStr = Convert.FromBase64String(Encoding.ASCII.GetString(tickEncodedStr));
				var dateRunTill = DateTime.Parse(Encoding.UTF8.GetString(dateDecodedStr), CultureInfo.InvariantCulture);

				return dateRunTill > DateTime.Now;
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				return false;
			}
		}

		/// <summary>
		/// Starts the demo timer (registry entry).
		/// </summary>
		/// <returns>True when the demo can be used, false otherwise.</returns>
		public bool UseDemoMode()
		{
			if (!IsDemoAvailable())
			{
				return false;
			}

			var key = Registry.CurrentUser.OpenSubKey(DEMO_REG_KEY);
			// An existing key at this point belongs to a demo that is still running; its end date
			// is kept, so repeated calls never extend the period.
			if (key != null)
			{
				NotifyLicensedFeaturesHandler();
				return true;
			}

			key = Registry.CurrentUser.CreateSubKey(DEMO_REG_KEY);

			// The end is ten days after the current local time, written in the sortable pattern so
			// the invariant-culture parse in the checks reads it back.
			var dateRunTill = DateTime.Now.AddDays(DEMO_RUNTIME_DAYS);
			var dateTimeInfo = new DateTimeFormatInfo();

			var dateEncodedStr = dateRunTill.ToString(dateTimeInfo.SortableDateTimePattern);
			var dateStrArray = Encoding.UTF8.GetBytes(dateEncodedStr);
			var tickDecodedStrArray = Encoding.ASCII.GetBytes(Convert.ToBase64String(dateStrArray));

			key.SetValue(DEMO_REG_VALUE_NAME, tickDecodedStrArray, RegistryValueKind.Binary);

			NotifyLicensedFeaturesHandler();
			return true;
		}

		public virtual void DeleteLicense()
		{
			try
			{
				// The in-memory license is cleared before the file is removed, so a failed delete
				// still leaves no license loaded; the exception is logged and rethrown.
				ResetLoadedLicenseInternal();

				if (File.Exists(_LicensePath))
				{
					File.Delete(_LicensePath);
				}

				NotifyLicensedFeaturesHandler();
				RaiseOnLicenseLoaderEvent();
				var spwExpirationReminder = new SoftwareLicenseExpirationReminder();
				spwExpirationReminder.ResetAcknowledgedReminder();
			}
			catch (Exception e)
			{
				Logging.Logger.Default().Error("[DeleteLicense] An error occurred while trying to remove the license.", e);
				throw;
			}
		}

		/// <returns>The content of the software license</returns>
		public SecureString GetLicenseFileContent()
		{
			if (!File.Exists(_LicensePath))
			{
				return new SecureString();
			}

			// Read as UTF-8 text and passed to ToSecureString; with no saved file an empty
			// SecureString is returned.
			return File.ReadAllText(_LicensePath, Encoding.UTF8).ToSecureString();
		}

		/// <summary>
		/// Loads the license from system (%LocalAppData%). May contains an execption error handling from called functions.
		/// </summary>
		public void LoadSavedLicense()
		{
			if (File.Exists(_LicensePath))
			{
				LoadLicense(_LicensePath);
			}

			// Runs even without a saved file, so listeners are informed and features are computed
			// from the demo state alone.
			NotifyLicensedFeaturesHandler();
			RaiseOnLicenseLoaderEvent();
		}
		private void NotifyLicensedFeaturesHandler()
		{
			var licensedFeatureHandler = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>();

			var (license, isValid) = GetLoadedLicenseInternal();
			if (!isValid)
			{
				// Treating an invalid license as absent keeps its features locked.
				license = null;    // pretend that there is no license
			}

			var visu4 = license?.Visualization4;

			var isExpired = CheckLicense() == LicenseResult.Expired;

			// The demo counts when the license has no Visualization4 section or has expired, and
			// the demo end date is still ahead.
			var isUsingExpiredDemo = (visu4 == null || isExpired) && IsDemoModeActive();

			// Only an expired license without an active demo gets an empty feature list.
			var featureList = isExpired && !isUsingExpiredDemo
				? new List<LicensedFeatures>(0)
				: visu4.GetLicensedFeatures(isUsingExpiredDemo);


			licensedFeatureHandler.AddUnlockedFeatures("software_license_features", featureList, visu4?.EquipmentIDs, license?.User);
		}

		protected (CommonLicensing.LicenseFile license, bool isValid) GetLoadedLicenseInternal()
		{
			lock (_LicenseLock)
			{
				return (_LicenseFile, _IsLicenseValid);
			}
		}

		/// <summary>
		/// The static overloads let a derived class read or write another handler's pair under that
		/// handler's own lock; a null source yields no license and false.
		/// </summary>
		protected static (CommonLicensing.LicenseFile, bool) GetLoadedLicenseInternal(SoftwareLicenseHandler source)
		{
			if (source == null)
			{
				return (null, false);
			}

			lock (source._LicenseLock)
			{
				return (source._LicenseFile, source._IsLicenseValid);
			}
		}

		protected void ResetLoadedLicenseInternal()
		{
			lock (_LicenseLock)
			{
				_LicenseFile = null;
				_IsLicenseValid = false;
			}
		}

		protected void SetLoadedLicenseInternal(CommonLicensing.LicenseFile license, bool isValid)
		{
			lock (_LicenseLock)
			{
				_LicenseFile = license;
				// The flag can only be true when a license is present.
				_IsLicenseValid = license != null && isValid;
			}
		}

		protected static void SetLoadedLicenseInternal(CommonLicensing.LicenseFile license, bool isValid, SoftwareLicenseHandler target)
		{
			if (target == null)
			{
				return;
			}

			lock (target._LicenseLock)
			{
				target._LicenseFile = license;
				target._IsLicenseValid = license != null && isValid;
			}

			// Unlike the instance setter, this one raises the target's event and refreshes the
			// features handler, so the change takes effect globally.
			target.RaiseOnLicenseLoaderEvent();
			target.NotifyLicensedFeaturesHandler();
		}

		public event EventHandler OnLicenseLoader;

		protected void RaiseOnLicenseLoaderEvent() => OnLicenseLoader?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// Each property takes a fresh snapshot under the lock and returns null when no license is
		/// loaded.
		/// </summary>
		public bool IsLicenseLoaded => GetLoadedLicenseInternal().license != null;
		public CommonLicensing.LicenseFileUser LicenseUser => GetLoadedLicenseInternal().license?.User;
		public CommonLicensing.LicenseFileValidity LicenseValidity => GetLoadedLicenseInternal().license?.Validity;
		public CommonLicensing.LicenseFileRights LicenseFileRights => GetLoadedLicenseInternal().license?.Rights;
		public CommonLicensing.LicenseFileVisualization4 LicenseFileVisualization4 => GetLoadedLicenseInternal().license?.Visualization4;
	}
}
