/*
 * Loads a system schema from a file, optionally backing up on exception and saving a migrated
 * copy.
 */
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.IO
{
    internal interface ISystemSchemaDeserializer
    {
        Task<(ImportResult result, ISystemSchema schema)> DeserializeSchemaAsync(
            string        filePath,
            bool          doCreateBackupOnException,
            bool          doSaveMigratedFile);
    }
}
