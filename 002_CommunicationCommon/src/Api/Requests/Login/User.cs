/*
 * Holds the permission level an account is using now, the lowest and highest levels it may use,
 * and optional profile details. The public constructors set only the permissions. The internal
 * constructor builds a user at a new current level and copies the range and profile from an
 * existing user, which is why the profile setters are internal. ToString gives either a short
 * label or the label followed by the profile fields.
 */
using System;
using System.Globalization;
using System.Text;

namespace Communication.Common.Api.Requests.Login
{
    public class User
    {
        public Permission CurrentPermission { get; }
        public Permission MaximumPermission { get; }
        public Permission MinimumPermission { get; }

        /// <summary>
        /// This is false for a user built with the one-argument constructor, because all three
        /// levels are then the same value.
        /// </summary>
        public bool DoesSupportsDifferentPermissionLevels => MaximumPermission != MinimumPermission;

        public string? FullName { get; internal set; }
        public string? Occupation { get; internal set; }
        public string? UserId { get; internal set; }
        public string? Company { get; internal set; }
        public DateTime? CredentialsExpiryDate { get; internal set; }

        #region Constructors

        public User(Permission currentPermission)
        {
            CurrentPermission = currentPermission;
            MinimumPermission = currentPermission;
            MaximumPermission = currentPermission;
        }

        public User(Permission currentPermission, Permission minPermission, Permission maxPermission)
        {
            CurrentPermission = currentPermission;
            MinimumPermission = minPermission;
            MaximumPermission = maxPermission;
        }

        internal User(User? @base, Permission currentPermission)
        {
            CurrentPermission = currentPermission;

            if (@base != null)
            {
                MinimumPermission = @base.MinimumPermission;
                MaximumPermission = @base.MaximumPermission;

                FullName = @base.FullName;
                Occupation = @base.Occupation;
                UserId = @base.UserId;
                Company = @base.Company;
                CredentialsExpiryDate = @base.CredentialsExpiryDate;
            }
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Example: FullName "A B" with Expert gives "A B as Expert", and an empty name gives just
        /// "Expert". With details, the fields are appended one after another after a single space.
        /// A null string field appends nothing, and a missing expiry date shows "--".
        /// </summary>
        public string ToString(bool doIncludeAllDetails)
        {
            var result = new StringBuilder();

            if (!String.IsNullOrEmpty(FullName))
            {
                result.Append(FullName);
                result.Append(" as ");
            }

            result.Append(CurrentPermission);

            if (doIncludeAllDetails)
            {
                result.Append(" ");
                result.Append(nameof(Company)).Append(": ").Append(Company);
                result.Append(nameof(Occupation)).Append(": ").Append(Occupation);
                result.Append(nameof(UserId)).Append(": ").Append(UserId);
                result.Append(nameof(CredentialsExpiryDate)).Append(": ").Append(CredentialsExpiryDate?.ToString(CultureInfo.InvariantCulture) ?? "--");
            }

            return result.ToString();
        }

        #endregion
    }
}
