/*
 * Wraps a list of groups; Clone builds a new list of cloned groups, each of which copies its own
 * users.
 */
using System;
using System.Collections.Generic;

namespace OneDriveClassifier
{
    public class SPSiteGroups : ICloneable
    {
        /// <summary>
        /// Private auto-property behind the public SiteGroups; a new instance leaves it null, and
        /// Clone needs it set.
        /// </summary>
        List<SPCGroup> SiteGroups_ { get; set; }

        public List<SPCGroup> SiteGroups { get => SiteGroups_; set => SiteGroups_ = value; }
        public object Clone()
        {
            SPSiteGroups item = (SPSiteGroups)this.MemberwiseClone();
            item.SiteGroups = new List<SPCGroup>();
            for (int i = 0; i < this.SiteGroups.Count; i++)
            {

                item.SiteGroups.Add((SPCGroup)this.SiteGroups[i].Clone());
            }

            return item;
        }

    }
}
