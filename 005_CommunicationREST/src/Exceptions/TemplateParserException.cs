/*
 * Thrown by the parser's Grab helpers when a value has an unexpected type, cannot be parsed, or
 * falls outside the target type's range.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
    public class TemplateParserException : Exception
    {
        public TemplateParserException()
        {
        }

        public TemplateParserException(string message) : base(message)
        {
        }

        public TemplateParserException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected TemplateParserException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
