/*
 * Shared constants: the region name used to build the checksum block's header and footer, and the
 * hash algorithm.
 */
using System.Security.Cryptography;
using Common;

namespace Visualization.App.Model.Common.ImportExport.Checksum
{
    static class ChecksummingDefinitions
    {
        public const string CHECKSUM_REGION_NAME = "CHECKSUM";
        public static HashAlgorithmName HashAlgorithmName => HashAlgorithmName.SHA256;
    }
}
