using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.ProtocolMetaData
{
    /// <summary>
    /// The data a protocol (export file header) needs about the plant and its customer, kept per
    /// connection while it is open.
    /// </summary>
    internal class ProtocolMetaDataModel : AbstractMultiSourceModel, IProtocolMetaDataModel
    {
        private readonly ConcurrentDictionary<string, IProtocolMetaData> _MetaData = new ConcurrentDictionary<string, IProtocolMetaData>();

        /// <summary>
        /// A connection without saved data gets a set holding only the boiler and manufacturer
        /// numbers the connection knows (not set stays 0), which the caller fills in place.
        /// </summary>
        public IProtocolMetaData GetMetaData(string connectionId)
        {
            return _MetaData.GetOrAdd(connectionId, id =>
            {
                var info = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(id)?.ConnectionInfo;
                return new ProtocolMetaData { BoilerId = Math.Max(info?.BoilerId ?? 0, 0), ManufacturerId = Math.Max(info?.ManufacturerId ?? 0, 0) };
            });
        }

        public void UpdateMetaData(string connectionId, IProtocolMetaData metaData)
        {
            _MetaData[connectionId] = metaData;
        }

        protected override Task<bool> OnSourceAddedInternalAsync(AbstractDataSourceInfo sourceInfo) => Task.FromResult(true);

        protected override Task<bool> OnSourceRemoveInternalAsync(AbstractDataSourceInfo sourceInfo)
        {
            _MetaData.TryRemove(sourceInfo.SourceId, out _);
            return Task.FromResult(true);
        }

        protected override Task<bool> OnSourceRemoveRequestedAsync(AbstractDataSourceInfo sourceInfo) => Task.FromResult(true);

        private sealed class ProtocolMetaData : IProtocolMetaData
        {
            public long? OrderId { get; set; }
            public long? CustomerId { get; set; }
            public long BoilerId { get; set; }
            public long ManufacturerId { get; set; }
            public FuelType? FuelType { get; set; }
            public int WaterContent { get; set; }
            public string ServiceTechnician { get; set; }
            public string CustomerFirstName { get; set; }
            public string CustomerLastName { get; set; }
            public string CustomerStreet { get; set; }
            public string CustomerZipCode { get; set; }
            public string CustomerCity { get; set; }
            public string CustomerCountry { get; set; }

            public object Clone() => MemberwiseClone();
        }
    }
}
