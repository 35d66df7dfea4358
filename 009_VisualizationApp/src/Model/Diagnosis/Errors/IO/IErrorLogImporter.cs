/*
 * Parses an error log file synchronously into its entries and returns them together with the
 * import result.
 */
using System.Collections.Generic;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Diagnosis.Errors.IO
{
    internal interface IErrorLogImporter
    {
        (ImportResult importResult, IList<ErrorEntry> errorEntries) Parse(string filePath);
    }
}
