/*
 * Holds one permission name; Clone returns a shallow field-by-field copy.
 */
using System;

namespace OneDriveClassifier
{
    public class SPBasePermissions : ICloneable
    {
        public string PermissionName { get; set; }
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
