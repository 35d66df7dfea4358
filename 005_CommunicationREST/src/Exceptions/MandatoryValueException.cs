/*
 * Signals a mandatory dictionary value that is missing or null, as thrown by the template parser's
 * Grab helpers. Every constructor only forwards to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
   public class MandatoryValueException : Exception
   {
      public MandatoryValueException()
      {
      }

      public MandatoryValueException(string message) : base(message)
      {
      }

      public MandatoryValueException(string message, Exception innerException) : base(message, innerException)
      {
      }

      protected MandatoryValueException(SerializationInfo info, StreamingContext context) : base(info, context)
      {
      }
   }
}
