/*
 * Loads a JSON schema from an embedded resource, validates UI template JSON against it, and gives
 * derived parsers typed helpers for reading entries from string-keyed dictionaries.
 * InitializeAsync must complete successfully before ValidateUiTemplateJson is used, since
 * validation reads the schema that initialization stores. Every Grab helper goes through
 * GrabValue, which applies the mandatory rule. Each helper then accepts a small set of runtime
 * types, converts them, and throws TemplateParserException for anything else. When validation
 * fails, a log message is built recursively from the error tree, with numbered line excerpts of
 * the offending JSON placed after the summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Communication.Common.Data.Text;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.Utils;
using log4net;
using NJsonSchema;
using NJsonSchema.Validation;
using NJsonSchema.Validation.FormatValidators;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Data.Shared;

internal abstract class AbstractTemplateParser : ITemplateParser
{
   /// <summary>
   /// Created once from the custom format validators given to the constructor, then reused for
   /// every validation.
   /// </summary>
   private readonly JsonSchemaValidator _Validator;
   private readonly string _UiTemplateSchemaResource;
   /// <summary>
   /// Null until InitializeAsync stores the loaded schema. ValidateUiTemplateJson reads it without
   /// a check, so initialization must come first.
   /// </summary>
   private JsonSchema? _UiTemplateSchema;
   /// <summary>
   /// Built with default settings in the constructor and made available to derived parsers.
   /// </summary>
   protected readonly JsonSerializerSettings SerializerSettings;

   protected readonly ILog Logger = Logging.Logger.Default();
   public Version Version { get; }

   protected AbstractTemplateParser(Version version, string uiTemplateSchemaResource,
      params IFormatValidator[] customValidators)
   {
      // Whitespace-only resource names are rejected as well as null or empty ones.
      if (string.IsNullOrWhiteSpace(uiTemplateSchemaResource))
      {
         throw new ArgumentException(message: "UI Template schema resource was null or empty.",
            paramName: nameof(uiTemplateSchemaResource));
      }

      Version = version ?? throw new ArgumentNullException(nameof(version));
      _UiTemplateSchemaResource = uiTemplateSchemaResource;
      _Validator = new JsonSchemaValidator(customValidators);
      SerializerSettings = new JsonSerializerSettings();
   }

   /// <summary>
   /// Reports the outcome as a bool instead of throwing. Any failure, such as a missing resource or
   /// an unparsable schema, is logged as fatal and returns false.
   /// </summary>
   public virtual async Task<bool> InitializeAsync()
   {
      try
      {
         _UiTemplateSchema = await GetJsonSchemaAsync(_UiTemplateSchemaResource).ConfigureAwait(continueOnCapturedContext: false);
         return _UiTemplateSchema is not null;
      }
      catch (Exception ex)
      {
         Logger.Fatal(message: "[AbstractTemplateParser.InitializeAsync] An error occurred.", ex);
         return false;
      }
   }

   /// <summary>
   /// Reads the schema text from a manifest resource of the executing assembly. filePath must
   /// therefore be the full manifest resource name, not a disk path.
   /// </summary>
   private static async Task<JsonSchema> GetJsonSchemaAsync(string filePath)
   {
      if (string.IsNullOrEmpty(filePath))
      {
         throw new ArgumentException(message: "File path was null or empty!");
      }

      string? schemaContent = null;
      Assembly assembly = Assembly.GetExecutingAssembly();
      Stream? stream = assembly.GetManifestResourceStream(filePath);

      try
      {
         if (stream is not null)
         {
            using var reader = new StreamReader(stream);
            schemaContent = await reader.ReadToEndAsync()
               .ConfigureAwait(continueOnCapturedContext: false);
         }

         // A missing resource leaves both the stream and the content null. Both a missing and an
         // empty resource end here in FileNotFoundException, which InitializeAsync catches.
         if (string.IsNullOrEmpty(schemaContent))
         {
            throw new FileNotFoundException(
               message: "JSON schema file not found.", filePath);
         }
         
         JsonSchema schema = await JsonSchema.FromJsonAsync(schemaContent)
            .ConfigureAwait(continueOnCapturedContext: false);

         // If the parsed schema has no Id, the top-level "$id" is read from the raw text and
         // assigned. This lets validation logs name the schema instead of printing "--".
         if (schema is not null && string.IsNullOrEmpty(schema.Id))
         {
            string? idAttr = JObject.Parse(schemaContent).SelectToken(path: "$id")?.ToString();
            if (!string.IsNullOrEmpty(value: idAttr))
            {
               schema.Id = idAttr;
            }
         }
         
         return schema!;
      }
      finally
      {
         // Runs whether reading and parsing succeeded or threw, so the resource stream is released
         // on every path.
         if (stream is not null)
         {
            await stream.DisposeAsync();
         }
      }
   }

   /// <summary>
   /// Success means the validator returned no errors; the errors are handed back so they can be
   /// logged.
   /// </summary>
   private bool Validate(JToken jsonData, JsonSchema schema,
      out ICollection<ValidationError> validationErrors)
   {
      validationErrors = _Validator.Validate(jsonData, schema);
      return validationErrors.Count == 0;
   }

   public bool ValidateUiTemplateJson(JObject uiTemplateJson)
   {
      // A null template is treated as invalid and logged rather than thrown.
      if (uiTemplateJson is null)
      {
         Logger.Error("[AbstractTemplateParser.ValidateUiTemplateJson] UI template json was null or empty.");
         return false;
      }

      bool success = Validate(uiTemplateJson, _UiTemplateSchema!, out ICollection<ValidationError> validationErrors);
      if (!success)
      {
         // The JSON is turned back into text so the log can quote the lines around each error's
         // reported line number.
         string uiTemplateJsonContent = uiTemplateJson.ToString();
         string logMessage = GetValidationErrorLogMessage(validationErrors, _UiTemplateSchema!, in uiTemplateJsonContent);
         Logger.Error(message: $"[AbstractTemplateParser.ValidateUiTemplateJson] UI template json was invalid.\n{logMessage}");
      }

      return success;
   }

   public abstract IReadOnlyDictionary<TextId, string> ToLanguageFile(string languageFileJson);

   public abstract UiStructure ParseUiStructureJson(JObject uiStructure, DateTime valuesTimestamp);

   /// <summary>
   /// The shared first step of every Grab helper. A missing key or a null value throws
   /// MandatoryValueException only when isMandatory is set. Otherwise both cases return null, so
   /// callers cannot tell them apart. The compiler fills caller with the calling member's name. The
   /// typed helpers pass their own caller through, so messages name the derived parser's method.
   /// </summary>
   protected static object? GrabValue(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      [CallerMemberName] string? caller = null)
   {
      bool doContainKey = dict.TryGetValue(key, out object? val);
      if (!doContainKey && isMandatory)
      {
         throw new MandatoryValueException(message: $"Key '{key}' not found. Caller: {caller}");
      }
      if (val is null && isMandatory)
      {
         throw new MandatoryValueException(message: $"Value for '{key}' was null. Caller: {caller}");
      }

      return val;
   }

   protected static string? GrabStringValue(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      [CallerMemberName] string? caller = null)
   {
      object? val = GrabValue(dict, key, isMandatory, caller);
      if (val is null)
      {
         return null;
      }

      // Only real strings are accepted. A number such as 5 is rejected, not turned into "5".
      if (val is string valueStr)
      {
         return valueStr;
      }

      throw new TemplateParserException(message: $"Value for '{key}' was of unexpected type." +
                                      $" Expected: 'string', Actual: '{val.GetType().Name}'. Caller: {caller}");
   }

   /// <summary>
   /// Reads a string and hands it to TextIdTokenizer.Parse. A value like "a 'b'" therefore becomes
   /// a composite of one key and one piece of constant text.
   /// </summary>
   protected static ITextId? GrabTextId(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      [CallerMemberName] string? caller = null)
   {
      object? val = GrabValue(dict, key, isMandatory, caller);
      if (val is null)
      {
         return null;
      }
      
      if (val is not string valueStr)
      {
         throw new TemplateParserException(message: $"Value for '{key}' was of unexpected type." +
                                         $" Expected: 'string', Actual: '{val.GetType().Name}'. Caller: {caller}");
      }

      ITextId? value = TextIdTokenizer.Parse(valueStr);
      if (value is null && isMandatory)
      {
         throw new MandatoryValueException(message: $"Text-ID for '{key}' (value: {valueStr}) was null. Caller: {caller}");
      }

      return value;
   }

   /// <summary>
   /// Placeholder variant. When placeholder is non-empty and placeholderValue is non-null, key
   /// tokens become PlaceholderTextId objects; otherwise the plain overload above handles the
   /// value.
   /// </summary>
   protected static ITextId? GrabTextId(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      string placeholder,
      object? placeholderValue,
      [CallerMemberName] string? caller = null)
   {
      if (string.IsNullOrEmpty(placeholder) || placeholderValue is null)
      {
         // Do not replace anything and default to the other version.
         return GrabTextId(dict, key, isMandatory, caller);
      }
      
      object? val = GrabValue(dict, key, isMandatory, caller);
      if (val is null)
      {
         return null;
      }
      if (val is not string valueStr)
      {
         throw new TemplateParserException(message: $"Value for '{key}' was of unexpected type." +
                                         $" Expected: 'string', Actual: '{val.GetType().Name}'. Caller: {caller}");
      }

      ITextId? value = TextIdTokenizer.Parse(valueStr, placeholder, placeholderValue);
      if (value is null && isMandatory)
      {
         throw new MandatoryValueException(message: $"Text-ID for '{key}' (value: {valueStr}) was null. Caller: {caller}");
      }

      return value;
   }

   /// <summary>
   /// Accepts int, long and numeric strings. A long must fit in 32 bits: 3000000000 exceeds
   /// int.MaxValue (2147483647) and throws, while 42L returns 42. Strings go through int.TryParse
   /// with the current culture, so "42" gives 42 and "4.2" throws.
   /// </summary>
   protected static int? GrabIntValue(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      [CallerMemberName] string? caller = null)
   {
      object? val = GrabValue(dict, key, isMandatory, caller);
      if (val is null)
      {
         return null;
      }

      if (val is int valueInt)
      {
         return valueInt;
      }

      if (val is long valueLong)
      {
         // The range is checked first so that an oversized value raises TemplateParserException,
         // naming the key and caller, instead of an OverflowException from Convert.
         if (valueLong is > int.MaxValue or < int.MinValue)
         {
            throw new TemplateParserException(
               $"Tried to grab int64 value for '{key}' as int32. Value was out of bounds (value: '{valueLong}'). Caller: {caller}");
         }

         return Convert.ToInt32(value: valueLong);
      }
      
      if (val is string valueStr)
      {
         if (int.TryParse(valueStr, out int parsedInt))
         {
            return parsedInt;
         }

         throw new TemplateParserException(message: $"Value for '{key}' could not be parsed to int32 (value: '{valueStr}'). Caller: {caller}");
      }

      throw new TemplateParserException(message: $"Value for '{key}' was of unexpected type." +
                                      $" Expected: 'int32/int64/string', Actual: '{val.GetType().Name}'. Caller: {caller}");
   }
   
   /// <summary>
   /// Accepts float, double, int, long and strings. A double beyond ±float.MaxValue, such as 1e39,
   /// throws; smaller doubles are rounded to the nearest float. Integers are converted with a
   /// warning, because large ones such as 16777217 cannot be held exactly in a float.
   /// </summary>
   protected static float? GrabFloatValue(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      [CallerMemberName] string? caller = null)
   {
      object? val = GrabValue(dict, key, isMandatory, caller);
      if (val is null)
      {
         return null;
      }

      if (val is float valueFloat)
      {
         return valueFloat;
      }
      if (val is double valueDouble)
      {
         // NaN fails both comparisons, so it passes through as NaN.
         if (valueDouble is > float.MaxValue or < float.MinValue)
         {
            throw new TemplateParserException(
               $"Tried to grab double value for '{key}' as float. Value was out of bounds (value: '{valueDouble}'). Caller: {caller}");
         }
         return Convert.ToSingle(value: valueDouble);
      }
      if (val is int valueInt)
      {
         Logging.Logger.Default().Warn($"[{nameof(AbstractTemplateParser)}.{nameof(GrabFloatValue)}] Grabbed int32 value for '{key}' as float. Caller: {caller}");
         return Convert.ToSingle(value: valueInt);
      }
      if (val is long valueLong)
      {
         Logging.Logger.Default().Warn($"[{nameof(AbstractTemplateParser)}.{nameof(GrabFloatValue)}] Grabbed int64 value for '{key}' as float. Caller: {caller}");
         return Convert.ToSingle(value: valueLong);
      }

      if (val is string valueStr)
      {
         // Parsing uses the invariant culture, so "1.5" reads as 1.5 under any locale and "1,5"
         // fails.
         if (float.TryParse(valueStr, style: NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedFloat))
         {
            return parsedFloat;
         }

         throw new TemplateParserException(message: $"Value for '{key}' could not be parsed to float (value: '{valueStr}'). Caller: {caller}");
      }

      throw new TemplateParserException(message: $"Value for '{key}' was of unexpected type." +
                                      $" Expected: 'float/int32/int64/string', Actual: '{val.GetType().Name}'. Caller: {caller}");
   }
   
   /// <summary>
   /// Accepts bool, the integers 0 and 1 (as int or long), and strings; any other integer, such as
   /// 2, throws. Strings go to ConvertTo.Boolean, and a null result from it throws.
   /// </summary>
   protected static bool? GrabBoolValue(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      [CallerMemberName] string? caller = null)
   {
      object? val = GrabValue(dict, key, isMandatory, caller);
      if (val is null)
      {
         return null;
      }

      if (val is bool valueBool)
      {
         return valueBool;
      }
      if (val is int valueInt)
      {
         if (valueInt is not (0 or 1))
         {
            throw new TemplateParserException(
               $"Value for '{key}' could not be parsed to bool (value: '{valueInt}'). Caller: {caller}");
         }

         return valueInt is 1;
      }
      if (val is long valueLong)
      {
         if (valueLong is not (0 or 1))
         {
            throw new TemplateParserException(
               $"Value for '{key}' could not be parsed to bool (value: '{valueLong}'). Caller: {caller}");
         }

         return valueLong is 1;
      }

      if (val is string valueStr)
      {
         bool? value = ConvertTo.Boolean(valueStr);
         if (value is null)
         {
            throw new TemplateParserException(message: $"Value for '{key}' could not be parsed to bool (value: '{valueStr}'). Caller: {caller}");
         }
         
         return value;
      }

      throw new TemplateParserException(message: $"Value for '{key}' was of unexpected type." +
                                      $" Expected: 'bool/int32/int64/string', Actual: '{val.GetType().Name}'. Caller: {caller}");
   }
   
   
   /// <summary>
   /// An int[] is returned as the same instance. A JArray is converted with ToObject, and any
   /// conversion failure is wrapped with the original error as the inner exception. Other
   /// collections, such as a List&lt;int&gt;, are rejected.
   /// </summary>
   protected static int[]? GrabIntArrayValue(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      [CallerMemberName] string? caller = null)
   {
      object? val = GrabValue(dict, key, isMandatory, caller);
      if (val is null)
      {
         return null;
      }

      if (val is int[] valueIntArray)
      {
         return valueIntArray;
      }

      if (val is JArray valueJArray)
      {
         try
         {
            return valueJArray.ToObject<int[]>();
         }
         catch (Exception ex)
         {
            throw new TemplateParserException(message: $"JArray for '{key}' could not be converted to int[]. Caller: {caller}", ex);
         }
      }

      throw new TemplateParserException(message: $"Value for '{key}' was of unexpected type." +
                                      $" Expected: 'int[], JArray', Actual: '{val.GetType().Name}'. Caller: {caller}");
   }
   
   
   /// <summary>
   /// A DateTime is returned unchanged, keeping its Kind. A DateTimeOffset becomes its UTC
   /// DateTime. A string is parsed with DateTime.TryParse under the current culture.
   /// </summary>
   protected static DateTime? GrabDateTimeValue(
      IDictionary<string, object?> dict,
      string key,
      bool isMandatory,
      [CallerMemberName] string? caller = null)
   {
      object? val = GrabValue(dict, key, isMandatory, caller);
      if (val is null)
      {
         return null;
      }

      if (val is DateTime valueDateTime)
      {
         return valueDateTime;
      }
      if (val is DateTimeOffset valueDateTimeOffset)
      {
         return valueDateTimeOffset.UtcDateTime;
      }
      if (val is string valueStr)
      {
         if (!DateTime.TryParse(valueStr, out DateTime parsedDateTime))
         {
            throw new TemplateParserException(message: $"Value for '{key}' could not be parsed to DateTime (value: '{valueStr}'). Caller: {caller}");
         }

         return parsedDateTime;
      }

      throw new TemplateParserException(message: $"Value for '{key}' was of unexpected type." +
                                      $" Expected: 'DateTime/DateTimeOffset/string', Actual: '{val.GetType().Name}'. Caller: {caller}");
   }
   
   /// <summary>
   /// The layout is a header with the schema Id (or "--") and the error count, then a tree of
   /// errors. Top-level errors are numbered "1. ", "2. " and nested ones start with "- ". All
   /// collected JSON excerpts follow after a blank line.
   /// </summary>
   private static string GetValidationErrorLogMessage(ICollection<ValidationError> validationErrors, JsonSchema schema, in string? jsonData = null)
   {
      var summaryBuffer = new StringBuilder();
      summaryBuffer.Append(value: "JSON validation failed. Schema ID: ");
      summaryBuffer.AppendLine(schema?.Id ?? "--");
      summaryBuffer.Append(validationErrors.Count);
      summaryBuffer.AppendLine(value: " validation errors:");
      summaryBuffer.AppendLine();

      var jsonDetailsBuffer = new StringBuilder();
      
      int i = 1;
      foreach (ValidationError validationError in validationErrors)
      {
         GetValidationErrorLogMessageRecursive(validationError, jsonData, summaryBuffer, jsonDetailsBuffer, depth: 0, $"{i}. ");
         i++;
      }
      summaryBuffer.AppendLine();
      summaryBuffer.AppendLine(jsonDetailsBuffer.ToString());
      
      return summaryBuffer.ToString();
   }

   private static void GetValidationErrorLogMessageRecursive(ValidationError validationError, in string? jsonData,
      StringBuilder buffer, StringBuilder jsonDetailsBuffer, int depth, string? prefix = null)
   {
      // Each depth level indents by two spaces, and Kind is left-aligned in 32 characters so the
      // paths line up in one column.
      string indent = new(' ', depth * 2);
      buffer.Append(indent);
      buffer.Append(prefix ?? "- ");
      buffer.AppendFormat(CultureInfo.InvariantCulture, "{0,-32}", validationError.Kind);
      buffer.Append(value: ": ");
      buffer.Append(validationError.Path);

      if (validationError.HasLineInfo)
      {
         buffer.Append(value: " (line ");
         buffer.Append(validationError.LineNumber);
         buffer.Append(value: ", pos ");
         buffer.Append(validationError.LinePosition);
         buffer.AppendLine(value: ")");

         // Only top-level errors open an excerpt section, titled with their number. Nested errors
         // that have line info add their excerpts beneath it.
         if (depth == 0)
         {
            jsonDetailsBuffer.AppendLine(value: "------------------------------------------------");
            jsonDetailsBuffer.Append(value: "Excerpt for error ").AppendLine(prefix);
         }

         // A child-schema error quotes no lines itself; its nested errors are visited below and
         // quote their own.
         if (validationError is not ChildSchemaValidationError)
         {
            // Quotes two lines before and two lines after the reported line.
            string? jsonDataSubset = GetJsonDataSubset(jsonData, validationError.LineNumber, 2, 2);
            if (!string.IsNullOrEmpty(jsonDataSubset))
            {
               jsonDetailsBuffer.AppendLine();
               jsonDetailsBuffer.AppendLine(value: "    ...");
               jsonDetailsBuffer.Append(jsonDataSubset);
               jsonDetailsBuffer.AppendLine(value: "    ...");
            }
         }
      }
      else
      {
         buffer.AppendLine();
      }

      if (validationError is ChildSchemaValidationError childError)
      {
         // The errors of every child schema are visited depth-first, one level deeper and without
         // numbering.
         foreach ((JsonSchema? childSchema, ICollection<ValidationError>? childErrors) in childError.Errors)
         {
            foreach (ValidationError? childErr in childErrors)
            {
               GetValidationErrorLogMessageRecursive(childErr, jsonData, buffer, jsonDetailsBuffer,
                  depth + 1, prefix: null);
            }
         }
      }
   }

   private static string? GetJsonDataSubset(in string? jsonData, int errorLineNumber, int prependExtraLines, int appendExtraLines)
   {
      if (string.IsNullOrEmpty(jsonData))
      {
         return null;
      }
      
      using var reader = new StringReader(jsonData);
      int firstExcerptLine = errorLineNumber - prependExtraLines;
      int lastExcerptLine = errorLineNumber + appendExtraLines;

      int lineIndex = 0;
      var buffer = new StringBuilder();

      bool doContinue;
      do
      {
         lineIndex++;
         string? line = reader.ReadLine();

         if (lineIndex >= firstExcerptLine && lineIndex <= lastExcerptLine)
         {
            buffer.Append(lineIndex == errorLineNumber ? "--> " : "    ");
            buffer.Append(lineIndex);
            buffer.Append(value: ": ");
            buffer.AppendLine(line ?? string.Empty);
         }

         // Stops at the end of the text or once the last window line is written, so the rest of
         // the text is never read.
         doContinue = line is not null && lineIndex < lastExcerptLine;
      } while (doContinue);

      return buffer.ToString();
   }

}
