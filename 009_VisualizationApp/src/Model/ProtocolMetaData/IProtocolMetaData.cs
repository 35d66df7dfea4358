/*
 * Protocol metadata for a boiler connection: ids, fuel, water content, technician and customer
 * address. The model reads and replaces it per connection id, and the data is ICloneable.
 */
using System;
using Visualization.App.Model.Common.DataSources;

namespace Visualization.App.Model.ProtocolMetaData
{
    internal enum FuelType
    {
        Pellets6,
        PelletsGreater6,
        WoodChipsG30,
        WoodChipsG50,
        WoodChipsG100,
        Firewood,
        Sawdust,
        Miscanthus,
        Various
    }

    internal interface IProtocolMetaData : ICloneable
    {
        /// <summary>
        /// Order and customer ids may be null, while boiler and manufacturer ids are plain longs
        /// that default to zero.
        /// </summary>
        long? OrderId { get; set; }
        long? CustomerId { get; set; }
        long BoilerId { get; set; }
        long ManufacturerId { get; set; }
        /// <summary>
        /// Nullable, so an unset fuel type stays distinct from Various.
        /// </summary>
        FuelType? FuelType { get; set; }
        int WaterContent { get; set; }
        string ServiceTechnician { get; set; }
        string CustomerFirstName { get; set; }
        string CustomerLastName { get; set; }
        string CustomerStreet { get; set; }
        string CustomerZipCode { get; set; }
        string CustomerCity { get; set; }
        string CustomerCountry { get; set; }
    }

    internal interface IProtocolMetaDataModel : IAbstractMultiSourceModel
    {
        IProtocolMetaData GetMetaData(string connectionId);
        void UpdateMetaData(string connectionId, IProtocolMetaData metaData);
    }
}
