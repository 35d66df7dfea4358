/*
 * Exposes the licensed features to the views as bindable properties through one shared Instance.
 * Initialize must be called once with the features handler, and until then every property reads
 * false. Whenever the handler reports changed features, PropertyChanged is raised with a null
 * property name, which makes bindings re-read every property.
 */
using System;
using System.ComponentModel;

namespace Visualization.App.Model.Common.Licensing
{
    internal class ViewFeatureManager : INotifyPropertyChanged, IDisposable
    {
        private ILicensedFeaturesHandler _LicensedFeatureHandler;

        private ViewFeatureManager()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaiseAllPropertiesChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

        public void Initialize(ILicensedFeaturesHandler handler)
        {
            // A second Initialize throws; Dispose removes the subscription but keeps the
            // reference, so initializing again after Dispose still throws.
            if (_LicensedFeatureHandler != null)
            {
                throw new InvalidOperationException("Already initialized " + nameof(ViewFeatureManager) + "!");
            }

            _LicensedFeatureHandler = handler;
            _LicensedFeatureHandler.OnUnlockedFeaturesChanged += RaiseAllPropertiesChanged;
        }

        public void Dispose()
        {
            var handler = _LicensedFeatureHandler;
            if (handler != null)
            {
                handler.OnUnlockedFeaturesChanged -= RaiseAllPropertiesChanged;
            }
        }

        /// <summary>
        /// The private constructor makes this static instance the only one.
        /// </summary>
        public static ViewFeatureManager Instance { get; } = new ViewFeatureManager();


        /// <summary>
        /// Each property reads the handler live, with no caching here, and falls back to false
        /// before initialization.
        /// </summary>
        public bool IsMultiSession => _LicensedFeatureHandler?.IsMultiSession ?? false;
        public bool IsTrending => _LicensedFeatureHandler?.IsTrending ?? false;
        public bool IsTrendingFull => _LicensedFeatureHandler?.IsTrendingFull ?? false;
        public bool IsScheme => _LicensedFeatureHandler?.IsScheme ?? false;

        public bool IsNotificationMail => _LicensedFeatureHandler?.IsNotificationMail ?? false;

        public bool IsSystemConfigurationGet => _LicensedFeatureHandler?.IsSystemConfigurationGet ?? false;
        public bool IsSystemConfigurationReSet => _LicensedFeatureHandler?.IsSystemConfigurationReSet ?? false;
        public bool IsSystemConfigurationMailSend => _LicensedFeatureHandler?.IsSystemConfigurationMailSend ?? false;
        public bool IsSystemConfigurationMailRequestLast => _LicensedFeatureHandler?.IsSystemConfigurationMailRequestLast ?? false;

        public bool IsOpcUaRead => _LicensedFeatureHandler?.IsOpcUaRead ?? false;
        public bool IsOpcUaWrite => _LicensedFeatureHandler?.IsOpcUaWrite ?? false;

        public bool IsServiceAccess => _LicensedFeatureHandler?.IsServiceAccess ?? false;
        public bool IsFaultAcknowledge => _LicensedFeatureHandler?.IsFaultAcknowledge ?? false;
        public bool IsReSetCounters => _LicensedFeatureHandler?.IsReSetCounters ?? false;
        public bool IsForceIOs => _LicensedFeatureHandler?.IsForceIOs ?? false;

        public bool IsKeepLogon => _LicensedFeatureHandler?.IsKeepLogon ?? false;
    }
}
