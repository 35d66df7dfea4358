using System;
using Communication.REST.Exceptions;

namespace Communication.REST.ModelApi.Data.Shared;

/// <summary>
/// Checks for null and the expected type when converting between model and DTO types.
/// </summary>
internal static class ModelApiDtoConverterUtils
{
   /// <summary>
   /// Ensures that a given base-model instance is of a desired type and that it is not null.
   /// </summary>
   /// <param name="baseModel">The base-model to check.</param>
   /// <typeparam name="T">The desired type.</typeparam>
   /// <returns>The checked base-model.</returns>
   /// <exception cref="ArgumentNullException">If <paramref name="baseModel"/> was null.</exception>
   /// <exception cref="ModelApiDataException">If the type of <paramref name="baseModel"/> was not desired type.</exception>
   public static T EnsureTypeAndNotNull<T>(IBaseModel? baseModel) where T : IBaseModel
   {
      if (baseModel is null)
      {
         throw new ArgumentNullException(nameof(baseModel));
      }
      
      if (baseModel is T correctModel)
      {
         return correctModel;
      }

      throw new ModelApiDataException(message: $"Model was of unexpected type! " +
                                              $"Expected: {typeof(T).FullName}, " +
                                              $"Actual: {baseModel.GetType().FullName}");
   }
}
