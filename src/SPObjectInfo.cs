/*
 * Plain record for one object: its name, identifiers, site, URLs, last-modified time and type,
 * with each property wrapping its own private field and no checks on the values given.
 */
using System;

namespace OneDriveClassifier
{
    public class SPObjectInfo
    {
        #region Class members
        private string strObjectName;
        /// <summary>
        /// Two identifiers sit side by side, a Guid and an int; nothing here keeps them in step.
        /// </summary>
        private Guid objectId;
        private int iObjectId;
        private Guid siteId;
        private string strClientContextUrl;
        private string strObjectUrl;
        /// <summary>
        /// Unset, LastModified reads as DateTime.MinValue and both Guid values as Guid.Empty.
        /// </summary>
        private DateTime lastModified;
        private SPSecurableObjectTypes objecttype;
        #endregion
        #region Class properties
        public string ObjectName { get => strObjectName; set => strObjectName = value; }
        public Guid ObjectId { get => objectId; set => objectId = value; }
        public int ObjectIdInt { get => iObjectId; set => iObjectId = value; }
        public Guid SiteId { get => siteId; set => siteId = value; }
        public string ClientContextUrl { get => strClientContextUrl; set => strClientContextUrl = value; }
        public string ObjectUrl { get => strObjectUrl; set => strObjectUrl = value; }
        public DateTime LastModified { get => lastModified; set => lastModified = value; }
        public SPSecurableObjectTypes ObjectType { get => objecttype; set => objecttype = value; }
        #endregion
    }
}
