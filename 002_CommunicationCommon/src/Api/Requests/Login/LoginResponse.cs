/*
 * Result of a login, built by four constructors for four cases. They cover success with a
 * permission and an optional user, success derived from a user's current permission, failure with
 * a specific reason (always Unauthorized), and a bare status code. Each fills LoginFailureReason,
 * Permission and UserInfo differently, so code reading them should check the status first.
 */
using System;

namespace Communication.Common.Api.Requests.Login
{
    /// <summary>
    /// A response for <see cref="LoginRequest"/>
    /// </summary>
    public sealed class LoginResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the <see cref="LoginFailureReason"/> - this will be <see cref="LoginFailureReason.None"/> if <paramref name="responseCode" /> is <see cref="ResponseState.StatusCode.Success" />
        /// </summary>
        public LoginFailureReason LoginFailureReason { get; }

        /// <summary>
        /// Gets the <see cref="Requests.Permission"/> that was granted
        /// </summary>
        public Permission Permission { get; }

        /// <summary>
        /// Gets the <see cref="User"/> the login is perfomed for. This might be <see langword="null"/> if the <see cref="LoginResponse"/>s state is not success
        /// </summary>
        public User UserInfo { get; }
        
        /// <summary>
        /// Creates a new instance of <see cref="LoginResponse"/> to represent a successful login
        /// </summary>
        /// <param name="permission">The permission</param>
        /// <param name="userInfo">The user</param>
        public LoginResponse(Permission permission, User userInfo = null) : base(ResponseState.StatusCode.Success)
        {
            // LoginFailureReason is not assigned in this constructor and keeps the enum's default
            // value; userInfo may be null.
            Permission = permission;
            UserInfo = userInfo;
        }

        /// <summary>
        /// Creates a new instance of <see cref="LoginResponse"/> to represent a successful login
        /// </summary>
        /// <param name="userInfo">user the login is performed for</param>
        public LoginResponse(User userInfo) : base(ResponseState.StatusCode.Success)
        {
            // Unlike the other success constructor, a user is mandatory here because the
            // permission is read from it.
            if (userInfo == null)
            {
                throw new ArgumentNullException(nameof(userInfo));
            }

            LoginFailureReason = LoginFailureReason.None;
            // The granted permission is taken from the user's CurrentPermission.
            Permission = userInfo.CurrentPermission;
            UserInfo = userInfo;
        }

        /// <summary>
        /// Creates a new instance of <see cref="LoginResponse"/> with the given failureReason. 
        /// </summary>
        /// <param name="failureReason">The <see cref="LoginFailureReason"/> used when the login has failed</param>
        public LoginResponse(LoginFailureReason failureReason) : base(ResponseState.StatusCode.Unauthorized)
        {
            // Every failure reason maps to the Unauthorized status, e.g. any reason passed here
            // gives StatusCode Unauthorized and Permission None.
            LoginFailureReason = failureReason;
            Permission = Permission.None;
        }

        /// <summary>
        /// Creates a new instance of <see cref="LoginResponse"/> with the given the response state
        /// </summary>
        /// <param name="responseCode">The <see cref="ResponseState.StatusCode"/> used when the login has failed</param>
        public LoginResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // Permission is set to Everyone for any code passed here, including failure codes.
            Permission = Permission.Everyone;
            // Success maps to None, and every other code, e.g. Timeout or Cancelled, maps to
            // UnknownError.
            LoginFailureReason = (responseCode == ResponseState.StatusCode.Success) ?
                LoginFailureReason.None : LoginFailureReason.UnknownError;
        }
    }
}
