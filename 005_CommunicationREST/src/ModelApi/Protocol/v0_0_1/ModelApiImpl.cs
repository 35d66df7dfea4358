using System;
using System.Runtime.CompilerServices;
using Common;
using Common.Util;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v0_0_1.Json;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def;
using Communication.Common;
using Logging;

namespace Communication.REST.ModelApi.Protocol.v0_0_1
{
    /// <summary>
    /// An internal implementation of the model-API to be used by the main implementation. This structure should be
    /// able to adapt to changes of the model-API specification in order to support different kinds of hardware revisions.
    /// For example, if a new device has been introduced which supports a slightly different specification, then a new
    /// implementation of this interface could be created. Another thing to manage is the protocol, wherein the messages
    /// are created and consumed.
    /// </summary>
    internal class ModelApiImpl : AbstractModelApi
    {
        /// <summary>
        /// These three values form the protocol version 0.0.1 that this implementation reports to
        /// the base class.
        /// </summary>
        private const int VERSION_MAJOR = 0;
        private const int VERSION_MINOR = 0;
        private const int VERSION_BUILD = 1;

        /// <summary>
        /// Supplies the version together with the builder, interpreter, serializer and deserializer
        /// for this protocol version; the base class uses them as one set.
        /// </summary>
        public ModelApiImpl()
            : base(
                new Version(VERSION_MAJOR, VERSION_MINOR, VERSION_BUILD),
                new MessageBuilder(),
                new MessageInterpreter(),
                new MessageSerializer(),
                new MessageDeserializer()) { }
    }
}
