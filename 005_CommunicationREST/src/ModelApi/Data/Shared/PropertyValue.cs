/*
 * An immutable record pairing an object ID and a property name with an untyped value. The
 * constructor throws ArgumentNullException when either string is null, while the value itself may
 * be null.
 */
using System;

namespace Communication.REST.ModelApi.Data.Shared;

internal readonly struct PropertyValue
{
   public string ObjectId { get; }
   public string PropertyName { get; }
   public object? Value { get; }

   /// <summary>
   /// Values of the "OperationMode" property of manual values.
   /// </summary>
   public enum ModeId
   {
      Normal = 0,
      Manual = 1
   }

   public PropertyValue(string objectId, string propertyName, object? value)
   {
      ObjectId = objectId ?? throw new ArgumentNullException(nameof(objectId));
      PropertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
      Value = value;
   }
}
