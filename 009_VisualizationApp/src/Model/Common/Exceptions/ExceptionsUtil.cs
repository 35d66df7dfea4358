/*
 * Builds a plain-text error report for one exception in four parts, each separated by dashed
 * lines. The parts are an environment header with the entry assembly version and the runtime
 * description, the stack trace, every public property read by reflection as "Name = value", and
 * finally the exception's own ToString text. Failures while reading the header or any single
 * property are swallowed, so a report string is always returned.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

#nullable enable

namespace Visualization.App.Model.Common.Exceptions
{
    /// <summary>
    /// Utility functions for exceptions
    /// </summary>
    internal static class ExceptionsUtil
    {
        /// <summary>
        /// Retrieves as many details as possilbe from the given exception. Multiple types of
        /// exceptions are supported (.net runtime exceptions but they may also be wrapped (which is
        /// the reason why they cannot simply be casted to the real type), bindings exceptions and
        /// ppms exceptions)
        /// </summary>
        public static string GetExceptionDetails(Exception exception)
        {
            // A null argument yields a fixed text instead of throwing, because callers are
            // typically already inside error handling.
            if (exception == null)
            {
                return "Empty exception!";
            }

            var builder = new StringBuilder();

            // Build environment information section.
            try
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                var assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(4);

                // If there is no entry assembly or it has no version, the null-conditional chain
                // gives null, and appending null adds nothing, so only the label is written.
                builder.Append("App Version: ");
                builder.Append(assemblyVersion);
                builder.AppendLine();

                var runtimeVersion = RuntimeInformation.FrameworkDescription;

                builder.Append("Runtime:     ");
                builder.AppendLine(runtimeVersion);
            }
            catch (Exception)
            {
                // ignored
            }

            builder.AppendLine(@"------------------- Exception Stacktrace: ------------------");
            builder.AppendLine(exception.StackTrace ?? string.Empty);
            builder.AppendLine(@"-------------------- Exception Details: --------------------");

            // Properties are taken from the runtime type, so extra properties of derived
            // exceptions (for example ExceptionName and ExceptionDetails of
            // WrappedUnhandledException) also appear in the report.
            foreach (var propertyInfo in exception.GetType().GetProperties())
            {
                try
                {
                    object? value = propertyInfo.GetValue(exception, null);
                    builder.Append(propertyInfo.Name);
                    builder.Append(" = ");
                    builder.AppendLine(value != null ? value.ToString() : string.Empty);
                }
                catch (Exception)
                {
                    // A getter that throws still leaves one empty line, but without the property
                    // name.
                    builder.AppendLine();
                }
            }

            builder.AppendLine(@"-------------------------------------------------------------");
            // ToString adds the type name, the message and the chain of inner exceptions with
            // their stack traces.
            builder.AppendLine(exception.ToString());

            return builder.ToString();
        }
    }
}
