/*
 * Shows the licence held by an ISoftwareLicenseHandler that is bound through the
 * SoftwareLicenseHandler dependency property. When a handler is assigned, the control subscribes
 * to its OnLicenseLoader event and reads it at once. On every later load it copies holder, issuer
 * and dates into plain string properties and rebuilds two label-to-value dictionaries, one for
 * controller rights and one for visualization rights. The control raises PropertyChanged for these
 * properties itself, so bindings see each refresh. Label and yes/no texts come from the shared
 * ViewLocalizationManager, and dates use the current culture's short date pattern.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.View.Controls
{
    internal partial class LicenseInformationControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every label and value text placed into the rights dictionaries is read from this
        /// instance at the moment the dictionaries are built.
        /// </summary>
        private readonly ViewLocalizationManager _ViewLoc = ViewLocalizationManager.Instance;

        #region Component Lifecycle

        public LicenseInformationControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Event Handling/Binding

        /// <summary>
        /// The change callback wires up the event subscriptions whenever a handler is assigned,
        /// whether in code or through a binding. The default of null leaves every displayed value
        /// unset.
        /// </summary>
        public static readonly DependencyProperty LICENSE_HANDLER_PROPERTY = DependencyProperty.Register(
            nameof(SoftwareLicenseHandler),
            typeof(ISoftwareLicenseHandler),
            typeof(LicenseInformationControl),
            new FrameworkPropertyMetadata(null, OnLicenseHandlerChanged));

        /// <summary>
        /// Moves the load subscription from the old handler to the new one. Without the
        /// unsubscribe, both handlers would keep pushing their licences into this control, and the
        /// old handler's event would keep a reference to it. The new handler is then read
        /// immediately, so a licence loaded before the assignment is shown without waiting for the
        /// next load event. Assigning null only unsubscribes, and the values shown before stay
        /// visible.
        /// </summary>
        private static void OnLicenseHandlerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ISoftwareLicenseHandler  oldLh = (ISoftwareLicenseHandler)e.OldValue;
            ISoftwareLicenseHandler newLh = (ISoftwareLicenseHandler)e.NewValue;
            LicenseInformationControl ctrl = (LicenseInformationControl)d;

            if (oldLh != null)
            {
                oldLh.OnLicenseLoader -= ctrl.LicenseHandlerOnLicenseLoader;
            }

            if (newLh != null)
            {
                newLh.OnLicenseLoader += ctrl.LicenseHandlerOnLicenseLoader;
                ctrl.LicenseHandlerOnLicenseLoader(newLh, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The handler is taken from the sender, not from SoftwareLicenseHandler. A sender that is
        /// not an ISoftwareLicenseHandler becomes null, and the display stays unchanged.
        /// </summary>
        private void LicenseHandlerOnLicenseLoader(object sender, EventArgs e)
        {
            UpdateLicenseInformation(sender as ISoftwareLicenseHandler);
        }

        #endregion

        #region Properties

        public ISoftwareLicenseHandler SoftwareLicenseHandler
        {
            get => (ISoftwareLicenseHandler)GetValue(LICENSE_HANDLER_PROPERTY);
            set => SetValue(LICENSE_HANDLER_PROPERTY, value);
        }

        private string _UserCompany;
        /// <summary>
        /// Each string property below uses the same setter. It compares by string value and raises
        /// PropertyChanged, with the name supplied by CallerMemberName, only when the text changes.
        /// Reloading an identical licence therefore triggers no binding updates for these fields.
        /// </summary>
        public string UserCompany
        {
            get => _UserCompany;
            set
            {
                if (_UserCompany == value)
                {
                    return;
                }

                _UserCompany = value;
                OnPropertyChanged();
            }
        }

        private string _UserFirstName;
        public string UserFirstName
        {
            get => _UserFirstName;
            set
            {
                if (_UserFirstName == value)
                {
                    return;
                }

                _UserFirstName = value;
                OnPropertyChanged();
            }
        }

        private string _UserLastName;
        public string UserLastName
        {
            get => _UserLastName;
            set
            {
                if (_UserLastName == value)
                {
                    return;
                }

                _UserLastName = value;
                OnPropertyChanged();
            }
        }

        private string _UserOccupation;
        public string UserOccupation
        {
            get => _UserOccupation;
            set
            {
                if (_UserOccupation == value)
                {
                    return;
                }

                _UserOccupation = value;
                OnPropertyChanged();
            }
        }

        private string _UserId;
        public string UserId
        {
            get => _UserId;
            set
            {
                if (_UserId == value)
                {
                    return;
                }

                _UserId = value;
                OnPropertyChanged();
            }
        }

        private string _IssuerCompany;
        public string IssuerCompany
        {
            get => _IssuerCompany;
            set
            {
                if (_IssuerCompany == value)
                {
                    return;
                }

                _IssuerCompany = value;
                OnPropertyChanged();
            }
        }

        private string _IssuerName;
        public string IssuerName
        {
            get => _IssuerName;
            set
            {
                if (_IssuerName == value)
                {
                    return;
                }

                _IssuerName = value;
                OnPropertyChanged();
            }
        }

        private string _IssueDate;
        public string IssueDate
        {
            get => _IssueDate;
            set
            {
                if (_IssueDate == value)
                {
                    return;
                }

                _IssueDate = value;
                OnPropertyChanged();
            }
        }

        private string _ExpireDate;
        public string ExpireDate
        {
            get => _ExpireDate;
            set
            {
                if (_ExpireDate == value)
                {
                    return;
                }

                _ExpireDate = value;
                OnPropertyChanged();
            }
        }

        private Dictionary<string, string> _ControllerRights;
        /// <summary>
        /// The dictionaries are compared by reference. UpdateLicenseInformation always builds new
        /// instances, so every refresh raises PropertyChanged for this property and for VisuRights
        /// even when the contents are equal.
        /// </summary>
        public Dictionary<string, string> ControllerRights
        {
            get => _ControllerRights;
            set
            {
                if (_ControllerRights == value)
                {
                    return;
                }

                _ControllerRights = value;
                OnPropertyChanged();
            }
        }

        private Dictionary<string, string> _VisuRights;
        public Dictionary<string, string> VisuRights
        {
            get => _VisuRights;
            set
            {
                if (_VisuRights == value)
                {
                    return;
                }

                _VisuRights = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Local Information

        /// <summary>
        /// A null handler returns early and keeps the previous values. A missing LicenseUser or
        /// LicenseValidity sets the matching fields to null through the null-conditional reads
        /// instead of throwing.
        /// </summary>
        private void UpdateLicenseInformation(ISoftwareLicenseHandler lh)
        {
            if (lh == null)
            {
                return;
            }

            UserCompany    = lh.LicenseUser?.Company;
            UserFirstName  = lh.LicenseUser?.FirstName;
            UserLastName   = lh.LicenseUser?.LastName;
            UserOccupation = lh.LicenseUser?.Occupation;
            UserId         = lh.LicenseUser?.Id;

            IssuerCompany = lh.LicenseValidity?.IssuerCompany;
            IssuerName    = lh.LicenseValidity?.IssuerName;
            // The null-conditional covers the whole chain, so with no LicenseValidity the date
            // string is null rather than a formatted default date. With a culture whose short
            // pattern is dd.MM.yyyy, the result is day, month and four-digit year separated by
            // dots.
            IssueDate     = lh.LicenseValidity?.DateOfIssue.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture);
            ExpireDate    = lh.LicenseValidity?.DateOfExpiry.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture);

            ControllerRights = GetControllerRightsDictionary(lh);
            VisuRights = GetVisuRightsDictionary(lh.LicenseFileVisualization4);
        }

        /// <summary>
        /// Builds the controller rights table from the licence file's rights entries, keyed by
        /// entry key with the entry's text as value. Entries at level None are skipped, so only
        /// granted rights appear. A null rights object or a null entry list gives an empty
        /// dictionary, and a repeated key makes Add throw ArgumentException.
        /// </summary>
        private static Dictionary<string, string> GetControllerRightsDictionary(ISoftwareLicenseHandler controllerRights)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            if(controllerRights?.LicenseFileRights != null)
            {
                /* Add all available rights of the controller, except those with value 'none' */
                foreach (var entry in controllerRights.LicenseFileRights.Entries ?? Enumerable.Empty<Common.Licensing.LicenseFileRightsEntry>())
                {
                    if (entry.ValueAsEnum == Common.Licensing.LicenseFileRightLevel.None)
                    {
                        continue;
                    }

                    result.Add(entry.Key, entry.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// The visualization entry is always present and shows no when visuRights is null or its
        /// Visu4 flag is not true. The feature entry is added only when that flag is true. For
        /// example, with Visu4 true and all features enabled there are two entries, yes and the
        /// unlimited text; with Visu4 false there is only the no entry.
        /// </summary>
        private Dictionary<string, string> GetVisuRightsDictionary(Common.Licensing.LicenseFileVisualization4 visuRights)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            TryAddVisuRightsEntry(visuRights, result);

            if (visuRights == null)
            {
                return result;
            }

            /* only wants to show number of features, if user is allowed to use the visu in the first place */
            if (visuRights.Visu4?.Value == true)
            {
                TryAddUnlimitedFeaturesEntry(visuRights, result);
            }
            return result;
        }

        /// <summary>
        /// Comparing Visu4?.Value with true means a null visuRights, a null Visu4 or a missing
        /// value all count as not licensed.
        /// </summary>
        private void TryAddVisuRightsEntry(Common.Licensing.LicenseFileVisualization4 visuRights, IDictionary<string, string> result)
        {
            string visuLbl = _ViewLoc.TXT_LICENSE_VISU_FEATURE_APP;
            bool hasVisuLvl = visuRights?.Visu4?.Value == true;
            string visuVal = hasVisuLvl ? _ViewLoc.TXT_YES : _ViewLoc.TXT_NO;

            if (hasVisuLvl)
            {
                string maxVersion = visuRights.MaxVersion;
                if (!string.IsNullOrWhiteSpace(maxVersion))
                {
                    // The localized hint is used as a format string with maxVersion as its
                    // argument, so its first placeholder receives the version. The result is
                    // appended to the yes text after a space. A blank or whitespace MaxVersion
                    // adds nothing.
                    visuVal += string.Format(CultureInfo.InvariantCulture, $" {_ViewLoc.TXT_HINT_LICENSE_APP_MAX_VERSION}", maxVersion);
                }
            }

            result.Add(visuLbl, visuVal);
        }

        /// <summary>
        /// Only reached with a non-null visuRights whose Visu4 flag is true. The result of
        /// AreAllFeaturesEnabled picks the unlimited or the limited text under one features label.
        /// </summary>
        private void TryAddUnlimitedFeaturesEntry(Common.Licensing.LicenseFileVisualization4 visuRights, IDictionary<string, string> result)
        {
            bool isVisu42Licence = visuRights.AreAllFeaturesEnabled();
            string featuresLbl = _ViewLoc.TXT_LICENSE_VISU_FEATURES;
            string featuresVal = isVisu42Licence
                ? _ViewLoc.TXT_LICENSE_VISU_FEATURES_UNLIMITED
                : _ViewLoc.TXT_LICENSE_VISU_FEATURES_LIMITED;

            result.Add(featuresLbl, featuresVal);
        }

        #endregion

        #region Implementation of INotifyPropertyChanged

        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        public virtual event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this object's PropertyChanged event for each of the properties.
        /// </summary>
        /// <param name="propertyNames">The properties that have a new value.</param>
        protected void OnPropertiesChanged(params string[] propertyNames)
        {
            if (propertyNames == null)
            {
                throw new ArgumentNullException(nameof(propertyNames));
            }

            // With no names, the event is raised with an empty name, which WPF bindings treat as
            // all properties changed. A null array is rejected rather than treated as empty.
            if (propertyNames.Length == 0)
            {
                OnPropertyChanged(string.Empty);
                return;
            }

            for (var i = 0; i < propertyNames.Length; i++)
            {
                OnPropertyChanged(propertyNames[i]);
            }
        }

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="e">The PropertyChangedEventArgs to use for the event argument.</param>
        /// <exception cref="ArgumentNullException">Thrown if the <paramref name="e"/> argument is null.</exception>
        protected virtual void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        /// <exception cref="ArgumentNullException">Thrown if the <paramref name="propertyName"/> argument is null.</exception>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Through CallerMemberName, a call from a property setter passes that property's name,
            // so only an explicit null reaches this check.
            if (propertyName == null)
            {
                throw new ArgumentNullException(nameof(propertyName));
            }

            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Looks up a public property with the specified name on this object.
        /// Calls to this method are only compiled into a Debug build.
        /// </summary>
        [Conditional("DEBUG")]
        private void ValidatePropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (string.IsNullOrEmpty(propertyName))
            {
                return;
            }

            try
            {
                // ReSharper disable once UnusedVariable
                bool propertyInfo = (GetType().GetProperty(propertyName) != null);
            }
            catch (System.Reflection.AmbiguousMatchException)
            {
                /* ignore intentionally */
            }
        }

        #endregion //Implementation of INotifyPropertyChanged
    }
}
