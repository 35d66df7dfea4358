/*
 * Credentials that carry secrets, plus a permission change. License-file credentials hold the XML
 * in a SecureString with an encoded remote path; user credentials hold a name and a SecureString
 * password; the last class asks for a different permission while logged in. The two secret-holding
 * classes own their SecureString: Dispose releases it once, guarded by a flag, and Clone gives the
 * copy its own SecureString through Copy, so either instance can be disposed without affecting the
 * other. LicenseContent parses through FileHandling.ReadLicense on first access and caches the
 * result. If that yields null, nothing is cached and the next access parses again.
 */
using System;
using System.Security;

using Common.Licensing;

namespace Communication.Common.Api.Requests.Login
{
    /// <summary>
    /// Represents a (decrypted!) <see cref="LicenseFileContent"/> that can be handled by the API
    /// </summary>
    public abstract class LicenseCredentialsBase : LoginCredentials
    {
        /// <summary>
        /// Gets the <see cref="SecureString"/> which can be <b>parsed using</b> the XML parser of choice with no exceptions.<br />
        /// You must make sure the data is disposed of after use though.
        /// </summary>
        public virtual SecureString LicenseFileContent { get; }

        /// <summary>
        /// Gets the deserialized representation of <see cref="LicenseFileContent"/>, more specific <see cref="LicenseFileVisualization4"/>.<br />
        /// This can throw with every call if the license is of a wrong version which cannot be converted: <see cref="UnknownVersionException"/>
        /// </summary>
        public abstract LicenseFileVisualization4 LicenseContent { get; }

        /// <summary>
        /// Creates a new instance of <see cref="LicenseCredentialsBase"/> with the given type
        /// </summary>
        /// <param name="type">the type of the credentials</param>
        protected LicenseCredentialsBase(CredentialsType type) : base(type)
        {
        }
    }

    /// <summary>
    /// <see cref="LoginCredentials"/> which represents the backup form of login with a license file.<br />
    /// <b>Note: </b>This implements <see cref="IDisposable"/> which should be used. However, it is not a big deal.
    /// </summary>
    public sealed class LicenseFileCredentials : LicenseCredentialsBase, IDisposable
    {
        /// <summary>Whether this instance has been disposed or not</summary>
        private bool _IsDisposed = false;

        /// <summary>
        /// Gets the (encoded) path to the license data. This is set automatically from the source the data comes from. This is not a local path but a path inside the remote systems! 
        /// </summary>
        public string LicenseFilePath { get; }

        /// <summary>
        /// Gets the XML content of the license. Can be parsed into <see cref="LicenseFileVisualization4"/>
        /// </summary>
        public override SecureString LicenseFileContent { get; }

        /// <summary>Backing field</summary>
        private LicenseFileVisualization4 _LicenseContent = null;
        /// <summary>
        /// Gets the deserialized representation of <see cref="LicenseFileContent"/>, more specific <see cref="LicenseFileVisualization4"/>.<br />
        /// This can throw with every call if the license is of a wrong version which cannot be converted: <see cref="UnknownVersionException"/>
        /// </summary>
        public override LicenseFileVisualization4 LicenseContent => _LicenseContent ??=
            // this one internally checks for UnknownVersionException
            FileHandling.ReadLicense(LicenseFileContent)
                                    ?.Visualization4;

        /// <summary>
        /// Creates a new instance of <see cref="LicenseFileCredentials"/>
        /// </summary>
        /// <param name="licenseFile">The license file in encoded XML string format</param>
        /// <param name="licenseFilePath">The encoded path inside the API calls. This can be obtained when reading the whole license file and addressing the given property</param>
        public LicenseFileCredentials(SecureString licenseFile, string licenseFilePath)
            : base(CredentialsType.License)
        {
            // Both arguments are required; a null license or path throws ArgumentNullException
            // before the object exists.
            LicenseFileContent = licenseFile ?? throw new ArgumentNullException(nameof(licenseFile));
            // The path is checked only for null, not for emptiness.
            LicenseFilePath = licenseFilePath ?? throw new ArgumentNullException(nameof(licenseFilePath));
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // A second Dispose call returns here, so the SecureString is released only once.
            if (_IsDisposed) { return; }

            // The flag is set before disposing and nothing clears it, so the instance stays
            // disposed.
            _IsDisposed = true;
            // After this the SecureString can no longer be read. LicenseContent must already be
            // cached if it is still needed, and Clone throws because Copy fails on a disposed
            // SecureString.
            LicenseFileContent?.Dispose();
        }

        /// <inheritdoc />
        public override object Clone() => new LicenseFileCredentials(LicenseFileContent.Copy(), LicenseFilePath);
    }

    /// <summary>
    /// <see cref="LoginCredentials"/> which represents the forms of login a user from within the company has, usually. This contains a user name and a password in <see cref="SecureString"/> representation.<br />
    /// <b>Note: </b>This implements <see cref="IDisposable"/> which should be used.
    /// </summary>
    public sealed class UserAndPasswordCredentials : LoginCredentials, IDisposable
    {
        /// <summary>Whether this instance has been disposed or not</summary>
        private bool _IsDisposed = false;

        /// <summary>
        /// Gets the user name
        /// </summary>
        public string User { get; }

        /// <summary>
        /// Gets the password as <see cref="SecureString"/> (non-encrypted)
        /// </summary>
        public SecureString Password { get; }

        /// <summary>
        /// Creates a new instance of <see cref="UserAndPasswordCredentials"/> using an <see cref="SecureString"/>
        /// </summary>
        /// <param name="user">The user name</param>
        /// <param name="password">The password in <see cref="SecureString"/> form</param>
        public UserAndPasswordCredentials(string user, SecureString password) : base(CredentialsType.UserAndPassword)
        {
            // The user is checked before the password, so a call with both null reports the user.
            User = user ?? throw new ArgumentNullException(nameof(user));
            // The SecureString passed in is kept, not copied, so disposing this object also
            // disposes the caller's instance.
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }

        /// <summary>
        /// Creates a new instance of <see cref="UserAndPasswordCredentials"/> using a <see cref="String"/>
        /// </summary>
        /// <param name="user">The user name</param>
        /// <param name="password">the password as string</param>
        public UserAndPasswordCredentials(string user, string password) : base(CredentialsType.UserAndPassword)
        {
            // This overload checks the password first, so with both null it reports the password,
            // the reverse of the SecureString overload.
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            User = user ?? throw new ArgumentNullException(nameof(user));
            // A fresh SecureString that this instance owns from the start.
            Password = new SecureString();
            // Copies the string one character at a time, e.g. "abc" becomes three AppendChar
            // calls.
            foreach (char currentChar in password.ToCharArray())
            {
                Password.AppendChar(currentChar);
            }
            // From here on the string is read-only, so later AppendChar or Clear calls on Password
            // throw.
            Password.MakeReadOnly();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Repeated calls return here, so the password is released only once.
            if (_IsDisposed) { return; }

            _IsDisposed = true;
            // Disposes the SecureString, which still belongs to the caller when the SecureString
            // overload was used.
            Password?.Dispose();
        }

        /// <inheritdoc />
        public override object Clone() => new UserAndPasswordCredentials(User, Password.Copy());
    }

    /// <summary>
    /// <see cref="LoginCredentials"/> which represents another login form used for the login process of an app, where the user is already logged in and requests a different permission.
    /// </summary>
    public class ChangePermissionAlreadyLoggedInCredentials : LoginCredentials
    {
        /// <summary>
        /// Gets the requested permission
        /// </summary>
        public Permission RequestedPermission { get; }

        /// <summary>
        /// Creates a new instance of <see cref="ChangePermissionAlreadyLoggedInCredentials"/>
        /// </summary>
        /// <param name="permission">the permission</param>
        public ChangePermissionAlreadyLoggedInCredentials(Permission permission) : base(CredentialsType.ChangePermissionAlreadyLoggedIn)
        {
            // Any Permission value is stored; nothing checks that it differs from the current one.
            RequestedPermission = permission;
        }

        /// <inheritdoc/>
        public override object Clone() => new ChangePermissionAlreadyLoggedInCredentials(RequestedPermission);
    }
}
