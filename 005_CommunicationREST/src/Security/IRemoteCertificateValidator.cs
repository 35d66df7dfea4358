using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Communication.REST.Security
{
    /// <summary>
    /// Checks the certificate of the device against the one stored at pairing.
    /// </summary>
    internal interface IRemoteCertificateValidator
    {
        /// <summary>
        /// Raised whenever a certificate is refused.
        /// </summary>
        event EventHandler? OnCertificateError;

        /// <summary>
        /// True while no trusted certificate is set, so that any certificate is accepted.
        /// </summary>
        bool AllowsUntrustedCertificate { get; }

        void SetTrustedCertificate(X509Certificate2? certificate);

        /// <summary>
        /// Matches <see cref="RemoteCertificateValidationCallback"/>.
        /// </summary>
        bool ServerCertificateValidationCallback(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors);
    }
}
