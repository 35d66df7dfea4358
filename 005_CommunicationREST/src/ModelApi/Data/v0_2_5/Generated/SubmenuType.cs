using System.CodeDom.Compiler;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [Newtonsoft.Json.JsonConverter(typeof(SafeStringEnumConverter), SubmenuType.INVALID)]
    enum SubmenuType
    {
        [System.Runtime.Serialization.EnumMember(Value = @"BasicMenu")]
        BasicMenu = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"ComponentMenu")]
        ComponentMenu = 1,

        INVALID = int.MaxValue,
    }
}
