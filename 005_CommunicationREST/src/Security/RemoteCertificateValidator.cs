using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Logging;

namespace Communication.REST.Security
{
    internal sealed class RemoteCertificateValidator : IRemoteCertificateValidator
    {
        /// <inheritdoc />
        public event EventHandler? OnCertificateError;

        /// <inheritdoc />
        public bool AllowsUntrustedCertificate { get; private set; } = true;

        /// <summary>
        /// Field to lock when accessing <see cref="_TrustedCertificateHash" /> or other related fields to
        /// it.
        /// </summary>
        private readonly object _TrustedCertLock = new();

        /// <summary>
        /// The expected certificate hash.
        /// This might get updated when the user requests to pair another device (if allowed).
        /// </summary>
        private byte[]? _TrustedCertificateHash;

        /// <summary>
        /// The start of the validity period of the trusted certificate.
        /// </summary>
        private DateTime _TrustedCertValidTimeStart;

        /// <summary>
        /// The end of the validity period of the trusted certificate.
        /// </summary>
        private DateTime _TrustedCertValidTimeEnd;

        /// <summary>
        /// Changes the trusted certificate to the given one.
        /// If <paramref name="certificate" /> passed in is <c>null</c> then the validator will trust any certificate.
        /// </summary>
        /// <param name="certificate">
        /// The certificate that will be trusted.
        /// </param>
        public void SetTrustedCertificate( X509Certificate2? certificate )
        {
            var certificateHash = certificate?.GetCertHash();

            lock ( _TrustedCertLock )
            {
                _TrustedCertificateHash   = certificateHash;
                _TrustedCertValidTimeStart = certificate?.NotBefore ?? DateTime.MaxValue;
                _TrustedCertValidTimeEnd   = certificate?.NotAfter ?? DateTime.MinValue;

                AllowsUntrustedCertificate = certificateHash == null;
            }
        }

        public bool ServerCertificateValidationCallback( object                sender,
                                                         X509Certificate?      certificate,
                                                         X509Chain?            chain,
                                                         SslPolicyErrors       sslPolicyErrors )
        {
            if ( certificate == null )
            {
                OnCertificateError?.Invoke(this, EventArgs.Empty);
                return false;
            }

            byte[]?  trustedHash;
            DateTime start;
            DateTime end;

            lock ( _TrustedCertLock )
            {
                trustedHash = _TrustedCertificateHash;
                start = _TrustedCertValidTimeStart;
                end = _TrustedCertValidTimeEnd;
            }

            // If the trusted cert hash is null, we allow all certificates
            if ( trustedHash == null )
            {
                return true;
            }

            var receivedHash = certificate.GetCertHash();

            if ( ByteArrayCompare(in receivedHash, in trustedHash) )
            {
                var now = DateTime.Now;

                if ( now < start || now > end )
                {
                    Logger.Default()
                          .Fatal($"[{nameof(RemoteCertificateValidator)}] Certificate not valid! {_TrustedCertValidTimeStart:F} until {_TrustedCertValidTimeEnd:F}");
                    OnCertificateError?.Invoke(this, EventArgs.Empty);
                    return false;
                }

                return true;
            }

            Logger.Default()
                  .Fatal($"[{nameof(RemoteCertificateValidator)}] Invalid certificate hash!");
            OnCertificateError?.Invoke(this, EventArgs.Empty);
            return false;
        }

        /// <summary>
        /// Compares two byte arrays for equality.
        /// Equivalent to <see cref="Enumerable.SequenceEqual"/>,
        /// but is optimized for <see cref="byte"/> arrays.
        /// </summary>
        /// <param name="a1">The first byte array to compare.</param>
        /// <param name="a2">The second byte array to compare.</param>
        /// <returns>Whether the two given byte arrays are equal.</returns>
        private static bool ByteArrayCompare( in byte[] a1, in byte[] a2 )
        {
            if ( a1.Length != a2.Length )
            {
                return false;
            }

            for ( var i = 0; i < a1.Length; i++ )
            {
                if ( a1[ i ] != a2[ i ] )
                {
                    return false;
                }
            }

            return true;
        }
    }
}
