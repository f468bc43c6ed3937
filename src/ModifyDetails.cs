using Microsoft.SharePoint.Client;
using System;

namespace OneDriveClassifier
{
    /// <summary>
    /// An item's Modified time and Editor, captured before tagging so that they can be put back.
    /// </summary>
    public class ModifyDetails
    {
        public DateTime ByTime { get; set; }
        public FieldUserValue ByName { get; set; }
    }
}
