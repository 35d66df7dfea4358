namespace Visualization.App.Model.Common.ImportExport.Checksum
{
    public enum ChecksumState
    {
        /// <summary>No checksum was found or checked.</summary>
        Unverified,
        Valid,
        Invalid
    }
}
