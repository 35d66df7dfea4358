using System.Collections.Generic;
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    /// <summary>
    /// Root of a UI template: the facility's components with their value metadata and menus, the
    /// values themselves and, optionally, the same pair for the hardware.
    /// </summary>
    internal class Twin_Visu
    {
        [JsonProperty("FacilityConfiguration", Required = Required.Always)]
        public FacilityConfiguration FacilityConfiguration { get; set; }

        [JsonProperty("FacilityValues", Required = Required.Always)]
        public FacilityValues FacilityValues { get; set; }

        [JsonProperty("FacilityHardwareConfiguration", NullValueHandling = NullValueHandling.Ignore)]
        public FacilityConfiguration FacilityHardwareConfiguration { get; set; }

        [JsonProperty("FacilityHardwareValues", NullValueHandling = NullValueHandling.Ignore)]
        public FacilityValues FacilityHardwareValues { get; set; }
    }

    internal class FacilityValues
    {
        [JsonProperty("Values", Required = Required.Always)]
        public ICollection<ValueItem> Values { get; set; } = new List<ValueItem>();
    }

    /// <summary>
    /// One value; its fields other than the type depend on the type and stay in
    /// <see cref="AdditionalProperties"/>.
    /// </summary>
    internal class ValueItem
    {
        [JsonProperty("Type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// How a component shows one value: category and permissions, the rest (id, name, text ids,
    /// limits, unit) in <see cref="AdditionalProperties"/>.
    /// </summary>
    internal class ValueMetadata
    {
        [JsonProperty("Type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty("ValueCategory", Required = Required.Always)]
        public ValueCategory ValueCategory { get; set; }

        [JsonProperty("ReadPermission", Required = Required.Always)]
        public ReadPermission ReadPermission { get; set; }

        [JsonProperty("WritePermission", Required = Required.Always)]
        public WritePermission WritePermission { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// A menu; its id, text id, value references and nested menus stay in
    /// <see cref="AdditionalProperties"/>.
    /// </summary>
    internal class Submenu
    {
        [JsonProperty("Type", Required = Required.Always)]
        public SubmenuType Type { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// A menu entry pointing at a value by its id.
    /// </summary>
    internal class ValueRefMenu
    {
        [JsonProperty("ValueRef", Required = Required.Always)]
        public string ValueRef { get; set; }
    }

    /// <summary>
    /// A configuration entry of a component.
    /// </summary>
    internal class Configuration
    {
        [JsonProperty("Type", Required = Required.Always)]
        public ConfigurationType Type { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// A weekly schedule as read from a time schedule value.
    /// </summary>
    internal class TimeSchedule
    {
        [JsonProperty("TimeFrames", Required = Required.Always)]
        public ICollection<TimeFrame> TimeFrames { get; set; } = new List<TimeFrame>();
    }

    internal class TimeFrame
    {
        [JsonProperty("StartTime", Required = Required.Always)]
        public PointOfTime StartTime { get; set; }

        [JsonProperty("StopTime", Required = Required.Always)]
        public PointOfTime StopTime { get; set; }
    }

    /// <summary>
    /// A weekday (0 = Sunday) with hour and minute.
    /// </summary>
    internal class PointOfTime
    {
        [JsonProperty("WDay", Required = Required.Always)]
        public int WDay { get; set; }

        [JsonProperty("Hour", Required = Required.Always)]
        public int Hour { get; set; }

        [JsonProperty("Min", Required = Required.Always)]
        public int Min { get; set; }
    }
}

namespace Communication.REST.ModelApi.Data.v0_2_5.Generated.V2
{
    /// <summary>
    /// A weekly schedule as a model, in the form that is written to the device.
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class TimeSchedule : BaseModel
    {
        [JsonProperty(nameof(TimeFrames))]
        public List<TimeFrame> TimeFrames { get; set; }
    }

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class TimeFrame : BaseModel
    {
        [JsonProperty(nameof(StartTime))]
        public PointOfTime StartTime { get; set; }

        [JsonProperty(nameof(StopTime))]
        public PointOfTime StopTime { get; set; }
    }

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class PointOfTime : BaseModel
    {
        [JsonProperty(nameof(WDay))]
        public Weekdays WDay { get; set; }

        [JsonProperty(nameof(Hour))]
        public int Hour { get; set; }

        [JsonProperty(nameof(Min))]
        public int Min { get; set; }
    }
}
