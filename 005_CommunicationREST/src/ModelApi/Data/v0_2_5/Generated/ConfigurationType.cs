using System.CodeDom.Compiler;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverter(typeof(SafeStringEnumConverter), ConfigurationType.INVALID)]
    enum ConfigurationType
    {
        [System.Runtime.Serialization.EnumMember(Value = @"TextValue")]
        TextValue = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"NumberValue")]
        NumberValue = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"StringValue")]
        StringValue = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"BooleanValue")]
        BooleanValue = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"RelationArrayValue")]
        RelationArrayValue = 4,

        INVALID = int.MaxValue,
    }
}
