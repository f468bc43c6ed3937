/*
 * Describes a group and its users, with Clone giving a deep copy of the user list.
 */
using Microsoft.SharePoint.Client.Utilities;
using System;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    public class SPCGroup : ICloneable
    {
        public string GroupName { get; set; }
        public string OwnerName { get; set; }
        public int id { get; set; }
        public string Members { get; set; }
        public List<SPUser> Users;
        public PrincipalType Type { get; set; }

        public object Clone()
        {
            SPCGroup item = (SPCGroup)this.MemberwiseClone();
            // The copy gets its own list of cloned SPUser objects, so edits to it leave the
            // source's users untouched; Users must be set before Clone is called.
            item.Users = new List<SPUser>();
            for (int i = 0; i < this.Users.Count; i++)
            {

                item.Users.Add((SPUser)this.Users[i].Clone());
            }

            return item;
        }





    }
}
