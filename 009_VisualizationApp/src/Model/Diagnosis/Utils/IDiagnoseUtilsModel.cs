using System;

namespace Visualization.App.Model.Diagnosis.Utils
{
    /// <summary>
    /// Starts the external tools that reach a controller: browser, FTP client and VNC viewer.
    /// </summary>
    public interface IDiagnoseUtilsModel
    {
        void StartDefaultBrowser(Uri webInterface);

        void StartFTPClient(string pathToFilezilla, string targetFtpServer, string localPath = null);

        void StartVNCViewer(string pathToVnc, string host);
    }
}
