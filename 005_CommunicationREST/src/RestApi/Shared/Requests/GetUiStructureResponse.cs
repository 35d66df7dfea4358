/*
 * Extends GetComponentsResponse with the full UiStructure and passes its components and hardware
 * components to the base; a null structure passes nulls to the base and leaves UiStructure null.
 */
using Communication.Common.Api.Requests.Components;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

namespace Communication.REST.RestApi.Shared.Requests
{
    internal sealed class GetUiStructureResponse : GetComponentsResponse
    {
        internal UiStructure UiStructure { get; }

        public GetUiStructureResponse(UiStructure uiStructure)
            : base(uiStructure?.Components, uiStructure?.HardwareComponents)
        {
            UiStructure = uiStructure;
        }

        public GetUiStructureResponse(StatusCode responseCode) : base(responseCode) { }
    }
}
