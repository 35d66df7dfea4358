using System;
using System.Threading.Tasks;

namespace Communication.REST.ModelApi.Data.Shared
{
    /// <summary>
    /// Provides template parsers for specific versions.
    /// </summary>
    interface ITemplateParserFactory
    {
        /// <summary>
        /// Retrieves the template parser for the given version.
        /// </summary>
        /// <param name="version">The version to retrieve the template parser for.</param>
        /// <returns>The requested template parser.</returns>
        Task<ITemplateParser> GetTemplateParserAsync(Version version);
    }
}
