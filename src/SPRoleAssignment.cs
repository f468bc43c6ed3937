/*
 * Models a role assignment as a principal type, a member that holds a group, a user or both, and a
 * role binding with its permission list. Each Clone produces a deep copy, so changing a copy
 * leaves the source's nested objects alone.
 */
using System;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    public class SPRoleAssignment : ICloneable
    {
        public MemberPrincipalType PrincipalType { get; set; }
        public SPMember Member { get; set; }
        public SPRoleDefBindings RoleDefBindings { get; set; }
        public object Clone()
        {
            SPRoleAssignment item = (SPRoleAssignment)this.MemberwiseClone();
            // Member and RoleDefBindings must both be set, since each is cloned with no null
            // check.
            item.Member = (SPMember)this.Member.Clone();
            item.RoleDefBindings = (SPRoleDefBindings)this.RoleDefBindings.Clone();
            return item;

        }
    }
    public class SPMember : ICloneable
    {
        public SPCGroup Group { get; set; }
        public SPUser User { get; set; }
        public object Clone()
        {
            // Starts from a new object instead of MemberwiseClone and copies only the non-null
            // side, so a member holding only a user stays that way.
            SPMember item = new SPMember();
            if (this.Group != null)
                item.Group = (SPCGroup)this.Group.Clone();
            if (this.User != null)
                item.User = (SPUser)this.User.Clone();
            return item;
        }
    }
    public class SPRoleDefBindings : ICloneable
    {
        public string RoleName;
        public List<SPBasePermissions> Permissions;
        public object Clone()
        {
            SPRoleDefBindings item = (SPRoleDefBindings)this.MemberwiseClone();
            // Each SPBasePermissions is cloned into a fresh list; Permissions must be set first.
            item.Permissions = new List<SPBasePermissions>();
            for (int i = 0; i < this.Permissions.Count; i++)
            {

                item.Permissions.Add((SPBasePermissions)this.Permissions[i].Clone());
            }

            return item;
        }
    }
}
