using System.Collections.Generic;

namespace XMLManager
{
    /// <summary>
    /// A scan profile as read from its XML file with XmlSerializer: the site collections it selects,
    /// the account that reaches them, its file masks and its templates of sensitive-data patterns.
    /// </summary>
    public class Profile
    {
        public int ProfileID { get; set; }
        public string Name { get; set; }
        public long ProfileChecksum { get; set; }
        public Dataset Dataset { get; set; }
        public FileMask FileMask { get; set; }
        public Templates Templates { get; set; }
    }

    public class Dataset
    {
        public string Username { get; set; }
        /// <summary>Encoded as the profile stores it; a value that is not hex is used as it is.</summary>
        public string Password { get; set; }
        /// <summary>"OneDrive for Business" selects the online update path.</summary>
        public string Component { get; set; }
        public List<Sharefolder> Sharefolders { get; set; }
    }

    public class Sharefolder
    {
        /// <summary>A site collection URL.</summary>
        public string FolderPath { get; set; }
        /// <summary>1 when the profile scans this site collection.</summary>
        public int SiteCollectionSelected { get; set; }
        public string Server { get; set; }
    }

    public class FileMask
    {
        /// <summary>"Include Selected", "Exclude Selected", or anything else for no masks.</summary>
        public string Mode { get; set; }
        /// <summary>0 skips image files.</summary>
        public int OCREnabled { get; set; }
        public Masks Masks { get; set; }
    }

    public class Masks
    {
        public List<string> FileTypes { get; set; }
    }

    public class Templates
    {
        public List<Template> TemplateList { get; set; }
    }

    public class Template
    {
        public string Name { get; set; }
        public Tags Tags { get; set; }
    }

    public class Tags
    {
        public List<Tag> TagList { get; set; }
    }

    public class Tag
    {
        public Patterns Patterns { get; set; }
    }

    public class Patterns
    {
        public List<Pattern> PatternList { get; set; }
    }

    public class Pattern
    {
        public string Name { get; set; }
        /// <summary>A regular expression; each match counts once.</summary>
        public string Expression { get; set; }
        public int RiskLevel { get; set; }
        /// <summary>The monetary value of one match.</summary>
        public int Monetary { get; set; }
        public string Confidence { get; set; }
    }
}
