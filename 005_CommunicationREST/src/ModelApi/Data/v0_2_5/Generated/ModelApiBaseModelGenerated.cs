using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Logging;

namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    /// <summary>
    /// Base of all model dtos, carrying the id and the type name
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class BaseModel : IBaseModel
    {
        #region Public

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual JObject ToJObject()
        {
            return JObject.FromObject(this, JSON_SERIALIZER);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IBaseModel FromJson(JObject json)
        {
            return json?.ToObject<BaseModel>(JSON_SERIALIZER);
        }

        [JsonProperty("_Id", Order = -3)]
        public String Id { get; set; }

        [JsonProperty("_Type", Order = -2)]
        public String Type => GetType().Name;

        #endregion Public

        #region Private

        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS;
        private static readonly JsonSerializer JSON_SERIALIZER;

        static BaseModel()
        {
            SERIALIZER_SETTINGS = new JsonSerializerSettings();
            SERIALIZER_SETTINGS.Converters.Add(JsonInt32Converter.Instance());
            SERIALIZER_SETTINGS.Converters.Add(JsonFloatConverter.Instance());
            SERIALIZER_SETTINGS.Formatting = Formatting.Indented;
            JSON_SERIALIZER = JsonSerializer.CreateDefault(SERIALIZER_SETTINGS);
        }

        #endregion Private
    }

    internal class BaseModelJsonConverter : JsonConverter
    {
        #region Public

        public override bool CanConvert(Type objectType)
        {
            return objectType == BASE_MODEL_TYPE;
        }

        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var json = JObject.Load(reader);
            if (!json.TryGetValue("_Type", StringComparison.Ordinal, out JToken jsonText))
            {
                throw new InvalidDataContractException("Could not find mandatory JSON property '_Type'!");
            }
            var typename = jsonText.Value<string>();
            if (typename != null && typename.StartsWith("Ui", StringComparison.Ordinal))
            {
                return new SimpleBaseModelJsonDto(json);
            }
            BaseModel baseModel;
            switch (typename)
            {
                case "File":
                    baseModel = new File();
                    break;
                case "FileInfo":
                    baseModel = new FileInfo();
                    break;
                case "Language":
                    baseModel = new Language();
                    break;
                case "UserRoleDto":
                    baseModel = new UserRoleDto();
                    break;
                case "ArrayRange":
                    baseModel = new ArrayRange();
                    break;
                case "ErrorHistory":
                    baseModel = new ErrorHistory();
                    break;
                case "ErrorHistoryEntry":
                    baseModel = new ErrorHistoryEntry();
                    break;
                case "Error":
                    baseModel = new Error();
                    break;
                case "ErrorList":
                    baseModel = new ErrorList();
                    break;
                case "ErrorKey":
                    baseModel = new ErrorKey();
                    break;
                case "ErrorKeyList":
                    baseModel = new ErrorKeyList();
                    break;
                case "UiBase":
                    baseModel = new UiBase();
                    break;
                case "TimeSchedule":
                    baseModel = new V2.TimeSchedule();
                    break;
                case "TimeFrame":
                    baseModel = new V2.TimeFrame();
                    break;
                case "PointOfTime":
                    baseModel = new V2.PointOfTime();
                    break;
                case "LicenseFileData":
                    baseModel = new LicenseFileData();
                    break;
                default:
                    Logger.Default().Fatal($"Unexpected '_Type' property value '{typename}'.");
                    return null;
            }
            serializer.Populate(json.CreateReader(), baseModel);
            return baseModel;
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Writing is not supported by this converter.");
        }

        #endregion Public

        #region Private

        private static readonly Type BASE_MODEL_TYPE = typeof(BaseModel);

        #endregion Private
    }

    /// <summary>
    /// Dto that contains no more information than the JSON got with it. Used for unknown UI value types.
    /// </summary>
    internal class SimpleBaseModelJsonDto : BaseModel
    {
        public SimpleBaseModelJsonDto(JObject json)
        {
            Json = json;
        }

        public JObject Json { get; }

        public override JObject ToJObject()
        {
            return Json;
        }

        public String ToJson()
        {
            return Json.ToString();
        }
    }

    /// <summary>
    /// Language dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class Language : BaseModel
    {
        [JsonProperty(nameof(LanguageCode))]
        public LanguageTypeUI LanguageCode { get; set; }
    }

    /// <summary>
    /// File info dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class FileInfo : BaseModel
    {
        [JsonProperty(nameof(FileName))]
        public String FileName { get; set; }

        [JsonProperty(nameof(AbsoluteFilePath))]
        public String AbsoluteFilePath { get; set; }

        [JsonProperty(nameof(RelativeFilePath))]
        public String RelativeFilePath { get; set; }

        [JsonProperty(nameof(FileSuffix))]
        public String FileSuffix { get; set; }

        [JsonProperty(nameof(FileSize))]
        public UInt32 FileSize { get; set; }
    }

    /// <summary>
    /// File dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class File : BaseModel
    {
        [JsonProperty(nameof(FileInfo))]
        public FileInfo FileInfo { get; set; }

        [JsonProperty(nameof(FileContent))]
        public String FileContent { get; set; }

        [JsonProperty(nameof(FileContentFormat))]
        public FileContentFormat FileContentFormat { get; set; }
    }

    /// <summary>
    /// User role dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UserRoleDto : BaseModel
    {
        [JsonProperty(nameof(UserRole))]
        public UserRole UserRole { get; set; }
    }

    /// <summary>
    /// Array range dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ArrayRange : BaseModel
    {
        [JsonProperty(nameof(Begin))]
        public UInt32 Begin { get; set; }

        [JsonProperty(nameof(End))]
        public UInt32 End { get; set; }
    }

    /// <summary>
    /// Error history dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorHistory : BaseModel
    {
        [JsonProperty(nameof(ErrorHistorySize))]
        public UInt32 ErrorHistorySize { get; set; }

        [JsonProperty(nameof(ErrorHistoryEntries))]
        public List<ErrorHistoryEntry> ErrorHistoryEntries { get; set; }
    }

    /// <summary>
    /// Error history entry dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorHistoryEntry : BaseModel
    {
        [JsonProperty(nameof(TimeStamp))]
        public UInt64 TimeStamp { get; set; }

        [JsonProperty(nameof(ErrorEvent))]
        public ErrorEvent ErrorEvent { get; set; }

        [JsonProperty(nameof(Error))]
        public Error Error { get; set; }
    }

    /// <summary>
    /// Error list dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorList : BaseModel
    {
        [JsonProperty(nameof(Errors))]
        public ICollection<Error> Errors { get; set; }
    }

    /// <summary>
    /// Error dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class Error : BaseModel
    {
        [JsonProperty(nameof(ErrorKey))]
        public ErrorKey ErrorKey { get; set; }

        [JsonProperty(nameof(IsSolved))]
        public bool IsSolved { get; set; }

        [JsonProperty(nameof(IsAcknowledged))]
        public bool IsAcknowledged { get; set; }

        [JsonProperty(nameof(ErrorSeverity))]
        public ErrorSeverity ErrorSeverity { get; set; }

        [JsonProperty(nameof(TimeStamp))]
        public UInt64 TimeStamp { get; set; }

        [JsonProperty(nameof(ErrorDescription))]
        public String ErrorDescription { get; set; }
    }

    /// <summary>
    /// Error key list dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorKeyList : BaseModel
    {
        [JsonProperty(nameof(ErrorKeys))]
        public ICollection<ErrorKey> ErrorKeys { get; set; }
    }

    /// <summary>
    /// Error key dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorKey : BaseModel
    {
        [JsonProperty(nameof(ErrorOrigin))]
        public String ErrorOrigin { get; set; }

        [JsonProperty(nameof(ErrorGroup))]
        public ErrorGroup ErrorGroup { get; set; }

        [JsonProperty(nameof(ErrorId))]
        public Int32 ErrorId { get; set; }
    }

    /// <summary>
    /// Ui base type value dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UiBase : BaseModel
    {
        [JsonProperty(nameof(Type))]
        public new String Type { get; set; }
    }

    /// <summary>
    /// Ui value value dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UiValue : UiBase
    {
        [JsonProperty(nameof(Editable))]
        public bool Editable { get; set; }
    }

    /// <summary>
    /// Ui time schedule value dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UiTimeScheduleValue : UiValue
    {
        [JsonProperty(nameof(Value))]
        public V2.TimeSchedule Value { get; set; }
    }

    /// <summary>
    /// License details dto with basic C# mapping omitting custom enum converter
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class LicenseFileData : BaseModel
    {
        [JsonProperty(nameof(LicenseRole), Required = Required.Always)]
        public UserRole LicenseRole { get; set; }

        [JsonProperty(nameof(IsValid), Required = Required.Always)]
        public bool IsValid { get; set; }

        [JsonProperty(nameof(InvalidReason), Required = Required.Always)]
        public LicenseInvalidReason InvalidReason { get; set; }

        [JsonProperty(nameof(UserFullName), Required = Required.Always)]
        public String UserFullName { get; set; }

        [JsonProperty(nameof(UserOccupation), Required = Required.Always)]
        public String UserOccupation { get; set; }

        [JsonProperty(nameof(UserId), Required = Required.Always)]
        public String UserId { get; set; }

        [JsonProperty(nameof(UserCompany), Required = Required.Always)]
        public String UserCompany { get; set; }

        [JsonProperty(nameof(IssueDate), Required = Required.Always)]
        public String IssueDate { get; set; }

        [JsonProperty(nameof(ExpiryDate), Required = Required.Always)]
        public String ExpiryDate { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class FacilityConfiguration
    {
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [Newtonsoft.Json.JsonProperty("ProtocolVersion", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ProtocolVersion { get; set; }

        [Newtonsoft.Json.JsonProperty("ProductFamily", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ProductFamily { get; set; }

        [Newtonsoft.Json.JsonProperty("Components", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<Component> Components { get; set; } = new System.Collections.ObjectModel.Collection<Component>();

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static FacilityConfiguration FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<FacilityConfiguration>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Component
    {
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string _Id { get; set; }

        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [Newtonsoft.Json.JsonProperty("Type", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty("ComponentIndex", Required = Newtonsoft.Json.Required.Always)]
        public int ComponentIndex { get; set; }

        [Newtonsoft.Json.JsonProperty("Configurations", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<Configuration> Configurations { get; set; }

        [Newtonsoft.Json.JsonProperty("ValuesMetadata", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<ValueMetadata> ValuesMetadata { get; set; }

        [Newtonsoft.Json.JsonProperty("ComponentMenu", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Submenu ComponentMenu { get; set; }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static Component FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Component>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class RelationValue
    {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();

        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string _Id { get; set; }

        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [Newtonsoft.Json.JsonProperty("ComponentRef", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ComponentRef { get; set; }

        [Newtonsoft.Json.JsonProperty("Type", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public object Type { get; set; }

        [Newtonsoft.Json.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties; }
            set { _additionalProperties = value; }
        }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static RelationValue FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<RelationValue>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class PossibleValue
    {
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [Newtonsoft.Json.JsonProperty("Value", Required = Newtonsoft.Json.Required.Always)]
        public int Value { get; set; }

        [Newtonsoft.Json.JsonProperty("TextId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string TextId { get; set; }

        [Newtonsoft.Json.JsonProperty("WritePermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PossibleValueWritePermission WritePermission { get; set; }

        [Newtonsoft.Json.JsonProperty("IconId", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string IconId { get; set; }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static PossibleValue FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PossibleValue>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
