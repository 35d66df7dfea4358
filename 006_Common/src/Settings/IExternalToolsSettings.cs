/*
 * Holds the file paths of two external programs, an FTP client and a VNC viewer, each readable and
 * writable.
 */
namespace Common.Settings
{
    /// <summary>
    /// Settings related to launching external programs.
    /// </summary>
    public interface IExternalToolsSettings
    {
        string FTPClientPath { get; set; }

        string VNCViewerPath { get; set; }
    }
}
