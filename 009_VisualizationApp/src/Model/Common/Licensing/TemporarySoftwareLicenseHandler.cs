/*
 * Works on a private copy of the license state, so a license can be tried, saved or deleted
 * without touching the file or global features. The constructor copies the registered handler's
 * pair without raising events. Save and delete only record which was requested last.
 * TransferLicenseTo pushes the copy into the target, which raises its event and refreshes
 * features.
 */
using System;

using GalaSoft.MvvmLight.Ioc;


namespace Visualization.App.Model.Common.Licensing
{
	/// <summary>
	/// Software license handler which doesn't interfere with any global state
	/// until "Transfer..." methods are called to change the state globally by making an explicit
	/// request to do so.
	/// </summary>
	sealed class TemporarySoftwareLicenseHandler : SoftwareLicenseHandler
	{
		public TemporarySoftwareLicenseHandler(bool tryLoadCurrentLicense = true)
		{
			if (!tryLoadCurrentLicense || !SimpleIoc.Default.IsRegistered<ISoftwareLicenseHandler>())
			{
				return;
			}

			// Only a SoftwareLicenseHandler registration exposes its pair; any other
			// implementation leaves the copy empty.
			if (SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>() is SoftwareLicenseHandler currentInstance)
			{
				var (license, isValid) = GetLoadedLicenseInternal(currentInstance);
				SetLoadedLicenseInternal(license, isValid);
			}
		}

		public bool WasSaveLicenseInSystemCalled { get; private set; }
		public bool WasDeleteLicenseInSystemCalled { get; private set; }

		public void TransferLicenseTo(ISoftwareLicenseHandler target)
		{
			if (target == null)
			{
				throw new ArgumentNullException(nameof(target));
			}

			if (!(target is SoftwareLicenseHandler targetInstance))
			{
				throw new NotSupportedException("The target implementation type is not supported.");
			}

			var (license, isValid) = GetLoadedLicenseInternal();
			SetLoadedLicenseInternal(license, isValid, targetInstance);
		}

		public override void SaveLicenseInSystem()
		{
			WasSaveLicenseInSystemCalled = true;
			// The two flags exclude each other, so the last requested action wins.
			WasDeleteLicenseInSystemCalled = false;
		}

		public override void DeleteLicense()
		{
			WasDeleteLicenseInSystemCalled = true;
			WasSaveLicenseInSystemCalled = false;

			// Clears only this copy and informs this instance's own listeners; the saved file
			// stays in place.
			ResetLoadedLicenseInternal();
			RaiseOnLicenseLoaderEvent();
		}
	}
}
