namespace OneDriveClassifier
{
    /// <summary>
    /// One row of a reclassify or declassify batch: a file's classification type (ContentType) as
    /// the central database holds it, with where the file is. ProfileId is kept as text and parsed
    /// by the caller.
    /// </summary>
    public class ODDeclassification
    {
        public string ContentType { get; set; }
        public int ListItemId { get; set; }
        public string ListName { get; set; }
        public string ProfileId { get; set; }
        public string SiteCollectionURL { get; set; }
        public string WebURL { get; set; }
        public string AbsolutePath { get; set; }
        public string CentralAdminURL { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string ListItemName { get; set; }
    }
}
