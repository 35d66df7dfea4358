using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Visualization.Tests.Rest
{
    public class MessageProtocolTests
    {
        internal static async Task<IModelApiProtocol> GetProtocolAsync()
        {
            var converter = (IModelApiDtoConverter)await TemplateConverterTests.GetParserAsync();
            return ModelApiProtocolFactory.GetApi(new System.Version(0, 0, 1), converter);
        }

        internal static string Reply(JObject request, int messageType, JObject payload)
        {
            return new JObject
            {
                { "_MessageType", messageType }, { "_MessageCode", request["_MessageCode"] }, { "_MessageId", "reply" },
                { "_ParticipantId", "device" }, { "_CorrelationId", request["_MessageId"] }, { "_TimeStamp", 1700000000000 },
                { "_Payload", payload }
            }.ToString();
        }

        [Fact]
        public async Task LanguageFileRequestAndReplyRoundTrip()
        {
            var protocol = await GetProtocolAsync();
            protocol.ParticipantId = "session-1";

            var request = JObject.Parse(protocol.SerializeMessage(protocol.MessageBuilder.BuildGetLanguageFileMessage(Language.English)));
            Assert.Equal("session-1", (string)request["_ParticipantId"]);
            var custom = (JObject)request["_Payload"]["_Custom"];
            Assert.Equal("Language", (string)custom["_CustomPayload"][0]["_Type"]);

            var file = new JObject
            {
                { "_Id", "f" }, { "_Type", "File" }, { "FileContentFormat", 0 },
                { "FileContent", Convert.ToBase64String(Encoding.UTF8.GetBytes("{ 'values': { 'txt_a': 'A' } }")) }
            };
            var reply = Reply(request, 7, new JObject { { "_Custom", new JObject {
                { "_CustomCode", custom["_CustomCode"] }, { "_CustomPayload", new JArray(file) }, { "_Result", new JObject { { "_ResultCode", 0 } } } } } });

            var result = protocol.MessageInterpreter.GetLanguageFile(protocol.DeserializeMessage(reply), out var texts);

            Assert.Equal(ResultCode.Success, result.ResultCode);
            Assert.Equal("A", texts[new TextId("txt_a")]);
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public async Task SetValueIsSentAsPropertyAndItsResultIsChecked(int deviceResultCode, bool isSuccess)
        {
            var protocol = await GetProtocolAsync();
            var value = new BooleanValue("v-pump", DateTime.Now, true, true);

            var message = protocol.MessageBuilder.BuildSetValueMessage(value);
            var request = JObject.Parse(protocol.SerializeMessage(message));
            var property = request["_Payload"]["_Properties"][0];
            Assert.Equal("v-pump", (string)property["_ParentId"]);
            Assert.True((bool)property["_Value"]);

            var accessorWithResult = new JObject
            {
                { "_Accessor", new JObject { { "_ParentId", property["_ParentId"] }, { "_MemberName", property["_MemberName"] } } },
                { "_Result", new JObject { { "_ResultCode", deviceResultCode } } }
            };
            var reply = Reply(request, 10, new JObject { { "_AccessorsWithResults", new JArray(accessorWithResult) } });

            var result = protocol.MessageInterpreter.VerifySetValuesResponse(protocol.DeserializeMessage(reply), message);
            Assert.Equal(isSuccess ? ResultCode.Success : ResultCode.Failure, result.ResultCode);
        }

        [Fact]
        public async Task PushedModelChangeBecomesValueUpdate()
        {
            var protocol = await GetProtocolAsync();
            var change = new JObject
            {
                { "_ChangeCode", 3 }, { "_TimeStamp", 1700000000000 },
                { "_Model", JObject.Parse("{ '_Id': 'v-temp', '_Type': 'UiValue', 'Type': 'NumberValue', 'Editable': true, 'Value': 42.5 }") }
            };
            var push = Reply(new JObject { { "_MessageCode", 5 }, { "_MessageId", null } }, 5, new JObject { { "_ModelChanges", new JArray(change) } });

            var message = Assert.IsType<ModelChangesMessage>(protocol.DeserializeMessage(push));
            var value = Assert.IsType<FloatValue>(protocol.DtoConverter.ParseValueUpdates(message.Changes).Single());

            Assert.Equal("v-temp", value.Id);
            Assert.Equal(42.5f, value.Value);
        }
    }
}
