/*
 * Holds the outcome of a Model API operation: a code fixed at construction, plus a type, a text-id
 * message and debug text that may be set later. ToString renders all four public properties as
 * JSON with Newtonsoft's default settings.
 */
namespace Communication.REST.ModelApi.Protocol.Shared.Dto
{
    using Common.Data.Text;

    internal class Result
    {
        public ResultCode ResultCode { get; }

        public ResultType ResultType { get; set; }

        public ITextId Message { get; set; }

        public string DebugMessage { get; set; }

        /// <summary>
        /// Leaves ResultType, Message and DebugMessage at their default values until they are
        /// assigned.
        /// </summary>
        public Result(ResultCode resultCode)
        {
            this.ResultCode = resultCode;
        }

        public Result(ResultCode resultCode, ResultType resultType, ITextId message, string debugMessage)
        {
            this.ResultCode = resultCode;
            this.ResultType = resultType;
            this.Message = message;
            this.DebugMessage = debugMessage;
        }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
}
