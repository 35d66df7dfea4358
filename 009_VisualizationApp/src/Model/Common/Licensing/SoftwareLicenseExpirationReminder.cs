/*
 * Decides whether to show a license-expiry reminder, so the user sees at most one reminder per
 * window. ShouldShowReminder turns the loaded license's expiry into whole remaining days. It
 * places that count, and the last acknowledged count from the app settings, into windows between
 * neighbouring entries of _ReminderDays. It shows the reminder only when the current window lies
 * below the acknowledged one. The caller must then pass the returned days to
 * SaveReminderAcknowledged, and ResetAcknowledgedReminder stores -1 so the next check shows a
 * reminder again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GalaSoft.MvvmLight.Ioc;

using Visualization.App.Model.Settings;


namespace Visualization.App.Model.Common.Licensing
{
	/**
	 * <b>SoftwareLicenseExpirationReminder</b> should be used to get a single
	 * precise notification about the software license expiry.
	 *
	 * The remainder alert days are defined in reversed order in _ReminderDays.
	 *
	 * Usage pattern could be as follows:
	 *
	 * <code>
	 * // Somewhere during the startup time, the software license (AppSettings.AcknowledgedSoftwareLicenseExpiryDays)
	 * // should be loaded from the settings file into memory.
	 *
	 * // Somewhere showing the alert dialog, but before that should be checked whether it's really needed.
	 * var reminder = new SoftwareLicenseExpirationReminder();
	 * // [...]
	 * if (reminder.ShouldShowReminder(DateTime.UtcNow, out int remainingDays))
	 * {
	 *     // present window
	 *
	 *     // On enter or dismiss.
	 *     reminder.SaveReminderAcknowledged(remainingDays);
	 * }
	 * </code>
	 *
	 * Note: the license remainder days should be saved also on removal and import of a new license.
	 */
	class SoftwareLicenseExpirationReminder
	{
		/// <summary>
		/// Reference to software license handler to check if a valid license is loaded
		/// and which is its expiry date.
		/// </summary>
		private readonly ISoftwareLicenseHandler _SoftwareLicenseHandler;
		/// <summary>
		/// Reference to visualization settings to store the remainder information about
		/// when was last time the info was displayed to a user.
		/// </summary>
		private readonly ISettingsModel _SettingsModel;

		/// <summary>
		/// List of all possible alerting periods until software license expiry.
		/// The list should be in descending order as otherwise the range detection algorithm wouldn't work.
		/// </summary>
		private readonly IReadOnlyList<int> _ReminderDays = new List<int>
		{
			30,
			14,
			7,6,5,4,3,2,1,0
		};

		public SoftwareLicenseExpirationReminder()
		{
			// Both services must be registered in SimpleIoc before this constructor runs; they are
			// resolved once and kept for the lifetime of the instance.
			_SoftwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
			_SettingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
		}

		/// <summary>
		/// Returns whether to show an expiry alert with an user friendly message.
		/// Additionally the number of remaining days until the license expiry will be saved.
		/// </summary>
		/// <param name="testDate">Optional date if the testing should be performed at an other time and the date of now. The time gets stripped.</param>
		/// <param name="remainingDays">Out parameter which will contain the number of days until the license expiry. If 'int.MinValue', the license isn't loaded. If 'int.MaxValue' the license has no expiry date.</param>
		/// <returns>True, when a alert should be dispalyed, false otherwise.</returns>
		public bool ShouldShowReminder(DateTime testDate, out int remainingDays)
		{
			// int.MinValue (no license) and any past expiry are rejected at the next check;
			// int.MaxValue (no expiry date) is rejected at the check against the largest reminder
			// day.
			remainingDays = GetRemainingDays(testDate);

			// Unavailable, invalid license.
			if (remainingDays < 0)
			{
				return false;
			}

			// We are too early for the alert.
			var max = _ReminderDays.Max();
			// With the list shown, 31 or more remaining days never alert; 30 and below reach the
			// window comparison.
			if (remainingDays > max)
			{
				return false;
			}

			// Get the previously saved remaining days
			var acknowledgedDays = _SettingsModel.AppSettings.AcknowledgedSoftwareLicenseExpiryDays;

			// If the value isn't set, a reminder should be shown.
			// This could happen for some legacy reasons, or after a new license has been uploaded.
			if (acknowledgedDays < 0)
			{
				return true;
			}

			// Example: 10 remaining days give the window (14, 7); an earlier acknowledgement at 20
			// days gives (30, 14), so the final comparison sees 14 >= 14 and shows the reminder.
			var notifyWindow = GetReminderWindow(remainingDays);

			// Check if the acknowledged days are in the same sub-period as the current remaining days.
			var acknowledgedWindow = GetReminderWindow(acknowledgedDays);

			// Acknowledging at 10 days and checking again at 8 yields (14, 7) twice, 7 >= 14
			// fails, and no second reminder appears in that window.
			return ShouldShowReminder(notifyWindow, acknowledgedWindow);
		}


		#region Acknowledge remainder Functions

		/// <summary>
		/// Saves the acknowledged period to memory and writes it to the settings backend.
		///
		/// The acknowledged days have to be less or equal the maximum value of the _ReminderDays list.
		/// </summary>
		/// <param name="acknowledgedDays">Number of remaining days that were acknowledged.</param>
		public void SaveReminderAcknowledged(int acknowledgedDays)
		{
			// Only an upper bound is enforced, so negative values such as the -1 stored by
			// ResetAcknowledgedReminder are accepted and later make ShouldShowReminder return
			// true.
			if(acknowledgedDays > _ReminderDays.Max())
			{
				throw new ArgumentOutOfRangeException(nameof(acknowledgedDays), $"The maximum allowed value is {_ReminderDays.Max()}");
			}

			// Order is important
			_SettingsModel.AppSettings.AcknowledgedSoftwareLicenseExpiryDays = acknowledgedDays;
			// SaveSettings persists whatever AppSettings holds at the moment of the call, which is
			// why the value is assigned first.
			_SettingsModel.SaveSettings();
		}

		/// <summary>
		/// Resets the acknowledged remainder to '-1'.
		/// Use this to let the next 'ShouldShowReminder(DateTime,int)' call return 'true';
		/// E.g. This could be useful when a new license has been imported.
		/// </summary>
		public void ResetAcknowledgedReminder()
		{
			// -1 is equivalent to the initial value.
			SaveReminderAcknowledged(-1);
		}

		#endregion Acknowledge remainder Functions


		#region Private Functions

		private int GetRemainingDays(DateTime testDate)
		{
			// No license loaded.
			if (!_SoftwareLicenseHandler.IsLicenseLoaded)
			{
				// Remaining days are unknown.
				return int.MinValue;
			}

			// Checked against 'null' in beginning of function.
			var expiryDate = _SoftwareLicenseHandler.LicenseValidity?.DateOfExpiry;
			// No expiry date set.
			if (expiryDate == null)
			{
				// In a certain way remaining days are infinite.
				return int.MaxValue;
			}

			// Both values are cut to midnight, so the difference counts calendar days whatever the
			// time of day: an expiry three days after the test date gives 3, the same day 0, and
			// the day before -1.
			var dateOfExpiry = expiryDate.Value.Date;
			testDate = testDate.Date;	// Strip time

			return Convert.ToInt32(Math.Round(dateOfExpiry.Subtract(testDate).TotalDays, 0));
		}


		/// <summary>
		/// Returns the reminder window a certain remaining days value is in.
		/// </summary>
		/// <param name="remainingDays">Remaining days of the current software license.</param>
		/// <returns>The upper and the lower bounds in which the remaining days are [upper, lower).</returns>
		private (int upper, int lower) GetReminderWindow(int remainingDays)
		{
			// Equivalent to 'null'.
			var upper = int.MaxValue;
			var lower = int.MinValue;

			// If upper value is 'null', lower is 'getFirst'
			if(_ReminderDays.Any(x => x >= remainingDays))
			{
				// Because the list is descending, Last picks the smallest entry still at or above
				// the value, and First below picks the largest entry under it; for 7 this gives
				// (7, 6), and for 0 it gives (0, int.MinValue).
				upper = _ReminderDays.Last(x => x >= remainingDays);
			}
			// If lower value is 'null', upper is 'Last'
			if(_ReminderDays.Any(x => x < remainingDays))
			{
				lower = _ReminderDays.First(x => x < remainingDays);
			}

			// Sanity check
			if (upper < lower)
			{
				// With a descending list, upper is at least remainingDays and lower is below it,
				// so this throws only when the list order is broken.
				throw new ArithmeticException($"Invalid calculated range {upper}-{lower} for argument: {remainingDays}");
			}

			return (upper, lower);
		}

		/// <summary>
		/// Checks if the notify and acknowledged windows are in the same range,
		/// which is the central portion of the logic to determine whether a reminder has to be shown.
		/// </summary>
		/// <param name="notifyWindow">Notification window to show a remainder in.</param>
		/// <param name="acknowledgedWindow">Window which was acknowledged.</param>
		/// <returns>True if a reminder should be shown, false otherwise.</returns>
		private static bool ShouldShowReminder((int upper, int lower) notifyWindow, (int upper, int lower) acknowledgedWindow)
		{
			// A reminder is due once the current window's upper bound is at or below the
			// acknowledged window's lower bound, meaning the days have moved into a later window;
			// for the same window lower < upper, so the result is false.
			if (acknowledgedWindow.lower >= notifyWindow.upper)
			{
				return true;
			}

			return false;
		}

		#endregion Private Functions
	}
}
