using System;

namespace OneDriveClassifier
{
    /// <summary>
    /// One row per member and role; Permissions is a single comma-separated string, unlike the list
    /// in SPRoleDefBindings.
    /// </summary>
    public class SPMemberRoles
    {
        #region Fields/Properties.

        /// <summary>
        /// Role name
        /// </summary>
        public string RoleName;

        /// <summary>
        /// Member name
        /// </summary>
        public string Member;

        /// <summary>
        /// User Type
        /// </summary>
        public string MemberType;

        /// <summary>
        /// User Id
        /// </summary>
        public int MemberId;

        /// <summary>
        /// LoginId
        /// </summary>
        public string MemberLoginId;

        /// <summary>
        /// Permissions assigned to a member, comma seperated values
        /// </summary>
        public string Permissions;

        public Guid ObjectId;

        #endregion
    }
}
