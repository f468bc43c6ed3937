/*
 * Holds one user's identity fields and admin flag; a shallow Clone is enough because every field
 * is a string, int or bool.
 */
using System;

namespace OneDriveClassifier
{
    public class SPUser : ICloneable
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string LoginId { get; set; }
        public int id { get; set; }
        public string MemberOf { get; set; }
        public bool IsSiteAdmin { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
