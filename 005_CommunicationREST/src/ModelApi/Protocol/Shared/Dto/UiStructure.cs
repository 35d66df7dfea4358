/*
 * Immutable carrier for a facility's UI description: its ordinary components, its hardware
 * components and the initial values. The constructor stores the given list references without
 * copying or null checks, so a mutable list passed in stays shared with the caller.
 */
namespace Communication.REST.ModelApi.Protocol.Shared.Dto
{
    using Common.Api.Requests.Components;
    using Common.Values;
    using System.Collections.Generic;

    public class UiStructure
    {
        public IReadOnlyList<Component> Components { get; }

        public IReadOnlyList<Component> HardwareComponents { get; }

        public IReadOnlyList<IValue> InitialValues { get; }

        public string FacilityId { get; }

        public UiStructure(string facilityId, IReadOnlyList<Component> components, IReadOnlyList<Component> hardwareComponents, IReadOnlyList<IValue> initialValues)
        {
            FacilityId = facilityId;
            Components = components;
            HardwareComponents = hardwareComponents;
            InitialValues = initialValues;
        }
    }
}
