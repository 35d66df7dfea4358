/*
 * Drives the components model against a local LTC controller server. The test connects over
 * loopback with a user code, reads the heating circuit's values into view models, subscribes them
 * to live updates and sets one parameter. The test class itself is the IValueObserver registered
 * with the model. OnValuesReceived therefore hands each batch of updates to the view models in
 * _ValueViewModels, and NextValueAsync polls those view models until the value it waits for
 * arrives. The observer is unregistered and the source closed in finally, so later tests in the
 * App collection do not meet them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Common.Values.Service;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using LegacyController;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Components;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Dialog.Parameter;
using Visualization.App.ViewModel.SubContent.Components.Values;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The components screen: the tree and live values through the components model, a parameter set on the
    /// connection the value's cache key names (as the edit dialog does) and read back.
    /// </summary>
    [Collection("App")]
    public class ComponentsTests : IValueObserver
    {
        /// <summary>
        /// Stays empty until the test fills it. Updates that arrive before then reach no view
        /// model.
        /// </summary>
        private ComponentValueViewModel[] _ValueViewModels = Array.Empty<ComponentValueViewModel>();

        public ComponentsTests(AppFixture fixture)
        {
        }

        /// <summary>
        /// Also used by ControllerFunctionsTests. Connects as an LTC 3200 in German to the server's
        /// loopback port with the given user code, through the data source manager registered in
        /// SimpleIoc. A failed connect fails the test, with the result code as its message. Returns
        /// the source id that the components model and the connections manager use as a key.
        /// </summary>
        internal static async Task<string> ConnectAsync(ControllerServer controller, int userCode)
        {
            var arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Ltc3200, Language.German, new IPEndPoint(IPAddress.Loopback, controller.Port))
                .SetLoginCredentials(new UserCodeCredentials(userCode)).Build();
            var result = await SimpleIoc.Default.GetInstance<IDataSourceManager>()
                .OpenConnectionAsync(arguments, SimpleIoc.Default.GetInstance<ILanguageManager>(), null, null, CancellationToken.None);
            Assert.True(result.WasSuccessful, result.ResultCode.ToString());
            return result.DataSourceInfo.SourceId;
        }

        /// <summary>
        /// Every view model gets the whole batch of updates.
        /// </summary>
        public void OnValuesReceived(object sender, ValueChangedEventArgs args)
        {
            foreach (var valueViewModel in _ValueViewModels)
            {
                valueViewModel.UpdateValue(args.ValueUpdates);
            }
        }

        public void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs args)
        {
        }

        /// <summary>
        /// Polls up to 50 times, 100 ms apart, so about five seconds in all. It returns once the
        /// view model holds a FloatValue that also equals expected when expected is given;
        /// otherwise it throws TimeoutException with the value id. For example, after a set to 23
        /// the earlier 21.5 is not accepted, so polling goes on until 23 arrives.
        /// </summary>
        private static async Task<float> NextValueAsync(ComponentValueViewModel valueViewModel, float? expected = null)
        {
            for (var i = 0; i < 50; i++)
            {
                if (valueViewModel.ValueInfo.Value is FloatValue value && (expected == null || value.Value == expected))
                {
                    return value.Value;
                }

                await Task.Delay(100);
            }

            throw new TimeoutException(valueViewModel.ValueInfo.ValueDescriptor.Id);
        }

        [Fact]
        public async Task TreeLiveValuesAndASetParameterReachTheController()
        {
            using var controller = new ControllerServer(true);
            var sourceId = await ConnectAsync(controller, 1111);
            var model = SimpleIoc.Default.GetInstance<IComponentsModel>();
            try
            {
                // Single fails if the server reports no heating circuit or more than one.
                var circuit = (await model.GetComponentsAsync(sourceId, true, false)).Single(x => x.Type == ComponentType.HeatingCircuit);
                var cacheKey = model.GetCacheKey(sourceId);
                var connection = cacheKey.GetBoilerConnectionFromCacheKey();
                // Every view model is built with the same cache key that the connection is taken
                // from. The false argument is the forcing state, which ControllerFunctionsTests
                // passes as IsForcingEnabled.
                _ValueViewModels = circuit.Values.Children.Select(x => new ComponentValueViewModel(new ValueAndDescriptor(x.Value, cacheKey, null), false)).ToArray();
                // The customer code hides the expert parameter (minimum flow temperature).
                Assert.Equal(new[] { ValueCategory.Parameter, ValueCategory.CurrentValue, ValueCategory.TimeSchedule }, _ValueViewModels.Select(x => x.ValueCategory));
                // The indices follow the category order asserted above: 0 is the parameter and 1
                // is the current value.
                var (roomSet, flow) = (_ValueViewModels[0], _ValueViewModels[1]);
                model.RegisterForValueChanges(sourceId, this);
                // Subscribes the ids of all values, using GetAllValueIds for each descriptor, for
                // the observer registered just before.
                model.UpdateValueSubscriptionAdd(sourceId, this, _ValueViewModels.SelectMany(x => x.ValueInfo.ValueDescriptor.GetAllValueIds()).ToList());

                Assert.Equal(21.5f, await NextValueAsync(roomSet));
                // The flow is a live reading, so only a range is checked.
                Assert.InRange(await NextValueAsync(flow), 41.9f, 48.1f);
                // The edit flags are checked only after visibility has been worked out from this
                // connection, which was opened with code 1111.
                roomSet.UpdateVisibility(connection);
                Assert.True(roomSet.IsEditable && roomSet.IsEditAllowed);
                // A time of day parameter without limits is edited over the whole day.
                var time = new PointOfTimeParameterEditDialogViewModel(connection, new ValueAndDescriptor(new PointOfTimeValueDescriptor("t"), cacheKey, new PointOfTimeValue("t", DateTime.Now, 450, true)), false);
                // The limits come out as 0 and 1440, the minutes in a day. The indexer on
                // EditableValue gives an empty message, so the value 450 passes validation.
                Assert.Equal((0, 1440), (time.MinValue, time.MaxValue));
                Assert.Empty(time[nameof(time.EditableValue)]);

                var id = roomSet.ValueInfo.ValueDescriptor.Id;
                // The set goes straight to the connection, not through the view model. The new
                // value must then come back both through the subscription (NextValueAsync waiting
                // for 23) and through a direct read.
                var response = await connection.SetValueAsync(new SetValueRequest(new FloatValue(id, DateTime.Now, 23f, true)));

                Assert.True(response.WasSuccessful);
                Assert.Equal(23f, await NextValueAsync(roomSet, 23f));
                Assert.Equal(23f, ((FloatValue)(await connection.GetValuesAsync(new GetValuesRequest(id))).Values.Single()).Value);
            }
            finally
            {
                // This runs in finally, so even after a failed assert later tests sharing the
                // fixture find no observer left and no open source.
                model.UnregisterFromValueChanges(sourceId, this);
                await SimpleIoc.Default.GetInstance<IDataSourceManager>().CloseDataSourceAsync(sourceId);
            }
        }
    }
}
