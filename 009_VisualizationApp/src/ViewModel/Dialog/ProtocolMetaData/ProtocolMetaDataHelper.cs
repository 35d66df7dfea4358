/*
 * Builds the protocol metadata for a boiler connection and turns it into a file header for
 * exports. GetUpdatedProtocolMetaDataAsync fetches the stored metadata object for the connection.
 * It then either refreshes that object in place from the controller or opens an edit dialog,
 * depending on the permission level and the force flag. GetFileHeaderAsync runs that refresh first
 * and then fills a FileHeader builder. It takes values from three places: the metadata, the
 * connection info, two live status values read from the controller, and the data source name. All
 * services are resolved from the SimpleIoc default container at call time, so they must be
 * registered before any method here runs.
 */
using System;
using System.Threading.Tasks;
using CDE.MVVM.Navigation;
using Common.Licensing;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.Utils;

namespace Visualization.App.ViewModel.Dialog.ProtocolMetaData
{
    internal static class ProtocolMetaDataHelper
    {
        /// <summary>
        /// The one permission level that gets the interactive dialog instead of the silent refresh.
        /// </summary>
        private const Permission SHOW_DIALOG_FOR_PERMISSION = Permission.Service;

        /// <summary>
        /// Resolves the connection through the connections manager and hands it to the overload
        /// below. Blank or whitespace IDs fail early with ArgumentException.
        /// </summary>
        public static async Task<IProtocolMetaData> GetUpdatedProtocolMetaDataAsync(string connectionId, bool doForceBackgroundUpdate = false)
        {
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                throw new ArgumentException("Connection ID was null or empty while trying to refresh protocol meta data.", nameof(connectionId));
            }

            return await GetUpdatedProtocolMetaDataAsync(SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connectionId), doForceBackgroundUpdate).ConfigureAwait(false);
        }

        public static async Task<IProtocolMetaData> GetUpdatedProtocolMetaDataAsync(IBoilerConnection connection, bool doForceBackgroundUpdate = false)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection), "Connection was null while trying to refresh protocol meta data.");
            }

            // A true value takes the silent path below, and false opens the dialog. So a forced
            // background update, or any permission other than Service, skips the dialog.
            bool showDialog = doForceBackgroundUpdate || connection.StatusInfo.CurrentPermission != SHOW_DIALOG_FOR_PERMISSION;
            // The model hands out a metadata object per connection ID. Both paths below change
            // that same object in place, and the caller gets that object back.
            IProtocolMetaDataModel metaDataModel = SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>();
            IProtocolMetaData metaData = metaDataModel.GetMetaData(connection.ConnectionInfo.ConnectionId);

            if (showDialog)
            {
                await SilentUpdateProtocolMetaDataAsync(connection, metaData).ConfigureAwait(false);
            }
            else
            {
                DialogResult dialogResult = await ShowProtocolMetaDataDialogAsync(connection, metaData).ConfigureAwait(false);
                if (dialogResult == DialogResult.Cancel)
                {
                    // A cancelled dialog surfaces as OperationCanceledException. This stops
                    // GetFileHeaderAsync before any header is built, so callers must be ready to
                    // catch it.
                    throw new OperationCanceledException();
                }
            }

            return metaData;
        }

        /// <summary>
        /// Can throw OperationCanceledException if the Service-permission dialog is cancelled. It
        /// can also throw ArgumentOutOfRangeException when the metadata holds a fuel type with no
        /// text mapping.
        /// </summary>
        public static async Task<FileHeader> GetFileHeaderAsync(string connectionId, FileType fileType, bool doForceBackgroundUpdate = false)
        {
            IProtocolMetaData metaData = await GetUpdatedProtocolMetaDataAsync(connectionId, doForceBackgroundUpdate).ConfigureAwait(false);
            FileHeader.Builder builder = FileHeader.CreateBuilder();
            builder.SetFileType(fileType);
            builder.SetTimestamp(DateTime.Now);
            builder.SetBoilerId(metaData.BoilerId);
            builder.SetEquipmentId(metaData.ManufacturerId);
            // Order and customer IDs are optional. When null they are left unset on the builder
            // rather than written as a default number.
            if (metaData.OrderId.HasValue)
            {
                builder.SetOrderId(metaData.OrderId.Value);
            }
            if (metaData.CustomerId.HasValue)
            {
                builder.SetCustomerId(metaData.CustomerId.Value);
            }
            builder.SetMaterial(GetLocalizedString(metaData.FuelType));
            builder.SetWaterVolumeContent(metaData.WaterContent);
            // Null name and address parts become empty strings, so the builder never receives null
            // for these fields.
            builder.SetCustomerName(metaData.CustomerLastName ?? string.Empty, metaData.CustomerFirstName ?? string.Empty);
            builder.SetCustomerAddress(new Address()
            {
                Street = metaData.CustomerStreet ?? string.Empty, 
                ZipCode = metaData.CustomerZipCode ?? string.Empty, 
                City = metaData.CustomerCity ?? string.Empty, 
                Country = metaData.CustomerCountry ?? string.Empty
            });
            builder.SetTechnician(metaData.ServiceTechnician);

            // The connection is looked up a second time by ID to read type and version details
            // that the metadata does not hold.
            IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(connectionId);
            string boilerTypeName = connection.ConnectionInfo.BoilerType?.ToString();
            builder.SetBoilerType(boilerTypeName ?? string.Empty);
            builder.SetControllerType(connection.ConnectionInfo.ControllerType);
            builder.SetControllerSoftwareVersion(connection.ConnectionInfo.BoilerSoftwareVersion);
            // May pass null when the data source name cannot be resolved; see GetBoilerName.
            builder.SetBoilerName(GetBoilerName(connectionId));
            
            // Each state can come back null, and is passed on unchanged.
            var stateTuple = await GetBoilerAndSystemStateAsync(connection).ConfigureAwait(false);
            string tmpBoilerState = stateTuple.Item1;
            string tmpSystemState = stateTuple.Item2;
            builder.SetBoilerState(tmpBoilerState);
            builder.SetSystemState(tmpSystemState);
            builder.SetExporterSoftwareInfo(ViewLocalizationManager.Instance.APP_TITLE_AND_VERSION);
            return builder.Build();
        }

        /// <summary>
        /// The dialog view model is disposed when the using block ends. That happens only after
        /// ShowDialogAsync completes, so it stays alive for as long as the dialog is shown.
        /// </summary>
        private static async Task<DialogResult> ShowProtocolMetaDataDialogAsync(IBoilerConnection connection, IProtocolMetaData metaData)
        {
            IDialogController dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
            using (var dialog = new ProtocolMetaDataDialogViewModel(connection, metaData))
            {
                return await dialogController.ShowDialogAsync(dialog).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Refreshes metaData in place from the controller's customer info response. A field is
        /// overwritten only when the incoming value is usable: non-negative numbers and non-blank
        /// strings. Anything else keeps the value already stored.
        /// </summary>
        private static async Task SilentUpdateProtocolMetaDataAsync(IBoilerConnection connection, IProtocolMetaData metaData)
        {
            var rq = new GetCustomerInfoRequest();
            GetCustomerInfoResponse rp = await connection.GetCustomerInfoAsync(rq).ConfigureAwait(false);
            if (!rp.WasSuccessful)
            {
                Logger.Default().Warn($"[{nameof(SilentUpdateProtocolMetaDataAsync)}] Failed to fetch infos from connection. ResponseCode={rp.StatusCode}");
                // On a failed request the method returns here. Nothing in metaData changes, and
                // that includes ServiceTechnician.
                return;
            }
            var customerInfo = rp.CustomerInformation;
            var boilerInfo = rp.BoilerInformation;
            if (customerInfo == null)
            {
                Logger.Default().Warn($"[{nameof(SilentUpdateProtocolMetaDataAsync)}] Customer information was null. Type={connection.ConnectionInfo.ControllerType}");
            }
            else
            {
                // Zero counts as a valid customer number. Only negative values are skipped, so a
                // stored ID is not replaced by a negative one.
                if (customerInfo.CustomerNumber >= 0)
                {
                    metaData.CustomerId = customerInfo.CustomerNumber;
                }
                if (!string.IsNullOrWhiteSpace(customerInfo.FirstName))
                {
                    metaData.CustomerFirstName = customerInfo.FirstName;
                }
                if (!string.IsNullOrWhiteSpace(customerInfo.LastName))
                {
                    metaData.CustomerLastName = customerInfo.LastName;
                }
                // A missing address only logs a warning. The name and number fields set above are
                // kept.
                var address = customerInfo.Address;
                if (address == null)
                {
                    Logger.Default().Warn($"[{nameof(SilentUpdateProtocolMetaDataAsync)}] Address information was null. Type={connection.ConnectionInfo.ControllerType}");
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(address.Street))
                    {
                        metaData.CustomerStreet = address.Street;
                    }
                    if (!string.IsNullOrWhiteSpace(address.ZipCode))
                    {
                        metaData.CustomerZipCode = address.ZipCode;
                    }
                    if (!string.IsNullOrWhiteSpace(address.City))
                    {
                        metaData.CustomerCity = address.City;
                    }
                    if (!string.IsNullOrWhiteSpace(address.Country))
                    {
                        metaData.CustomerCountry = address.Country;
                    }
                }
            }
            if (boilerInfo == null)
            {
                Logger.Default().Warn($"[{nameof(SilentUpdateProtocolMetaDataAsync)}] Boiler information was null. Type={connection.ConnectionInfo.ControllerType}");
            }
            else
            {
                // Same rule as the customer number: 0 is accepted and negative values leave the
                // stored IDs untouched.
                if (boilerInfo.BoilerId >= 0L)
                {
                    metaData.BoilerId = boilerInfo.BoilerId;
                }
                if (boilerInfo.ManufacturerId >= 0L)
                {
                    metaData.ManufacturerId = boilerInfo.ManufacturerId;
                }
            }
            // The technician name is looked up only under Service. Every other permission gets
            // "?".
            if (connection.StatusInfo.CurrentPermission == Permission.Service)
            {
                // A null from the license lookup also ends up as "?", so the field is never left
                // null on this path.
                string serviceTechnician = GetServiceTechnicianName(connection.ConnectionInfo.ConnectionId);
                metaData.ServiceTechnician = serviceTechnician ?? "?";
            }
            else
            {
                metaData.ServiceTechnician = "?";
            }
        }

        /// <summary>
        /// Maps the nullable fuel type to display text in the current UI language. A null fuel type
        /// gives an empty string. Any enum value not listed below throws instead of falling back to
        /// a default text.
        /// </summary>
        private static string GetLocalizedString(FuelType? fuelType)
        {
            if (!fuelType.HasValue)
            {
                return string.Empty;
            }

            switch (fuelType.Value)
            {
                case FuelType.Pellets6:
                    return ViewLocalizationManager.Instance.TXT_FUEL_PEL6;
                case FuelType.PelletsGreater6:
                    return ViewLocalizationManager.Instance.TXT_FUEL_PELG;
                case FuelType.WoodChipsG30:
                    return ViewLocalizationManager.Instance.TXT_FUEL_CHIPS_G30;
                case FuelType.WoodChipsG50:
                    return ViewLocalizationManager.Instance.TXT_FUEL_CHIPS_G50;
                case FuelType.WoodChipsG100:
                    return ViewLocalizationManager.Instance.TXT_FUEL_CHIPS_G100;
                case FuelType.Firewood:
                    return ViewLocalizationManager.Instance.TXT_FUEL_FIREWOOD;
                case FuelType.Sawdust:
                    return ViewLocalizationManager.Instance.TXT_FUEL_SAW;
                case FuelType.Miscanthus:
                    return ViewLocalizationManager.Instance.TXT_FUEL_MIS;
                case FuelType.Various:
                    return ViewLocalizationManager.Instance.TXT_FUEL_VAR;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fuelType), "Cannot map fuel type enum to localized string.");
            }
        }

        /// <summary>
        /// Reads the boiler status and the plant status one after the other, each with its own
        /// GetValuesRequest. Each entry of the returned tuple stays null in three cases: the status
        /// descriptor is absent, the request fails, or no values come back. Only the first returned
        /// value is converted.
        /// </summary>
        private static async Task<(string BoilerState, string SystemState)> GetBoilerAndSystemStateAsync(IBoilerConnection connection)
        {
            string tmpBoilerState = null;
            string tmpSystemState = null;

            if (connection.StatusInfo.BoilerStatusValue != null)
            {
                string valueId = connection.StatusInfo.BoilerStatusValue.Id;
                var rqValue = new GetValuesRequest(valueId);
                var rpValue = await connection.GetValuesAsync(rqValue).ConfigureAwait(false);
                if (rpValue.WasSuccessful)
                {
                    if (rpValue.Values?.Count > 0)
                    {
                        // Pairs the descriptor with the raw value and the connection's cache key.
                        // ValueConversionUtil can then format it as text in the UI culture.
                        ValueAndDescriptor vad = new ValueAndDescriptor(connection.StatusInfo.BoilerStatusValue, connection.ConnectionInfo.CacheKey, rpValue.Values[0]);
                        tmpBoilerState = ValueConversionUtil.ToString(vad, ViewLocalizationManager.Instance.UiCulture);
                    }
                }
            }

            if (connection.StatusInfo.BoilerPlantStatusValue != null)
            {
                string valueId = connection.StatusInfo.BoilerPlantStatusValue.Id;
                var rqValue = new GetValuesRequest(valueId);
                var rpValue = await connection.GetValuesAsync(rqValue).ConfigureAwait(false);
                if (rpValue.WasSuccessful)
                {
                    if (rpValue.Values?.Count > 0)
                    {
                        ValueAndDescriptor vad = new ValueAndDescriptor(connection.StatusInfo.BoilerPlantStatusValue, connection.ConnectionInfo.CacheKey, rpValue.Values[0]);
                        tmpSystemState = ValueConversionUtil.ToString(vad, ViewLocalizationManager.Instance.UiCulture);
                    }
                }
            }

            return (tmpBoilerState, tmpSystemState);
        }

        /// <summary>
        /// Any exception from the data source manager is logged and turned into null. A missing
        /// name therefore never stops header creation. A source with no name entry also yields null
        /// through the null-conditional access.
        /// </summary>
        private static string GetBoilerName(string connectionId)
        {
            try
            {
                return SimpleIoc.Default.GetInstance<IDataSourceManager>().GetSourceName(connectionId)?.Name;
            }
            catch (Exception e)
            {
                Logger.Default().Warn($"Failed to resolve boiler name for file header.", e);
                return null;
            }
        }

        /// <summary>
        /// Tries the login license user for this connection first, then the software license user.
        /// It returns null if neither has a non-blank name. The result is "last first" with outer
        /// spaces trimmed. For example, an empty last name and a first name of " J " give " J",
        /// which trims to "J".
        /// </summary>
        private static string GetServiceTechnicianName(string connectionId)
        {
            LicenseFileUser user = SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>().GetUserForLoginLicense(connectionId);
            if (user != null)
            {
                string firstName = user.FirstName?.Trim() ?? string.Empty;
                string lastName = user.LastName?.Trim() ?? string.Empty;
                // A user whose names are both blank does not end the search; control falls through
                // to the software license user.
                if (!string.IsNullOrWhiteSpace(lastName) || !string.IsNullOrWhiteSpace(firstName))
                {
                    return (lastName + " " + firstName).Trim();
                }
            }

            // The software license user does not depend on the connection. It serves as the
            // fallback when the login license gives no usable name.
            user = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().LicenseUser;
            if (user != null)
            {
                string firstName = user.FirstName?.Trim() ?? string.Empty;
                string lastName = user.LastName?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(lastName) || !string.IsNullOrWhiteSpace(firstName))
                {
                    return (lastName + " " + firstName).Trim();
                }
            }

            return null;
        }
    }
}
