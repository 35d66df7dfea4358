using System.CodeDom.Compiler;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverter(typeof(SafeStringEnumConverter), FacilityErrorItemSeverity.INVALID)]
    enum FacilityErrorItemSeverity
    {
        [System.Runtime.Serialization.EnumMember(Value = @"INFO")]
        INFO = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"WARNING")]
        WARNING = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"FAULT")]
        FAULT = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"ALARM")]
        ALARM = 3,

        INVALID = int.MaxValue,
    }
}
