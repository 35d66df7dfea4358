/*
 * Declares the model that lists the components of a live connection, lets observers subscribe to
 * value changes for each connection, and reacts to changes in a controller's configuration.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values.Service;
using Visualization.App.Model.Common.DataSources;

namespace Visualization.App.Model.Components
{
    /// <summary>
    /// The components of the live connections and their values.
    /// </summary>
    internal interface IComponentsModel : IAbstractMultiSourceModel
    {
        event Action OnComponentsReloaded;

        /// <summary>
        /// The two flags choose whether plain components and hardware components are part of the
        /// returned collection.
        /// </summary>
        Task<IReadOnlyCollection<Component>> GetComponentsAsync(string connectionId, bool doIncludeComponents, bool doIncludeHardwareComponents);

        void RegisterForValueChanges(string connectionId, IValueObserver observer);

        void UnregisterFromValueChanges(string connectionId, IValueObserver observer);

        /// <summary>
        /// Adds value ids to the subscription an observer already has on that connection, or, in
        /// the matching remove method, takes them out. Registering or unregistering, by contrast,
        /// adds or drops the observer as a whole.
        /// </summary>
        void UpdateValueSubscriptionAdd(string connectionId, IValueObserver observer, IReadOnlyCollection<string> valueIds);

        void UpdateValueSubscriptionRemove(string connectionId, IValueObserver observer, IReadOnlyCollection<string> valueIds);

        ConnectionCacheKey GetCacheKey(string connectionId);

        void OnControllerConfigurationChanged(ConfigurationChangedEventArgs e);
    }
}
