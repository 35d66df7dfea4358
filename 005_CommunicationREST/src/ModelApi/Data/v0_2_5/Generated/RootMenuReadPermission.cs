using System.CodeDom.Compiler;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverter(typeof(SafeStringEnumConverter), RootMenuReadPermission.INVALID)]
    enum RootMenuReadPermission
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Customer")]
        Customer = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Service")]
        Service = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Expert")]
        Expert = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Developer")]
        Developer = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"None")]
        None = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"")]
        Empty = 5,

        INVALID = int.MaxValue,
    }
}
