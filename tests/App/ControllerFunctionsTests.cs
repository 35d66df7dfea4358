/*
 * Connects to the LTC controller server with code 4321 through ComponentsTests.ConnectAsync. It
 * calls each controller function once on the connection taken from the connections manager, checks
 * each reply and reads the value back where there is one. The ids needed later are taken from the
 * components list first: the heating circuit's status, the single counter value and the first
 * overridable output. Two handlers set on the dialog controller act as the customer data dialog:
 * one cancels it, the other types a name and starts the export. finally sets the handler back to
 * null and closes the source.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CDE.MVVM.Navigation;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;
using Visualization.App.ViewModel.SubContent.Components.Values;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The controller functions on the connection that the app's connections manager holds, as its screens call
    /// them (time sync, customer data dialog, factory reset, counters and forcing switch behind their licence
    /// features), against the LTC controller stand-in with the service code.
    /// </summary>
    [Collection("App")]
    public class ControllerFunctionsTests
    {
        public ControllerFunctionsTests(AppFixture fixture)
        {
        }

        [Fact]
        public async Task FunctionsReachTheControllerAndComeBack()
        {
            using var controller = new ControllerServer(true);
            var sourceId = await ComponentsTests.ConnectAsync(controller, 4321);
            try
            {
                var connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(sourceId);
                var components = await SimpleIoc.Default.GetInstance<IComponentsModel>().GetComponentsAsync(sourceId, true, false);
                var circuitState = components.Single(x => x.Type == ComponentType.HeatingCircuit).Status.Id;
                // Single requires exactly one counter value across all components. First takes any
                // overridable output.
                var counter = components.SelectMany(x => x.Values.Children).Single(x => x.Value.ValueCategory == ValueCategory.CounterValue).Value.Id;
                var output = components.SelectMany(x => x.Values.Children).First(x => x.Value.IsOverridable).Value;
                // Reads one value by id and expects exactly one value back.
                async Task<IValue> ReadAsync(string id) => (await connection.GetValuesAsync(new GetValuesRequest(id))).Values.Single();

                // Tomorrow at 08:00, so the set time differs from the current clock. The value
                // read back may be up to five seconds off.
                var time = DateTime.Today.AddDays(1).AddHours(8);
                Assert.Equal(time, (await connection.SetSystemDateTimeAsync(new SetSystemDateTimeRequest(time))).DateTime);
                Assert.Equal(time, (await connection.GetSystemDateTimeAsync(new GetSystemDateTimeRequest())).DateTime, TimeSpan.FromSeconds(5));

                var customer = await connection.SetCustomerInfoAsync(new SetCustomerInfoRequest(new CustomerInformation { CustomerNumber = 42 }, new BoilerInformation { BoilerId = 5567, ManufacturerId = 77 }));
                Assert.True(customer.WasSuccessful);
                var read = await connection.GetCustomerInfoAsync(new GetCustomerInfoRequest());
                // The three numbers written in the customer and boiler information must all read
                // back unchanged.
                Assert.Equal((42, 5567, 77), (read.CustomerInformation.CustomerNumber, read.BoilerInformation.BoilerId, read.BoilerInformation.ManufacturerId));
                // An export asks the service user for the customer data; cancelling that dialog cancels the export.
                // (The dialog's texts come from the WPF text manager, whose initialising takes a WPF type: its manager is set here.)
                typeof(ViewLocalizationManager).GetField("_LanguageManager", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ViewLocalizationManager.Instance, SimpleIoc.Default.GetInstance<ILanguageManager>());
                SimpleIoc.Default.GetInstance<IDialogController>().Handler = new CancellingDialogHandler();
                // The handler cancels the dialog, so the call throws instead of returning meta
                // data.
                await Assert.ThrowsAsync<OperationCanceledException>(() => ProtocolMetaDataHelper.GetUpdatedProtocolMetaDataAsync(sourceId));
                // Exporting with a customer without ID and a name cut to one word: the dialog offers "no customer ID" and the
                // first name goes.
                var metaData = SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>().GetMetaData(sourceId);
                (metaData.CustomerId, metaData.BoilerId, metaData.ManufacturerId, metaData.FuelType) = (null, 5567, 77, FuelType.Pellets6);
                (metaData.CustomerLastName, metaData.CustomerFirstName, metaData.CustomerStreet, metaData.CustomerZipCode, metaData.CustomerCity, metaData.CustomerCountry) = ("Doe", "John", "Main Street 1", "4020", "Linz", "Austria");
                SimpleIoc.Default.GetInstance<IDialogController>().Handler = new ExportingDialogHandler();
                // The same object comes back, changed in place: it holds the last name the handler
                // typed, an emptied first name and no customer id.
                Assert.Same(metaData, await ProtocolMetaDataHelper.GetUpdatedProtocolMetaDataAsync(sourceId));
                Assert.Equal(("Smith", "", null), (metaData.CustomerLastName, metaData.CustomerFirstName, metaData.CustomerId));

                // After remote off, the boiler status value reads Off and the heating circuit's
                // status value is 1.
                Assert.Equal(PowerState.Off, (await connection.RemoteControlAsync(new RemoteControlRequest(PowerState.Off))).State);
                Assert.Equal("Off", ((IntStringPairValue)await ReadAsync(connection.StatusInfo.BoilerStatusValue.Id)).StringValue);
                Assert.Equal(1, ((IntValue)await ReadAsync(circuitState)).Value);
                Assert.Equal(BoilerReleaseCode.ActiveNotReleased, (await connection.SetBoilerReleaseCodeAsync(new SetBoilerReleaseCodeRequest(BoilerReleaseCode.ActiveNotReleased))).ReleaseCode);
                Assert.True((await connection.SetBoilerLanguageAsync(new SetBoilerLanguageRequest(Language.English))).LanguageChanged);
                Assert.Equal(Function.ChimneySweeperNominalLoad, (await connection.TriggerFunctionAsync(new TriggerFunctionRequest(Function.ChimneySweeperNominalLoad))).Function);

                // The 1600 written to the counter must read back unchanged.
                Assert.True((await connection.SetValueAsync(new SetValueRequest(new IntValue(counter, DateTime.Now, 1600, true)))).WasSuccessful);
                Assert.Equal(1600, ((IntValue)await ReadAsync(counter)).Value);

                // An overridable output becomes editable once forcing is on, as the components screen hands the change on.
                var outputValue = new ComponentValueViewModel(new ValueAndDescriptor(output, connection.ConnectionInfo.CacheKey, null), connection.StatusInfo.IsForcingEnabled);
                connection.OnForcingEnabledChanged += (_, e) => outputValue.OnIsForcingEnabledChanged(e.IsEnabled);
                outputValue.UpdateValue(new[] { await ReadAsync(output.Id) });
                // Before forcing is on, a value update alone does not allow editing. The assert
                // right after EnableForcingAsync(true) expects the change event to have reached
                // the view model by the time the reply returns.
                Assert.False(outputValue.IsEditAllowed);
                Assert.True((await connection.EnableForcingAsync(new EnableForcingRequest(true))).Enabled);
                Assert.True(connection.StatusInfo.IsForcingEnabled && outputValue.IsEditAllowed && outputValue.IsOverwritable);
                Assert.True((await connection.ForceValueAsync(new ForceValueRequest(new DigitalValue(output.Id, DateTime.Now, false, ValueMode.Manual, true)))).WasSuccessful);
                // Forcing the output to false in manual mode must read back as the pair (false,
                // Manual).
                Assert.Equal((false, ValueMode.Manual), ((DigitalValue)await ReadAsync(output.Id)).Value);
                Assert.False((await connection.EnableForcingAsync(new EnableForcingRequest(false))).Enabled);

                // The factory reset comes last, after every value set above has been read back.
                Assert.True((await connection.ResetAsync(new ResetRequest(ResetMethod.FactoryReset))).ResetSuccessful);
            }
            finally
            {
                // Clearing the handler keeps later tests in the collection from meeting these
                // scripted dialogs.
                SimpleIoc.Default.GetInstance<IDialogController>().Handler = null;
                await SimpleIoc.Default.GetInstance<IDataSourceManager>().CloseDataSourceAsync(sourceId);
            }
        }

        /// <summary>
        /// Plays the dialog by running its cancel command. The result returned is the one the
        /// dialog sets on Completion.
        /// </summary>
        private sealed class CancellingDialogHandler : IDialogHandler
        {
            public async Task<DialogResult> OnShowDialogAsync(IDialog dialog)
            {
                // A fresh TaskCompletionSource is set first, so the dialog's commands have a
                // completion to set.
                dialog.Completion = new TaskCompletionSource<DialogResult>();
                await ((ProtocolMetaDataDialogViewModel)dialog).CancelCommand.ExecuteAsync();
                return await dialog.Completion.Task;
            }

            public Task OnShowExceptionAsync(Exception ex) => Task.CompletedTask;
        }

        private sealed class ExportingDialogHandler : IDialogHandler
        {
            public async Task<DialogResult> OnShowDialogAsync(IDialog dialog)
            {
                dialog.Completion = new TaskCompletionSource<DialogResult>();
                ((ProtocolMetaDataDialogViewModel)dialog).CustomerNameText = "Smith";
                await ((ProtocolMetaDataDialogViewModel)dialog).StartExportCommand.ExecuteAsync();
                // An export refused for invalid input leaves the dialog open; here that counts as cancelled.
                dialog.Completion.TrySetResult(DialogResult.Cancel);
                // TrySetResult above only takes effect if StartExportCommand left Completion
                // unset. After an accepted export, the dialog's own result is returned.
                return await dialog.Completion.Task;
            }

            public Task OnShowExceptionAsync(Exception ex) => Task.CompletedTask;
        }
    }
}
