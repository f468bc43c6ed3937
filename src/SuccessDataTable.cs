/*
 * Holds one record's values as plain settable properties with no checks or defaults, so each
 * string starts as null and ProfileId and ListItemId start as zero.
 */
namespace OneDriveClassifier
{
    /// <summary>
    /// Where and when one item was classified, for its success record.
    /// </summary>
    public class SuccessDataTable
    {
        public string CentralAdminURL { get; set; }
        public string DataOwner { get; set; }
        public string Confidence { get; set; }
        public int ProfileId { get; set; }
        /// <summary>
        /// Both times are strings, so their format is whatever the code filling this record writes.
        /// </summary>
        public string LastModifiedTime { get; set; }
        public string AbsolutePath { get; set; }
        public string ListItemName { get; set; }
        public int ListItemId { get; set; }
        public string UserAccountURL { get; set; }
        public string WebURL { get; set; }
        public string ListName { get; set; }
        public string LastClassifyTime { get; set; }
        public string ObjectType { get; set; }
    }
}
