using System;
using System.Collections.Generic;
using Communication.Common.Values;
using Communication.Common.Values.Service;

namespace Communication.REST.Service
{
    /// <summary>
    /// Implementation of <see cref="IUpdateValuesDataService" /> for the REST client.
    /// </summary>
    internal class DataService : AbstractValueDataServiceBase
    {
        /// <inheritdoc />
        public DataService( string connectionId, IReadOnlyList<IValue>? alreadyLoadedValues = null )
        {
            if ( string.IsNullOrWhiteSpace(connectionId) )
            {
                throw new ArgumentNullException(nameof(connectionId), "Did not provide a valid connection ID.");
            }

            ConnectionId = connectionId;

            // Copy the values into the cache if they aren't already in there
            if ( alreadyLoadedValues != null && alreadyLoadedValues.Count != 0 )
            {
                for ( var i = 0; i < alreadyLoadedValues.Count; i++ )
                {
                    var value = alreadyLoadedValues[ i ];
                    if ( value == null )
                    {
                        continue;
                    }

                    ValueCache[ value.Id ] = value;
                }
            }
        }

        /// <inheritdoc />
        public override TimeSpan RequestInterval { get; set; }

        /// <inheritdoc />
        public override string ConnectionId { get; }

        /// <summary>
        /// Gets whether the service is enabled.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Notifies the observers about value updates.
        /// </summary>
        /// <param name="values">
        /// The values that were updated.
        /// </param>
        public void Notify( IReadOnlyList<IValue> values )
        {
            lock ( ValueCacheLock )
            {
                // Update the cache with the new values
                for ( var i = 0; i < values.Count; i++ )
                {
                    var value = values[ i ];
                    ValueCache[ value.Id ] = value;
                }
            }

            NotifyObservers(values);
        }

        #region Overrides

        /// <inheritdoc />
        protected override void OnEnable()
        {
            IsEnabled = true;
        }

        /// <inheritdoc />
        protected override void OnDisable()
        {
            IsEnabled = false;
        }

        /// <inheritdoc />
        protected override void OnSubscriptionsChanged( IReadOnlyList<string> oldIdsOfInterest, IReadOnlyList<string> currentIdsOfInterest )
        {
        }

        #endregion
    }
}
