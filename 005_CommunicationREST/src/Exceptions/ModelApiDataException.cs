/*
 * Thrown when a model has an unexpected type, as in the converter utility. The settable Json
 * property can carry payload text and stays null unless assigned.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
    public class ModelApiDataException : Exception
    {
        public string? Json { get; set; } = null!;

        public ModelApiDataException()
        {
        }

        public ModelApiDataException(string? message) : base(message)
        {
        }

        public ModelApiDataException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        protected ModelApiDataException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
