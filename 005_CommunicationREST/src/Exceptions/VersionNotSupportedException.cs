/*
 * A NotSupportedException that carries the accepted minimum and maximum versions together with the
 * requested version. A handler can therefore report both the offending version and the allowed
 * range. Every constructor sets all three properties. Because they are get-only, they cannot
 * change after construction.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
   /// <summary>
   /// An exception that describes version mismatches.
   /// </summary>
   public class VersionNotSupportedException : NotSupportedException
   {
      /// <summary>
      /// Min. version defined by the system.
      /// </summary>
      public Version MinVersion { get; }
      
      /// <summary>
      /// Max. version defined by the system.
      /// </summary>
      public Version MaxVersion { get; }
      
      /// <summary>
      /// The offending version requested by the system.
      /// </summary>
      public Version RequestedVersion { get; }

      public VersionNotSupportedException(Version minVersion, Version maxVersion, Version requestedVersion)
      {
         MinVersion = minVersion;
         MaxVersion = maxVersion;
         RequestedVersion = requestedVersion;
      }

      /// <summary>
      /// The three versions come from the explicit parameters here, not from the serialization
      /// info.
      /// </summary>
      protected VersionNotSupportedException(SerializationInfo info, StreamingContext context,
         Version minVersion, Version maxVersion, Version requestedVersion) : base(info, context)
      {
         MinVersion = minVersion;
         MaxVersion = maxVersion;
         RequestedVersion = requestedVersion;
      }

      public VersionNotSupportedException(string message, Version minVersion, Version maxVersion, Version requestedVersion) : base(message)
      {
         MinVersion = minVersion;
         MaxVersion = maxVersion;
         RequestedVersion = requestedVersion;
      }

      public VersionNotSupportedException(string message, Exception innerException,
         Version minVersion, Version maxVersion, Version requestedVersion) : base(message, innerException)
      {
         MinVersion = minVersion;
         MaxVersion = maxVersion;
         RequestedVersion = requestedVersion;
      }
   }
}
