/*
 * Base for all login credentials. Each subclass passes its CredentialsType to the protected
 * constructor, so code can branch on Type instead of testing runtime types, and each subclass must
 * implement Clone. UserCodeCredentials, the simplest kind, holds only an integer code, and its
 * Clone builds a new instance with the same code.
 */
using System;

namespace Communication.Common.Api.Requests.Login
{
    /// <summary>
    /// Represents cedentials for login
    /// </summary>
    public abstract class LoginCredentials : ICloneable
    {
        /// <summary>
        /// Enumerates all <see cref="LoginCredentials"/> types supported by the current library version
        /// </summary>
        public enum CredentialsType
        {
            /// <summary>
            /// <see cref="UserCodeCredentials"/>
            /// </summary>
            UserCode,

            /// <summary>
            /// <see cref="UserAndPasswordCredentials"/>
            /// </summary>
            UserAndPassword,

            /// <summary>
            /// <see cref="LicenseFileCredentials"/>
            /// </summary>
            License,

            /// <summary>
            /// <see cref="ChangePermissionAlreadyLoggedInCredentials"/>
            /// </summary>
            ChangePermissionAlreadyLoggedIn,

            /// <summary>
            /// Credentials of the pairing of a REST client; never saved for a later login.
            /// </summary>
            Pairing,
        }

        /// <summary>
        /// Gets the type of the current credentials
        /// </summary>
        public CredentialsType Type { get; }

        /// <summary>
        /// Creates a new instance of <see cref="LoginCredentials"/> with the given type
        /// </summary>
        /// <param name="type">the type of the credentials</param>
        protected LoginCredentials(CredentialsType type)
        {
            // Set once by the subclass constructor. Nothing here checks that the tag matches the
            // concrete class, so each subclass must pass its own value.
            Type = type;
        }

        /// <inheritdoc/>
        public abstract object Clone();
    }

    /// <summary>
    /// <see cref="LoginCredentials"/> which represents the simplest form of login with just an user code
    /// </summary>
    public class UserCodeCredentials : LoginCredentials
    {
        /// <summary>
        /// Gets the user code 
        /// </summary>
        public int UserCode { get; }

        /// <summary>
        /// Creates a new instance of <see cref="UserCodeCredentials"/>
        /// </summary>
        /// <param name="userCode">the user code</param>
        public UserCodeCredentials(int userCode) : base(CredentialsType.UserCode)
        {
            // Any int is accepted, including zero and negative values; no range is enforced.
            UserCode = userCode;
        }

        /// <inheritdoc />
        public override object Clone() => new UserCodeCredentials(UserCode);
    }
}
