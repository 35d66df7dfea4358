/*
 * Keeps, per licence id, the set of unlocked features, the permitted device ids and the licence
 * user, and exposes the union of all registered licences' features as bindable boolean flags.
 * Adding or removing a licence recomputes the sorted, de-duplicated feature union under one lock;
 * when it changes, the flags are rewritten, each raising PropertyChanged only on a real change,
 * then the new set is logged and OnUnlockedFeaturesChanged fires after the lock is released.
 * Device permissions are combined so that any licence without a device list lifts the device
 * restriction for all.
 */
using System;
using System.Text;
using Common.Licensing;

namespace Visualization.App.Model.Common.Licensing
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using JetBrains.Annotations;
        
    internal sealed class LicensedFeaturesHandler : ILicensedFeaturesHandler, INotifyPropertyChanged
    {
        /// <summary>
        /// Features per licence id; the union across all entries is what the flags reflect.
        /// </summary>
        private readonly IDictionary<string, IReadOnlyCollection<LicensedFeatures>> _LicenseFeatureDictionary;
        /// <summary>
        /// Permitted devices per licence id; a null value means that licence has no device list.
        /// </summary>
        private readonly IDictionary<string, IReadOnlyCollection<string>> _AllowedDevicesDictionary;
        /// <summary>
        /// Licence user per id, read back by GetUserForLoginLicense; entries may hold null.
        /// </summary>
        private readonly IDictionary<string, LicenseFileUser> _AssociatedLicenseUsersDictionary;
        /// <summary>
        /// Sorted, distinct union of all features, rebuilt on every add or remove and only read or
        /// replaced while holding _LicenseDictionariesLock.
        /// </summary>
        private readonly List<LicensedFeatures> _UnlockedFeatureCollection;

        public LicensedFeaturesHandler()
        {
            _LicenseFeatureDictionary = new Dictionary<string, IReadOnlyCollection<LicensedFeatures>>();
            _AllowedDevicesDictionary = new Dictionary<string, IReadOnlyCollection<string>>();
            _AssociatedLicenseUsersDictionary = new Dictionary<string, LicenseFileUser>();
            _UnlockedFeatureCollection = new List<LicensedFeatures>();
        }

        /// <summary>
        /// Must be called while holding _LicenseDictionariesLock, since it reads the feature
        /// dictionary and rebuilds _UnlockedFeatureCollection.
        /// </summary>
        private bool UpdateLicensedFeatureFlags()
        {
            // Ordering by the enum value gives a stable sequence, so two licences granting the
            // same features in different orders produce the same union.
            var allUnlockedFeatureVariants = _LicenseFeatureDictionary
                .SelectMany(x => x.Value)
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            bool unlockedFeaturesChanged =
                !_UnlockedFeatureCollection.OrderBy(x => x == LicensedFeatures.UnlimitedDevices).SequenceEqual(allUnlockedFeatureVariants);
            // The collection is always replaced, even when unchanged, so it exactly matches the
            // current dictionary.
            _UnlockedFeatureCollection.Clear();
            _UnlockedFeatureCollection.AddRange(allUnlockedFeatureVariants);

            // The flag setters raise PropertyChanged here, while the caller still holds the lock,
            // so those handlers run inside it; other threads that need the lock wait until they
            // return.
            if (unlockedFeaturesChanged)
            {
                // Each flag is true when at least one registered licence grants the feature.
                IsMultiSession = _UnlockedFeatureCollection.Contains(LicensedFeatures.MultiSession);
                IsTrending = _UnlockedFeatureCollection.Contains(LicensedFeatures.Trending);
                IsTrendingFull = _UnlockedFeatureCollection.Contains(LicensedFeatures.TrendingFull);
                IsScheme = _UnlockedFeatureCollection.Contains(LicensedFeatures.Scheme);
                IsNotificationMail = _UnlockedFeatureCollection.Contains(LicensedFeatures.NotificationMail);
                IsSystemConfigurationGet = _UnlockedFeatureCollection.Contains(LicensedFeatures.SystemConfigurationGet);
                IsSystemConfigurationReSet = _UnlockedFeatureCollection.Contains(LicensedFeatures.SystemConfigurationReSet);
                IsSystemConfigurationMailSend = _UnlockedFeatureCollection.Contains(LicensedFeatures.SystemConfigurationMailSend);
                IsSystemConfigurationMailRequestLast = _UnlockedFeatureCollection.Contains(LicensedFeatures.SystemConfigurationMailRequestLast);
                IsOpcUaRead = _UnlockedFeatureCollection.Contains(LicensedFeatures.OpcUaRead);
                IsOpcUaWrite = _UnlockedFeatureCollection.Contains(LicensedFeatures.OpcUaWrite);
                IsServiceAccess = _UnlockedFeatureCollection.Contains(LicensedFeatures.ServiceAccess);
                IsFaultAcknowledge = _UnlockedFeatureCollection.Contains(LicensedFeatures.FaultAcknowledge);
                IsReSetCounters = _UnlockedFeatureCollection.Contains(LicensedFeatures.ReSetCounters);
                IsForceIOs = _UnlockedFeatureCollection.Contains(LicensedFeatures.ForceIOs);
                IsKeepLogon = _UnlockedFeatureCollection.Contains(LicensedFeatures.KeepLogon);
            }

            return unlockedFeaturesChanged;
        }

        /// <summary>
        /// Reads through GetUnlockedFeatures, which takes the lock again, so it must run after the
        /// caller has released it or on the same thread.
        /// </summary>
        private void LogChangedLicensedFeatures()
        {
            StringBuilder message = new StringBuilder();
            message.Append("Licensed features changed: ");

            var unlockedFeatureStrings = GetUnlockedFeatures();
            message.Append(unlockedFeatureStrings.Any()
                ? string.Join(", ", unlockedFeatureStrings)
                : "none");
            
            Logging.Logger.Default().Info(message.ToString());
        }

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) 
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Raised without arguments after an add or remove that changed the feature union;
        /// subscribers re-read state through the getters.
        /// </summary>
        public event Action OnUnlockedFeaturesChanged;

        /// <summary>
        /// Every flag below follows the same pattern: the setter returns early on an unchanged
        /// value, so PropertyChanged fires only on real changes.
        /// </summary>
        private bool _IsMultiSession;
        public bool IsMultiSession 
        {
            get { return _IsMultiSession; }
            set {
                if (_IsMultiSession == value){ return; }
                _IsMultiSession = value;
                OnPropertyChanged(nameof(IsMultiSession));
            }
        }

        private bool _IsTrending;
        public bool IsTrending
        {
            get { return _IsTrending; }
            set {
                if (_IsTrending == value) { return; }
                _IsTrending = value;
                OnPropertyChanged(nameof(IsTrending));
                // IsTrendingFull depends on IsTrending through its getter, so its change notice is
                // raised here too; for example, with full trending unlocked, turning trending off
                // flips IsTrendingFull from true to false without its own setter running.
                OnPropertyChanged(nameof(IsTrendingFull));
            }
        }

        private bool _IsTrendingFull;
        public bool IsTrendingFull
        {
            // Full trending only reports true when basic trending is also unlocked; a licence
            // granting TrendingFull alone leaves this false.
            get { return _IsTrendingFull && IsTrending; }
            set {
                if (_IsTrendingFull == value) { return; }
                _IsTrendingFull = value;
                OnPropertyChanged(nameof(IsTrendingFull));
            }
        }
        
        private bool _IsScheme;
        public bool IsScheme
        {
            get { return _IsScheme; }
            set {
                if (_IsScheme == value) { return; }
                _IsScheme = value;
                OnPropertyChanged(nameof(IsScheme));
            }
        }

        private bool _IsNotificationMail;
        public bool IsNotificationMail
        {
            get { return _IsNotificationMail; }
            set {
                if (_IsNotificationMail == value) { return; }
                _IsNotificationMail = value;
                OnPropertyChanged(nameof(IsNotificationMail));
            }
        }

        private bool _IsSystemConfigurationGet;
        public bool IsSystemConfigurationGet
        {
            get { return _IsSystemConfigurationGet; }
            set {
                if (_IsSystemConfigurationGet == value) { return; }
                _IsSystemConfigurationGet = value;
                OnPropertyChanged(nameof(IsSystemConfigurationGet));
            }
        }

        private bool _IsSystemConfigurationReSet;
        public bool IsSystemConfigurationReSet
        {
            get { return _IsSystemConfigurationReSet; }
            set {
                if (_IsSystemConfigurationReSet == value) { return; }
                _IsSystemConfigurationReSet = value;
                OnPropertyChanged(nameof(IsSystemConfigurationReSet));
            }
        }

        private bool _IsSystemConfigurationMailSend;
        public bool IsSystemConfigurationMailSend
        {
            get { return _IsSystemConfigurationMailSend; }
            set {
                if (_IsSystemConfigurationMailSend == value) { return; }
                _IsSystemConfigurationMailSend = value;
                OnPropertyChanged(nameof(IsSystemConfigurationMailSend));
            }
        }

        private bool _IsSystemConfigurationMailRequestLast;
        public bool IsSystemConfigurationMailRequestLast
        {
            get { return _IsSystemConfigurationMailRequestLast; }
            set {
                if (_IsSystemConfigurationMailRequestLast == value) { return; }
                _IsSystemConfigurationMailRequestLast = value;
                OnPropertyChanged(nameof(IsSystemConfigurationMailRequestLast));
            }
        }
        
        private bool _IsOpcUaRead;
        public bool IsOpcUaRead
        {
            get { return _IsOpcUaRead; }
            set {
                if (_IsOpcUaRead == value) { return; }
                _IsOpcUaRead = value;
                OnPropertyChanged(nameof(IsOpcUaRead));
            }
        }

        private bool _IsOpcUaWrite;
        public bool IsOpcUaWrite
        {
            get { return _IsOpcUaWrite; }
            set {
                if (_IsOpcUaWrite == value) { return; }
                _IsOpcUaWrite = value;
                OnPropertyChanged(nameof(IsOpcUaWrite));
            }
        }

        private bool _IsServiceAccess;
        public bool IsServiceAccess
        {
            get { return _IsServiceAccess; }
            set {
                if (_IsServiceAccess == value) { return; }
                _IsServiceAccess = value;
                OnPropertyChanged(nameof(IsServiceAccess));
            }
        }

        private bool _IsFaultAcknowledge;
        public bool IsFaultAcknowledge
        {
            get { return _IsFaultAcknowledge; }
            set {
                if (_IsFaultAcknowledge == value) { return; }
                _IsFaultAcknowledge = value;
                OnPropertyChanged(nameof(IsFaultAcknowledge));
            }
        }

        private bool _IsReSetCounters;
        public bool IsReSetCounters
        {
            get { return _IsReSetCounters; }
            set {
                if (_IsReSetCounters == value) { return; }
                _IsReSetCounters = value;
                OnPropertyChanged(nameof(IsReSetCounters));
            }
        }

        private bool _IsForceIOs;
        public bool IsForceIOs
        {
            get { return _IsForceIOs; }
            set {
                if (_IsForceIOs == value) { return; }
                _IsForceIOs = value;
                OnPropertyChanged(nameof(IsForceIOs));
            }
        }

        private bool _IsKeepLogon;
        public bool IsKeepLogon
        {
            get { return _IsKeepLogon; }
            set {
                if (_IsKeepLogon == value) { return; }
                _IsKeepLogon = value;
                OnPropertyChanged(nameof(IsKeepLogon));
            }
        }


        /// <summary>
        /// Guards all four collections; every public member that reads or writes them takes it.
        /// </summary>
        private readonly object _LicenseDictionariesLock = new object();

        /// <summary>
        /// Registering an id that already exists replaces that licence's features, devices and user
        /// rather than adding to them; a null id is ignored.
        /// </summary>
        public void AddUnlockedFeatures(string id, IReadOnlyCollection<LicensedFeatures> unlockedFeatures, 
            IReadOnlyCollection<string> allowedDeviceIds, LicenseFileUser licenseFileUser)
        {
            if (id == null)
            {
                return;
            }
            
            bool changed;
            lock (_LicenseDictionariesLock)
            {
                _LicenseFeatureDictionary[id] = unlockedFeatures;
                changed = UpdateLicensedFeatureFlags();

                // A null or empty device list is stored as null, so that licence places no limit
                // on devices in GetAllowedDevices.
                _AllowedDevicesDictionary[id] = allowedDeviceIds != null && allowedDeviceIds.Any()
                    ? allowedDeviceIds
                    : null;

                _AssociatedLicenseUsersDictionary[id] = licenseFileUser;
            }

            // Logging and the event run after the lock is released, so subscribers can call back
            // into this handler without holding it.
            if (changed)
            {
                LogChangedLicensedFeatures();
                OnUnlockedFeaturesChanged?.Invoke();
            }
        }
        
        /// <summary>
        /// Removing an unknown id is harmless; the union is still recomputed and normally reports
        /// no change.
        /// </summary>
        public void RemoveUnlockedFeatures(string id)
        {
            if (id == null)
            {
                return;
            }
            
            bool changed;
            lock (_LicenseDictionariesLock)
            {
                if (_LicenseFeatureDictionary.ContainsKey(id))
                {
                    _LicenseFeatureDictionary.Remove(id);
                }

                if (_AllowedDevicesDictionary.ContainsKey(id))
                {
                    _AllowedDevicesDictionary.Remove(id);
                }
                
                if (_AssociatedLicenseUsersDictionary.ContainsKey(id))
                {
                    _AssociatedLicenseUsersDictionary.Remove(id);
                }
                
                changed = UpdateLicensedFeatureFlags();
            }

            if (changed)
            {
                LogChangedLicensedFeatures();
                OnUnlockedFeaturesChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while other threads add
        /// or remove licences.
        /// </summary>
        public IReadOnlyCollection<LicensedFeatures> GetUnlockedFeatures()
        {
            lock (_LicenseDictionariesLock)
            {
                return _UnlockedFeatureCollection.ToList();
            }
        }

        /// <summary>
        /// Concatenates every licence's device list, so duplicates are possible; with no licences
        /// registered the result is an empty list, which differs from the null returned below.
        /// </summary>
        public IReadOnlyCollection<string> GetAllowedDevices()
        {
            var allowedDevices = new List<string>();
            lock (_LicenseDictionariesLock)
            {
                foreach (var kvp in _AllowedDevicesDictionary)
                {
                    // A single licence without a device list makes the whole result null,
                    // regardless of what the other licences list.
                    if (kvp.Value == null)
                    {
                        // hotlink detected
                        return null;
                    }
                    allowedDevices.AddRange(kvp.Value);
                }
            }
            return allowedDevices;
        }

        /// <summary>
        /// Returns null for a blank id (logged), for an unknown id, and for an id registered with a
        /// null user.
        /// </summary>
        public LicenseFileUser GetUserForLoginLicense(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                Logging.Logger.Default().Error("[GetUserForLoginLicense] Passed ID was null or empty.");
                return null;
            }

            lock (_LicenseDictionariesLock)
            {
                if (_AssociatedLicenseUsersDictionary.TryGetValue(id, out var licenseFileUser))
                {
                    return licenseFileUser;
                }
            }

            return null;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
