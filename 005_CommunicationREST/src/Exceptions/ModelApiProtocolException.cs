/*
 * An exception type with no members of its own. Its four constructors pass the message, inner
 * exception or serialization data straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
   public class ModelApiProtocolException : Exception
   {
      public ModelApiProtocolException()
      {
      }

      public ModelApiProtocolException(string message) : base(message)
      {
      }

      public ModelApiProtocolException(string message, Exception innerException) : base(message, innerException)
      {
      }

      protected ModelApiProtocolException(SerializationInfo info, StreamingContext context) : base(info, context)
      {
      }
   }
}
