using System;
using System.Security.Cryptography.X509Certificates;

namespace Communication.REST.Pairing
{
    /// <summary>
    /// Interface for a database object storing pairing information.
    /// </summary>
    /// <remarks>
    /// All methods might throw <see cref="PairingInfoDaoException"/>.
    /// </remarks>
    interface IPairingInfoDao : IDisposable
    {
        /// <summary>
        /// Returns false when no pairing is stored for the device; the out values are then unset.
        /// </summary>
        bool TryGetPairingInfo(string deviceId, out string apiKey, out X509Certificate2 serverCert);
        /// <summary>
        /// Replaces any stored key and certificate for the device.
        /// </summary>
        void UpdatePairingInfo(string deviceId, string apiKey, X509Certificate2 serverCert);
        void DeletePairingInfo(string deviceId);
    }
}
