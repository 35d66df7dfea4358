using System.Collections.Generic;
using System.Threading.Tasks;
using Communication.Common.Data.Text;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Data.Shared
{
    /// <summary>
    /// Provides an interface to access to the template files as used by the converters.
    /// </summary>
    public interface ITemplateParser
    {
        /// <summary>
        /// Performs additional async initialization after the object was created.
        /// </summary>
        /// <remarks>
        /// Objects are not supposed to be used  until this method was called.
        /// </remarks>
        /// <returns><c>true</c> if initialization was successful.</returns>
        Task<bool> InitializeAsync();

        /// <summary>
        /// Converts language file template into the language file dictionary.
        /// </summary>
        /// <param name="languageFileJson">Language file json.</param>
        /// <returns>Resulting language file.</returns>
        IReadOnlyDictionary<TextId, string> ToLanguageFile(string languageFileJson);

        /// <summary>
        /// Validates provided user interface structure object against the appropriate templates.
        /// </summary>
        /// <param name="uiStructure">User interface structure to be validated.</param>
        /// <returns>True if the ui structure conforms to template requirements.</returns>
        bool ValidateUiTemplateJson(JObject uiStructure);

        /// <summary>
        /// Converts a json object with an user interface structure into an appropriate object representation.
        /// </summary>
        /// <param name="uiStructure">User interface structure object.</param>
        /// <param name="valuesTimestamp">Indicates availability of the values data.</param>
        /// <returns>UI model representation.</returns>
        UiStructure ParseUiStructureJson(JObject uiStructure, System.DateTime valuesTimestamp);
    }
}
