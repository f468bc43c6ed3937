/*
 * Wraps a list of users; Clone builds a new list of cloned users, so the copy shares no SPUser
 * with the source.
 */
using System;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    public class SPSiteUsers : ICloneable
    {
        List<SPUser> SiteUsers_;

        public List<SPUser> SiteUsers { get => SiteUsers_; set => SiteUsers_ = value; }
        public object Clone()
        {
            SPSiteUsers item = (SPSiteUsers)this.MemberwiseClone();
            // SiteUsers must be set before cloning.
            item.SiteUsers = new List<SPUser>();
            for (int i = 0; i < this.SiteUsers.Count; i++)
            {

                item.SiteUsers.Add((SPUser)this.SiteUsers[i].Clone());
            }

            return item;
        }
    }
}
