/*
 * Backs a dialog in which the user reviews and edits the protocol meta-data of one boiler
 * connection before an export. The constructor snapshots the passed model and copies its values
 * into bindable properties. OnResumeAsync reloads the model and the snapshot from the controller
 * in the background, then refills those properties. Validation runs through IDataErrorInfo: each
 * indexer read maps a property name to a Verify method and recomputes IsAllInputValid, which gates
 * export. Export parses the inputs back into the model, passes it to the shared
 * IProtocolMetaDataModel, and writes customer and boiler data to the controller only when a field
 * relevant to the controller type differs from the snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Common;
using Communication.Common;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Data;
using Communication.Connection;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Helper;
using static Common.Util.DisposableExtension;

namespace Visualization.App.ViewModel.Dialog.ProtocolMetaData
{
    /// <summary>
    /// Implements IDataErrorInfo so bound fields can show per-field messages. Its Dispose releases
    /// the token source created for saving.
    /// </summary>
    internal class ProtocolMetaDataDialogViewModel : AbstractDialogViewModel, IDataErrorInfo, IDisposable
    {
        /// <summary>
        /// Inclusive bounds for WaterContent: 0 and 100 pass VerifyWaterContent, while -1 and 101
        /// fail.
        /// </summary>
        private const int WATER_CONTENT_MIN = 0;
        private const int WATER_CONTENT_MAX = 100;

        /// <summary>
        /// Each ID pattern accepts one or more digits and nothing else. The text is trimmed before
        /// matching, so " 42 " passes, while "-5", "4.2" and "12 3" fail. Leading zeros are
        /// allowed, so "0042" passes and is later parsed as 42.
        /// </summary>
        private const string REGEX_ORDER_ID = @"^\d+$";
        private const string REGEX_CUSTOMER_ID = @"^\d+$";
        private const string REGEX_BOILER_ID = @"^\d+$";
        private const string REGEX_MANUFACTURER_ID = @"^\d+$";

        /// <summary>
        /// Starts as RefreshingValues because OnResumeAsync begins a controller fetch at once.
        /// FetchDataFromControllerAsync and SaveDataToControllerAsync set RefreshingValues or
        /// SavingValues and return it to Default when they finish.
        /// </summary>
        private ProtocolMetaDataDialogState _DialogState = ProtocolMetaDataDialogState.RefreshingValues;

        /// <summary>
        /// Snapshot of the model as last loaded. ShouldSaveDataToController compares the edited
        /// model against it to decide whether the controller needs an update. It is replaced
        /// together with _Model whenever a fetch returns data.
        /// </summary>
        private IProtocolMetaData _SaveCopy;
        /// <summary>
        /// The model being edited: InitializeFields reads from it and SaveInputToModel writes the
        /// parsed inputs into it. It is not readonly because a successful fetch swaps in the object
        /// returned by the controller.
        /// </summary>
        private IProtocolMetaData _Model;
        private readonly IBoilerConnection _Connection;

        /// <summary>
        /// Created anew for each save and passed to the set-customer request, and cancelled by
        /// CancelCommand while the dialog is busy. It stays null until the first save.
        /// </summary>
        private CancellationTokenSource _CancellationTokenSource;

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_PROTMETA_TITLE;

        /// <summary>
        /// Both arguments are required. The snapshot is cloned before InitializeFields so it
        /// reflects the model exactly as passed in. Validity is computed once here so
        /// IsAllInputValid holds a real result from the start rather than its default false.
        /// </summary>
        public ProtocolMetaDataDialogViewModel(IBoilerConnection connection, IProtocolMetaData model)
        {
            _Model = model ?? throw new ArgumentNullException(nameof(model));
            _Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _SaveCopy = (IProtocolMetaData)_Model.Clone();

            InitializeFields();

            IsAllInputValid = VerifyAllInputs();
        }

        /// <summary>
        /// Returns a completed task at once so the dialog is not held up. The fetch, refill and
        /// revalidation run on a thread-pool task handed to FireAndForgetSafeAsync.
        /// </summary>
        public override Task OnResumeAsync()
        {
            LogOnResume();

            async Task Run()
            {
                await FetchDataFromControllerAsync().ConfigureAwait(false);

                // Runs even when the fetch returned null or failed, since
                // FetchDataFromControllerAsync catches its errors and returns. In that case the
                // fields are refilled from the unchanged model.
                InitializeFields();

                IsAllInputValid = VerifyAllInputs();
            }

            Task.Run(Run).FireAndForgetSafeAsync(this);

            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend();

            // Releases the token source of the last save when the dialog is suspended.
            _CancellationTokenSource.SafeDispose();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Tells whether the dialog is refreshing, saving or idle. CancelCommand only tries to
        /// cancel when this is not Default.
        /// </summary>
        public ProtocolMetaDataDialogState DialogState
        {
            get => _DialogState;
            private set
            {
                if (_DialogState == value)
                {
                    return;
                }

                _DialogState = value;
                RaisePropertyChanged();
            }
        }

        // Order ID
        private string _OrderIdText = string.Empty;
        public string OrderIdText
        {
            get => _OrderIdText;
            set
            {
                if (_OrderIdText == value)
                {
                    return;
                }

                _OrderIdText = value;
                RaisePropertyChanged();
            }
        }

        private bool _IsInputEnabled;
        /// <summary>
        /// False while a fetch or save is in progress, and set back to true in their finally blocks
        /// so inputs are re-enabled even after an error. It starts false until the first fetch
        /// finishes.
        /// </summary>
        public bool IsInputEnabled
        {
            get => _IsInputEnabled;
            private set
            {
                if (_IsInputEnabled == value)
                {
                    return;
                }

                _IsInputEnabled = value;
                RaisePropertyChanged();
            }
        }

        // Customer ID
        private LocalizedItem<bool> _SelectedCustomerIdOption;
        /// <summary>
        /// Chooses whether a customer ID is entered. The setter raises change notifications for
        /// IsCustomerIdEnabled and CustomerIdText rather than for itself, so views bound to
        /// CustomerIdText re-query it and its validation under the new option. For example,
        /// switching to "not available" drops the error on an empty ID.
        /// </summary>
        public LocalizedItem<bool> SelectedCustomerIdOption
        {
            get => _SelectedCustomerIdOption;
            set
            {
                if (ReferenceEquals(_SelectedCustomerIdOption, value))
                {
                    return;
                }

                _SelectedCustomerIdOption = value;
                RaisePropertyChanged(nameof(IsCustomerIdEnabled));
                RaisePropertyChanged(nameof(CustomerIdText));
            }
        }

        /// <summary>
        /// Holds exactly two entries, true then false, built per instance from the current
        /// localization when the view model is created.
        /// </summary>
        public IReadOnlyList<LocalizedItem<bool>> PossibleCustomerIdOptions { get; } = GetLocalizedCustomerIdOptions();

        /// <summary>
        /// False when no option is selected, so the customer ID field stays disabled until
        /// InitializeFields picks an option.
        /// </summary>
        public bool IsCustomerIdEnabled => SelectedCustomerIdOption?.Get() ?? false;

        private string _CustomerIdText = string.Empty;
        public string CustomerIdText
        {
            get => _CustomerIdText;
            set
            {
                if (_CustomerIdText == value)
                {
                    return;
                }

                _CustomerIdText = value;
                RaisePropertyChanged();
            }
        }

        // Boiler ID
        private string _BoilerIdText = string.Empty;
        public string BoilerIdText
        {
            get => _BoilerIdText;
            set
            {
                if (_BoilerIdText == value)
                {
                    return;
                }

                _BoilerIdText = value;
                RaisePropertyChanged();
            }
        }

        // Manufacturer ID
        private string _ManufacturerIdText = string.Empty;
        public string ManufacturerIdText
        {
            get => _ManufacturerIdText;
            set
            {
                if (_ManufacturerIdText == value)
                {
                    return;
                }

                _ManufacturerIdText = value;
                RaisePropertyChanged();
            }
        }

        // Fuel type
        private LocalizedItem<FuelType> _SelectedFuelType;
        public LocalizedItem<FuelType> SelectedFuelType
        {
            get => _SelectedFuelType;
            set
            {
                if (ReferenceEquals(_SelectedFuelType, value))
                {
                    return;
                }

                _SelectedFuelType = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Nine fuel options built per instance. A model fuel type missing from this list leaves
        /// SelectedFuelType null, which VerifySelectedFuel rejects.
        /// </summary>
        public IReadOnlyList<LocalizedItem<FuelType>> PossibleFuelTypes { get; } = GetLocalizedFuelTypeList();

        // Water content
        private int _WaterContent;
        /// <summary>
        /// Not clamped here: out-of-range values are stored and only flagged by VerifyWaterContent.
        /// </summary>
        public int WaterContent
        {
            get => _WaterContent;
            set
            {
                if (_WaterContent == value)
                {
                    return;
                }

                _WaterContent = value;
                RaisePropertyChanged();
            }
        }

        // Service technician
        private string _ServiceTechnicianText = string.Empty;
        public string ServiceTechnicianText
        {
            get => _ServiceTechnicianText;
            set
            {
                if (_ServiceTechnicianText == value)
                {
                    return;
                }

                _ServiceTechnicianText = value;
                RaisePropertyChanged();
            }
        }

        // Customer name
        private string _CustomerNameText = string.Empty;
        public string CustomerNameText
        {
            get => _CustomerNameText;
            set
            {
                if (_CustomerNameText == value)
                {
                    return;
                }

                _CustomerNameText = value;
                RaisePropertyChanged();
            }
        }

        // Customer address - Street
        private string _StreetText = string.Empty;
        public string StreetText
        {
            get => _StreetText;
            set
            {
                if (_StreetText == value)
                {
                    return;
                }

                _StreetText = value;
                RaisePropertyChanged();
            }
        }

        // Customer address - Zip-code
        private string _ZipCodeText = string.Empty;
        public string ZipCodeText
        {
            get => _ZipCodeText;
            set
            {
                if (_ZipCodeText == value)
                {
                    return;
                }

                _ZipCodeText = value;
                RaisePropertyChanged();
            }
        }

        // Customer address - City
        private string _CityText = string.Empty;
        public string CityText
        {
            get => _CityText;
            set
            {
                if (_CityText == value)
                {
                    return;
                }

                _CityText = value;
                RaisePropertyChanged();
            }
        }

        // Customer address - Country
        private List<string> _PossibleCountries = new List<string>(0);
        /// <summary>
        /// Country names offered for selection. InitializeFields builds a new list on each call, so
        /// the reference check lets each refill raise a change.
        /// </summary>
        public List<string> PossibleCountries
        {
            get => _PossibleCountries;
            private set
            {
                if (ReferenceEquals(_PossibleCountries, value))
                {
                    return;
                }

                _PossibleCountries = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Free text, so a country outside PossibleCountries can still be entered; validation only
        /// requires it to be non-blank.
        /// </summary>
        private string _CountryText = string.Empty;
        public string CountryText
        {
            get => _CountryText;
            set
            {
                if (_CountryText == value)
                {
                    return;
                }

                _CountryText = value;
                RaisePropertyChanged();
            }
        }

        private bool _IsAllInputValid;
        /// <summary>
        /// Recomputed on construction, after each background refresh and on every ValidateProperty
        /// call. StartExportCommand refuses to run while it is false.
        /// </summary>
        public bool IsAllInputValid
        {
            get => _IsAllInputValid;
            private set
            {
                if (_IsAllInputValid == value)
                {
                    return;
                }

                _IsAllInputValid = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Copies model values into the bound input properties. It sets every input property, so
        /// edits made before the background refresh completes are overwritten by the reloaded
        /// values.
        /// </summary>
        private void InitializeFields()
        {
            // A null order ID shows as an empty box, which VerifyOrderId accepts because the order
            // ID is optional.
            OrderIdText = _Model.OrderId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

            // The option list always holds a true and a false entry, so First never throws here.
            // Reloading selects "customer ID available" only when the model holds a customer ID.
            SelectedCustomerIdOption = PossibleCustomerIdOptions.First(x => x.Get() == (_Model.CustomerId > 0));

            // A null, zero or negative customer ID shows as empty; comparing a null long? with 0
            // yields false, so null takes the empty branch. Boiler and manufacturer IDs below 1
            // also show as empty, which then fails their required-field checks.
            CustomerIdText = _Model.CustomerId > 0 ? _Model.CustomerId?.ToString(CultureInfo.InvariantCulture) : string.Empty;
            BoilerIdText = _Model.BoilerId > 0 ? _Model.BoilerId.ToString(CultureInfo.InvariantCulture) : string.Empty;
            ManufacturerIdText = _Model.ManufacturerId > 0 ? _Model.ManufacturerId.ToString(CultureInfo.InvariantCulture) : string.Empty;

            // FirstOrDefault gives null when the model holds a fuel type outside
            // PossibleFuelTypes, leaving the selection empty until the user picks one.
            SelectedFuelType = PossibleFuelTypes.FirstOrDefault(x => x.Get() == _Model.FuelType);

            WaterContent = _Model.WaterContent;

            ServiceTechnicianText = _Model.ServiceTechnician;

            // The two name parts are combined as "last first" with a single space, the order in
            // which SaveInputToModel splits them back. For example, first " Anna " and last
            // "Miller" give "Miller Anna". A blank part is dropped and the other is trimmed; if
            // both are blank, the name is empty.
            string first = _Model.CustomerFirstName;
            string last = _Model.CustomerLastName;

            if ((string.IsNullOrWhiteSpace(first)) && (string.IsNullOrWhiteSpace(last)))
            {
                CustomerNameText = string.Empty;
            }
            else if (string.IsNullOrWhiteSpace(first))
            {
                CustomerNameText = last.Trim();
            }
            else if (string.IsNullOrWhiteSpace(last))
            {
                CustomerNameText = first.Trim();
            }
            else
            {
                CustomerNameText = last.Trim() + " " + first.Trim();
            }

            StreetText = _Model.CustomerStreet;
            ZipCodeText = _Model.CustomerZipCode;

            CityText = _Model.CustomerCity;

            // Builds the country choices from each country's name for Language.English, drops
            // blank names and sorts the rest with the default string comparer.
            List<Country> countries = Countries.GetCountries().ToList();

            PossibleCountries = countries.Select(x => x.GetLocalizedOrEnglishName(Language.English))
                                         .Where(x => !string.IsNullOrWhiteSpace(x))
                                         .OrderBy(x => x)
                                         .ToList();

            // A stored country not in the list is appended after the sorted names so the stored
            // value stays selectable. The Contains check keeps it from being added twice.
            if (!string.IsNullOrWhiteSpace(_Model.CustomerCountry) && !PossibleCountries.Contains(_Model.CustomerCountry))
            {
                PossibleCountries.Add(_Model.CustomerCountry);
            }

            CountryText = _Model.CustomerCountry;
        }

        /// <summary>
        /// Parses the bound inputs back into _Model, then hands the model to the shared
        /// IProtocolMetaDataModel under this connection's ID. Parse failures are logged and handled
        /// per field: the order ID and the customer ID become null, while the boiler and
        /// manufacturer IDs keep their previous model values.
        /// </summary>
        private void SaveInputToModel()
        {
            // Order ID
            {
                string input = OrderIdText;

                // long.TryParse with NumberStyles.Integer allows surrounding whitespace and a
                // sign, so " 42 " gives 42. Text that passes the digit pattern can still fail here
                // when it exceeds long.MaxValue, such as a 20-digit number, and the order ID is
                // then cleared.
                if (string.IsNullOrWhiteSpace(input) || !long.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out long order))
                {
                    Logger.Error($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(SaveInputToModel)}] Failed to parse order ID!");
                    _Model.OrderId = null;
                }
                else
                {
                    _Model.OrderId = order;
                }
            }

            // Customer ID
            {
                // Starts as null so that choosing "no customer ID" clears any stored ID instead of
                // keeping the old one.
                long? customerId = null;

                // SelectedCustomerIdOption is not null here in normal flow, because
                // VerifyCustomerId fails on null and the export command checks IsAllInputValid
                // first.
                if (SelectedCustomerIdOption.Get())
                {
                    string input = CustomerIdText;

                    if (string.IsNullOrWhiteSpace(input) || !long.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
                    {
                        Logger.Error($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(SaveInputToModel)}] Failed to parse customer ID!");
                    }
                    else
                    {
                        customerId = parsed;
                    }
                }

                _Model.CustomerId = customerId;
            }

            // Boiler ID
            {
                string input = BoilerIdText;

                // Unlike the order ID, an unparsable boiler ID leaves the model's current value in
                // place rather than clearing it. The manufacturer ID below follows the same rule.
                if (string.IsNullOrWhiteSpace(input) || !long.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out long boiler))
                {
                    Logger.Error($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(SaveInputToModel)}] Failed to parse boiler ID!");
                }
                else
                {
                    _Model.BoilerId = boiler;
                }
            }

            // Manufacturer ID
            {
                string input = ManufacturerIdText;

                if (string.IsNullOrWhiteSpace(input) || !long.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out long manufacturer))
                {
                    Logger.Error($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(SaveInputToModel)}] Failed to parse manufacturer ID!");
                }
                else
                {
                    _Model.ManufacturerId = manufacturer;
                }
            }

            // Fuel type
            _Model.FuelType = SelectedFuelType.Get();

            // Water content
            _Model.WaterContent = WaterContent;

            // Service technician
            _Model.ServiceTechnician = ServiceTechnicianText?.Trim();

            // Customer name
            string[] customer = (CustomerNameText ?? string.Empty).Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            // Needs at least one word: the split drops empty entries, so a blank name would leave
            // the array empty; VerifyCustomerName and the export guard keep the name non-blank.
            // The split stops at the first space, so "Miller Anna Maria" stores last name "Miller"
            // and first name "Anna Maria".
            _Model.CustomerLastName = customer[0];
            // With a single word the first name is cleared.
            if (customer.Length == 2)
            {
                _Model.CustomerFirstName = customer[1];
            }
            else
            {
                _Model.CustomerFirstName = string.Empty;
            }

            _Model.CustomerStreet = StreetText;
            _Model.CustomerZipCode = ZipCodeText;
            _Model.CustomerCity = CityText;
            // Street, zip code, city and country are stored untrimmed. Trimming happens only when
            // comparing with the snapshot and when sending to the controller.
            _Model.CustomerCountry = CountryText;

            // Propagate changes to model
            SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>().UpdateMetaData(_Connection.ConnectionInfo.ConnectionId, _Model);
        }

        /// <summary>
        /// Decides whether the edited model differs from the snapshot in any field the connected
        /// controller type takes. Every handled type compares the three IDs, and only Nxg also
        /// compares customer name and address, so an address change on an Ltc3200 or Sps4000
        /// connection does not trigger a save. Returns true at the first difference found.
        /// </summary>
        private bool ShouldSaveDataToController()
        {
            bool customerId;
            bool boilerId;
            bool manufacturerId;
            bool customerAddress;
            bool customerName;

            switch (_Connection.ConnectionInfo.ControllerType)
            {
                case BoilerControllerType.Unknown:
                    customerId = true;
                    boilerId = true;
                    manufacturerId = true;

                    customerAddress = false;
                    customerName = false;

                    break;

                case BoilerControllerType.Ltc3200:
                case BoilerControllerType.Sps4000:
                    customerId = true;
                    boilerId = true;
                    manufacturerId = true;

                    customerAddress = false;
                    customerName = false;

                    break;

                case BoilerControllerType.Nxg:
                    customerId = true;
                    boilerId = true;
                    manufacturerId = true;

                    customerAddress = true;
                    customerName = true;

                    break;

                // A controller type not listed throws, and the exception propagates out of the
                // export command's action before Completion is set.
                default:
                {
                    throw new ArgumentException(@"Controller type not handled in protocol meta-data dialog.");
                }
            }

            // Customer ID
            if (customerId)
            {
                // Nullable comparison: null and a value differ, so clearing the customer ID counts
                // as a change, while null against null does not.
                if (_SaveCopy.CustomerId != _Model.CustomerId)
                {
                    return true;
                }
            }

            // Boiler ID
            if (boilerId)
            {
                if (_SaveCopy.BoilerId != _Model.BoilerId)
                {
                    return true;
                }
            }

            // Manufacturer ID
            if (manufacturerId)
            {
                if (_SaveCopy.ManufacturerId != _Model.ManufacturerId)
                {
                    return true;
                }
            }

            // Customer name
            if (customerName)
            {
                // Names are trimmed and null is treated as empty before comparing, so null against
                // "" or "Anna" against " Anna " counts as unchanged.
                string first1 = _SaveCopy.CustomerFirstName?.Trim(); first1 = first1 ?? string.Empty;
                string first2 = _Model.CustomerFirstName?.Trim() ?? string.Empty;

                if (first1 != first2)
                {
                    return true;
                }

                string last1 = _SaveCopy.CustomerLastName?.Trim(); last1 = last1 ?? string.Empty;
                string last2 = _Model.CustomerLastName?.Trim() ?? string.Empty;

                if (last1 != last2)
                {
                    return true;
                }
            }

            // Customer address
            if (customerAddress)
            {
                // Same normalisation as the names: a street "Lake Road " in the snapshot and "Lake
                // Road" in the model compare equal.
                string street1 = _SaveCopy.CustomerStreet?.Trim(); street1 = street1 ?? string.Empty;
                string street2 = _Model.CustomerStreet?.Trim() ?? string.Empty;

                if (street1 != street2)
                {
                    return true;
                }

                string zip1 = _SaveCopy.CustomerZipCode?.Trim(); zip1 = zip1 ?? string.Empty;
                string zip2 = _Model.CustomerZipCode?.Trim() ?? string.Empty;

                if (zip1 != zip2)
                {
                    return true;
                }

                string city1 = _SaveCopy.CustomerCity?.Trim(); city1 = city1 ?? string.Empty;
                string city2 = _Model.CustomerCity?.Trim() ?? string.Empty;

                if (city1 != city2)
                {
                    return true;
                }

                string country1 = _SaveCopy.CustomerCountry?.Trim(); country1 = country1 ?? string.Empty;
                string country2 = _Model.CustomerCountry?.Trim() ?? string.Empty;

                if (country1 != country2)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reloads the meta-data from the controller with a forced background update. On success it
        /// replaces both _Model and _SaveCopy; on a null result or an exception it logs and keeps
        /// the previous model. Input is disabled meanwhile, and the finally block re-enables it and
        /// resets DialogState to Default on every path.
        /// </summary>
        private async Task FetchDataFromControllerAsync()
        {
            try
            {
                IsInputEnabled = false;
                DialogState = ProtocolMetaDataDialogState.RefreshingValues;

                IProtocolMetaData metaData = await ProtocolMetaDataHelper.GetUpdatedProtocolMetaDataAsync(_Connection, doForceBackgroundUpdate: true)
                                                                         .ConfigureAwait(false);
                // A null result keeps the model and snapshot passed to the constructor or loaded
                // by an earlier fetch.
                if (metaData == null)
                {
                    Logger.Warn($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(FetchDataFromControllerAsync)}] "
                              + $"Updating the values returned a null result.");
                    return;
                }

                // Save model and take copy of input as source for later comparison with user input
                _Model = metaData;
                // The snapshot is cloned from the fresh model so later edits, which write into
                // _Model, do not change the comparison source.
                _SaveCopy = (IProtocolMetaData)_Model.Clone();
            }
            catch (Exception ex)
            {
                Logger.Error($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(FetchDataFromControllerAsync)}] "
                           + $"An error occurred while updating the values.",
                             ex);
                return;
            }
            finally
            {
                IsInputEnabled = true;
                DialogState = ProtocolMetaDataDialogState.Default;
            }
        }

        /// <summary>
        /// Sends the current model's customer and boiler data to the controller. A non-successful
        /// response is shown in an error dialog, and an exception is logged without being rethrown.
        /// In both cases the finally block restores input and the Default state.
        /// </summary>
        private async Task SaveDataToControllerAsync()
        {
            try
            {
                IsInputEnabled = false;
                DialogState = ProtocolMetaDataDialogState.SavingValues;

                // A missing customer ID is sent as -1, and null text fields are sent as empty
                // strings, with every text field trimmed. The phone number is set to null.
                var customer = new CustomerInformation
                {
                    CustomerNumber = _Model.CustomerId ?? -1,
                    FirstName = _Model.CustomerFirstName?.Trim() ?? string.Empty,
                    LastName = _Model.CustomerLastName?.Trim() ?? string.Empty,
                    PhoneNumber = null,
                    Address = new Address
                    {
                        Street = _Model.CustomerStreet?.Trim() ?? string.Empty,
                        City = _Model.CustomerCity?.Trim() ?? string.Empty,
                        ZipCode = _Model.CustomerZipCode?.Trim() ?? string.Empty,
                        Country = _Model.CustomerCountry?.Trim() ?? string.Empty
                    }
                };

                // The boiler and manufacturer IDs come straight from the model, which keeps its
                // previous values when those inputs failed to parse.
                var boiler = new BoilerInformation
                {
                    BoilerId = _Model.BoilerId,
                    ManufacturerId = _Model.ManufacturerId,
                };

                // The previous token source is disposed and replaced, so each save gets its own
                // token, which CancelCommand cancels while DialogState is SavingValues.
                _CancellationTokenSource.SafeDispose();
                _CancellationTokenSource = new CancellationTokenSource();

                Logger.Info($"[{nameof(ProtocolMetaDataDialogViewModel)}] Updating customer and boiler information.");

                var request = new SetCustomerInfoRequest(customer, boiler, _CancellationTokenSource.Token);
                SetCustomerInfoResponse response = await _Connection.SetCustomerInfoAsync(request).ConfigureAwait(false);

                // The status code is turned into a localized message and shown as an error dialog,
                // which is awaited before the finally block runs.
                if (!response.WasSuccessful)
                {
                    string errorMessage = response.StatusCode.GetLocalizedMessage();

                    var dialog = GenericDialogViewModel.FromError(WindowTitle, errorMessage)
                                                       .Build();

                    await DialogController.ShowDialogAsync(dialog).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(SaveDataToControllerAsync)}] "
                           + $"An error occurred while saving the values.",
                             ex);
                return;
            }
            finally
            {
                IsInputEnabled = true;
                DialogState = ProtocolMetaDataDialogState.Default;
            }
        }

        // Commands
        private IAsyncCommand _StartExportCommand;
        /// <summary>
        /// Created lazily on first access and cached. The action validates, saves the inputs to the
        /// model, syncs to the controller when needed and completes the dialog with Positive. A
        /// failed controller save still ends with Positive, because SaveDataToControllerAsync
        /// handles its own errors.
        /// </summary>
        public IAsyncCommand StartExportCommand
        {
            get
            {
                if (_StartExportCommand == null)
                {
                    _StartExportCommand = new AsyncCommand(async () =>
                    {
                        // Blocks export while any field is invalid; the action logs and returns
                        // without completing the dialog.
                        if (!IsAllInputValid)
                        {
                            Logger.Error($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(StartExportCommand)}] "
                                       + $"Tried to execute command with invalid input!");

                            return;
                        }

                        // Save model
                        SaveInputToModel();

                        // Save boiler, manufacturer, customer name, address to controller if possible
                        if (ShouldSaveDataToController())
                        {
                            Logger.Info(@"Syncing protocol meta-data inputs to the connected boiler controller.");

                            try
                            {
                                // Set before the call so the state is SavingValues from the moment
                                // the save starts. The catch restores Default only if an exception
                                // escapes, then rethrows it.
                                DialogState = ProtocolMetaDataDialogState.SavingValues;
                                await SaveDataToControllerAsync().ConfigureAwait(false);
                            }
                            catch
                            {
                                DialogState = ProtocolMetaDataDialogState.Default;
                                throw;
                            }
                        }

                        // TrySetResult leaves a result that is already set, for example by
                        // CancelCommand, in place.
                        Completion?.TrySetResult(DialogResult.Positive);
                    }, this);
                }

                return _StartExportCommand;
            }
        }

        private IAsyncCommand _CancelCommand;
        /// <summary>
        /// Created lazily and cached. If a refresh or save is running, it tries to cancel the
        /// current token source and logs any failure. It then completes the dialog with Negative in
        /// either case.
        /// </summary>
        public IAsyncCommand CancelCommand
        {
            get
            {
                if (_CancelCommand == null)
                {
                    _CancelCommand = new AsyncCommand(() =>
                    {
                        if (DialogState != ProtocolMetaDataDialogState.Default)
                        {
                            try
                            {
                                // The token source is null until the first save, hence the
                                // null-conditional call. Cancel failures, such as one on an
                                // already disposed source, are only logged.
                                _CancellationTokenSource?.Cancel();
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn($"[{nameof(ProtocolMetaDataDialogViewModel)}.{nameof(CancelCommand)}] "
                                          + $"Failed to cancel current task.",
                                            ex);
                            }
                        }

                        Completion?.TrySetResult(DialogResult.Negative);
                    }, this);
                }

                return _CancelCommand;
            }
        }

        // Input validation
        private bool VerifyAllInputs()
        {
            // Stops at the first failing check, using the same field order as the Error property.
            return VerifyOrderId() &&
                    VerifyCustomerId() &&
                    VerifyBoilerId() &&
                    VerifyManufacturerId() &&
                    VerifySelectedFuel() &&
                    VerifyWaterContent() &&

                    VerifyCustomerName() &&
                    VerifyCustomerAddressStreet() &&
                    VerifyCustomerAddressZipCode() &&
                    VerifyCustomerAddressCity() &&
                    VerifyCustomerAddressCountry();
        }

        /// <summary>
        /// The order ID is optional: blank input is valid; otherwise the trimmed text must be all
        /// digits.
        /// </summary>
        private bool VerifyOrderId()
        {
            string input = OrderIdText;

            if (string.IsNullOrWhiteSpace(input))
            {
                return true;
            }

            input = input.Trim();
            return Regex.IsMatch(input, REGEX_ORDER_ID);
        }

        /// <summary>
        /// No selection is invalid. With "no customer ID", any text is accepted because
        /// SaveInputToModel does not read it. With "customer ID available", the trimmed text must
        /// be non-blank digits.
        /// </summary>
        private bool VerifyCustomerId()
        {
            var selected = SelectedCustomerIdOption;

            if (selected == null)
            {
                return false;
            }

            if (selected.Get() == false)
            {
                return true; // No customer ID, no problem
            }

            // Valid customer ID otherwise
            string input = CustomerIdText;

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            input = input.Trim();
            return Regex.IsMatch(input, REGEX_CUSTOMER_ID);
        }

        /// <summary>
        /// Boiler and manufacturer IDs are required: blank input fails, unlike the optional order
        /// ID.
        /// </summary>
        private bool VerifyBoilerId()
        {
            string input = BoilerIdText;

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            input = input.Trim();
            return Regex.IsMatch(input, REGEX_BOILER_ID);
        }

        private bool VerifyManufacturerId()
        {
            string input = ManufacturerIdText;

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            input = input.Trim();
            return Regex.IsMatch(input, REGEX_MANUFACTURER_ID);
        }

        /// <summary>
        /// Valid as soon as any fuel type is selected.
        /// </summary>
        private bool VerifySelectedFuel()
        {
            var item = SelectedFuelType;
            return item != null ? true : false;
        }

        private bool VerifyWaterContent()
        {
            int content = WaterContent;
            if (content < WATER_CONTENT_MIN || content > WATER_CONTENT_MAX)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The name, street, zip code, city and country checks only require non-blank text; no
        /// format is checked.
        /// </summary>
        private bool VerifyCustomerName()
        {
            string input = CustomerNameText;
            return !string.IsNullOrWhiteSpace(input);
        }

        private bool VerifyCustomerAddressStreet()
        {
            string input = StreetText;
            return !string.IsNullOrWhiteSpace(input);
        }

        private bool VerifyCustomerAddressZipCode()
        {
            string input = ZipCodeText;
            return !string.IsNullOrWhiteSpace(input);
        }

        private bool VerifyCustomerAddressCity()
        {
            string input = CityText;
            return !string.IsNullOrWhiteSpace(input);
        }

        private bool VerifyCustomerAddressCountry()
        {
            string input = CountryText;
            return !string.IsNullOrWhiteSpace(input);
        }

        /// <summary>
        /// The entry order sets the order of the fuel list. Labels are read from the localization
        /// manager when the view model is created.
        /// </summary>
        private static List<LocalizedItem<FuelType>> GetLocalizedFuelTypeList()
        {
            ViewLocalizationManager manager = ViewLocalizationManager.Instance;

            return new List<LocalizedItem<FuelType>>
            {
                new LocalizedItem<FuelType>(FuelType.Pellets6,      manager.TXT_FUEL_PEL6),
                new LocalizedItem<FuelType>(FuelType.PelletsGreater6, manager.TXT_FUEL_PELG),
                new LocalizedItem<FuelType>(FuelType.WoodChipsG30,  manager.TXT_FUEL_CHIPS_G30),
                new LocalizedItem<FuelType>(FuelType.WoodChipsG50,  manager.TXT_FUEL_CHIPS_G50),
                new LocalizedItem<FuelType>(FuelType.WoodChipsG100, manager.TXT_FUEL_CHIPS_G100),
                new LocalizedItem<FuelType>(FuelType.Miscanthus,    manager.TXT_FUEL_MIS),
                new LocalizedItem<FuelType>(FuelType.Sawdust,       manager.TXT_FUEL_SAW),
                new LocalizedItem<FuelType>(FuelType.Firewood,      manager.TXT_FUEL_FIREWOOD),
                new LocalizedItem<FuelType>(FuelType.Various,       manager.TXT_FUEL_VAR)
            };
        }

        /// <summary>
        /// The true entry comes first. InitializeFields depends on both values being present.
        /// </summary>
        private static List<LocalizedItem<bool>> GetLocalizedCustomerIdOptions()
        {
            ViewLocalizationManager manager = ViewLocalizationManager.Instance;

            return new List<LocalizedItem<bool>>
            {
                new LocalizedItem<bool>(true,  manager.TXT_PROTMETA_CUST_ID_AVAILABLE),
                new LocalizedItem<bool>(false, manager.TXT_PROTMETA_CUST_ID_NOT_AVAILABLE)
            };
        }

        /// <summary>
        /// Object-level IDataErrorInfo error: checks the fields in a fixed order and returns the
        /// first non-empty message, or an empty string when all pass. Each check also recomputes
        /// IsAllInputValid as a side effect of ValidateProperty.
        /// </summary>
        public string Error
        {
            get
            {
                string result = ValidateProperty(nameof(OrderIdText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(CustomerIdText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(BoilerIdText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(ManufacturerIdText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(SelectedFuelType));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(WaterContent));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(CustomerNameText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(StreetText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(ZipCodeText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(CityText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                result = ValidateProperty(nameof(CountryText));
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Per-property IDataErrorInfo lookup used by bindings. Besides validating the property, it
        /// raises a change for Error so an object-level display refreshes after each field check.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                var result = ValidateProperty(propertyName);
                RaisePropertyChanged(nameof(Error));
                return result;
            }
        }

        /// <summary>
        /// Maps a bound property name to its check and localized message. Names without a case,
        /// such as ServiceTechnicianText, give an empty string and so never show an error.
        /// SelectedCustomerIdOption shares the customer ID check, so the option and the text report
        /// the same message.
        /// </summary>
        private string ValidateProperty(string name)
        {
            string error = string.Empty;

            switch (name)
            {
                case nameof(OrderIdText):
                {
                    if (!VerifyOrderId())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_ORDER_ID_NAN;
                    }

                    break;
                }

                case nameof(SelectedCustomerIdOption):
                case nameof(CustomerIdText):
                {
                    if (!VerifyCustomerId())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_CUSTOMER_NAN;
                    }

                    break;
                }

                case nameof(BoilerIdText):
                {
                    if (!VerifyBoilerId())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_BOILER_NAN;
                    }

                    break;
                }

                case nameof(ManufacturerIdText):
                {
                    if (!VerifyManufacturerId())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_MANUFACTURER_NAN;
                    }

                    break;
                }

                case nameof(SelectedFuelType):
                {
                    if (!VerifySelectedFuel())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_FUEL_EMPTY;
                    }

                    break;
                }

                case nameof(WaterContent):
                {
                    if (!VerifyWaterContent())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_WATER_BOUNDS;
                    }

                    break;
                }

                case nameof(CustomerNameText):
                {
                    if (!VerifyCustomerName())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_CUSTOMER_EMPTY;
                    }

                    break;
                }

                case nameof(StreetText):
                {
                    if (!VerifyCustomerAddressStreet())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_STREET_EMPTY;
                    }

                    break;
                }

                case nameof(ZipCodeText):
                {
                    if (!VerifyCustomerAddressZipCode())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_ZIP_EMPTY;
                    }

                    break;
                }

                case nameof(CityText):
                {
                    if (!VerifyCustomerAddressCity())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_CITY_EMPTY;
                    }

                    break;
                }

                case nameof(CountryText):
                {
                    if (!VerifyCustomerAddressCountry())
                    {
                        error = ViewLocalizationManager.Instance.TXT_PROTMETA_ERR_COUNTRY_EMPTY;
                    }

                    break;
                }
            }

            // Keep validation state
            IsAllInputValid = VerifyAllInputs();

            // IsAllInputValid was refreshed above on every call, whatever the name, so the export
            // guard follows the latest input as bindings query each field.
            return error;
        }

        /// <summary>
        /// Releases the token source of the last save, if one was created.
        /// </summary>
        public void Dispose()
        {
            _CancellationTokenSource.SafeDispose();
        }
    }
}
