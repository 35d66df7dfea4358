/*
 * Defines the licensing vocabulary: the features a licence can unlock, the outcomes of a licence
 * check, a bindable handler of unlocked features, and the handler of the application's own licence
 * file. The feature handler keeps the features, allowed devices and licence user registered under
 * an id, so they can be removed or queried again by that id. The licence handler loads, checks,
 * saves and deletes the licence and offers a demo mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using Common.Licensing;

namespace Visualization.App.Model.Common.Licensing
{
    /// <summary>
    /// The features a licence can unlock.
    /// </summary>
    public enum LicensedFeatures
    {
        MultiSession,
        Trending,
        TrendingFull,
        Scheme,
        NotificationMail,
        SystemConfigurationGet,
        SystemConfigurationReSet,
        SystemConfigurationMailSend,
        SystemConfigurationMailRequestLast,
        OpcUaRead,
        OpcUaWrite,
        ServiceAccess,
        FaultAcknowledge,
        ReSetCounters,
        ForceIOs,
        KeepLogon,
        /// <summary>
        /// UnlimitedDevices has no matching Is flag on ILicensedFeaturesHandler.
        /// </summary>
        UnlimitedDevices
    }

    /// <summary>
    /// The outcome of a licence check.
    /// </summary>
    public enum LicenseResult
    {
        /// <summary>
        /// NotLoaded is the first member, so it is the default value of a LicenseResult.
        /// </summary>
        NotLoaded,
        Invalid,
        Expired,
        Valid,
        ValidNoVisuPermission,
        ValidNotAllowed,
        ValidIncompatibleVersion
    }

    /// <summary>
    /// The features that the licences of the open connections unlock, as bindable flags.
    /// </summary>
    internal interface ILicensedFeaturesHandler : INotifyPropertyChanged
    {
        /// <summary>
        /// A plain Action event without arguments, raised separately from PropertyChanged.
        /// </summary>
        event Action OnUnlockedFeaturesChanged;

        bool IsMultiSession { get; }
        bool IsTrending { get; }
        bool IsTrendingFull { get; }
        bool IsScheme { get; }
        bool IsNotificationMail { get; }
        bool IsSystemConfigurationGet { get; }
        bool IsSystemConfigurationReSet { get; }
        bool IsSystemConfigurationMailSend { get; }
        bool IsSystemConfigurationMailRequestLast { get; }
        bool IsOpcUaRead { get; }
        bool IsOpcUaWrite { get; }
        bool IsServiceAccess { get; }
        bool IsFaultAcknowledge { get; }
        bool IsReSetCounters { get; }
        bool IsForceIOs { get; }
        bool IsKeepLogon { get; }

        /// <summary>
        /// The id given here is the key that RemoveUnlockedFeatures and GetUserForLoginLicense take
        /// later.
        /// </summary>
        void AddUnlockedFeatures(string id, IReadOnlyCollection<LicensedFeatures> unlockedFeatures, IReadOnlyCollection<string> allowedDeviceIds, LicenseFileUser licenseFileUser);

        void RemoveUnlockedFeatures(string id);

        IReadOnlyCollection<LicensedFeatures> GetUnlockedFeatures();

        IReadOnlyCollection<string> GetAllowedDevices();

        LicenseFileUser GetUserForLoginLicense(string id);
    }

    /// <summary>
    /// The licence of the application itself, kept in the cache directory.
    /// </summary>
    internal interface ISoftwareLicenseHandler
    {
        event EventHandler OnLicenseLoader;

        bool IsLicenseLoaded { get; }
        LicenseFileUser LicenseUser { get; }
        LicenseFileValidity LicenseValidity { get; }
        LicenseFileRights LicenseFileRights { get; }
        LicenseFileVisualization4 LicenseFileVisualization4 { get; }

        void LoadLicense(string licenseFile);

        LicenseResult CheckLicense();

        LicenseResult CheckLicense(DateTime date);

        void SaveLicenseInSystem();

        bool IsDemoAvailable();

        bool IsDemoModeActive();

        bool UseDemoMode();

        void DeleteLicense();

        SecureString GetLicenseFileContent();

        void LoadSavedLicense();
    }
}
