/*
 * Defines the XML shape of pattern-classifier output for SharePoint items, nested three levels
 * deep: a TV root holds PatternSPCollection entries, each entry holds PatternSPDDCSet groups, and
 * each group holds PatternSPDDC matches. Each entry pairs its groups with the item's location
 * (site collection, web, list, list item, absolute path), its profile, servers, owner,
 * criticality, and timing or error text. Every property only wraps a backing field with no checks,
 * so XmlSerializer fills and reads the fields through the short element names given on each
 * property.
 */
using System;
using System.Xml.Serialization;

namespace OneDriveClassifier
{
    /*DATA HERE REPRESENT THE OUTPUTS FOR PATTERN CLASSIFIER ON SHAREPOINT*/
    [XmlRootAttribute("TV")]
    [Serializable]
    public class PatternSPTotalValue
    {
        private PatternSPCollection[] m_PatternCollection;

        /// <summary>
        /// Each entry becomes its own pfs element directly under TV; the XmlRootAttribute on
        /// PatternSPCollection only names the element when an entry is serialized on its own as the
        /// document root.
        /// </summary>
        [XmlElement("pfs")]
        public PatternSPCollection[] PatternCollection
        {
            get { return m_PatternCollection; }
            set { m_PatternCollection = value; }
        }
    }

    //---------------------PatternClassifier selected for MSS Classifier--------------//
    [XmlRootAttribute("pfs")]
    [Serializable]
    public class PatternSPCollection
    {
        private PatternSPDDCSet[] m_PatternsSP;
        /// <summary>
        /// All timestamps, the profile id and the list item id are strings here, unlike the int
        /// ProfileId in PatternCollection, so no parsing or format check happens on read or write;
        /// a null value is left out of the XML rather than written empty.
        /// </summary>
        private string m_LastModificationTime;
        private string m_ProfileId;
        private string m_AgentServer;
        private string m_AbsolutePath;
        private string m_ListItemName;
        private string m_ListItemId;
        private string m_SiteCollectionURL;
        private string m_WebURL;
        private string m_ListName;
        private string m_ObjectType;
        private string m_ObjectName;
        private string m_ErrorMessage;
        private string m_ErrorTime; //this is to be used at the method that retry to classify after an error
        private string m_LastClassifyTime;
        private string m_Criticality;
        private string m_CentralAdminURL;
        private string m_DataOwner;
        private string m_SharePointServer;

        /// <summary>
        /// The nested arrays produce repeated ps elements, each holding repeated p elements, so one
        /// entry can report several sets of matches.
        /// </summary>
        [XmlElement("ps")]
        public PatternSPDDCSet[] PatternsSP
        {
            get { return m_PatternsSP; }
            set { m_PatternsSP = value; }
        }
        [XmlElement("lmdt")]
        public string LastModificationTime
        {
            get { return m_LastModificationTime; }
            set { m_LastModificationTime = value; }
        }
        [XmlElement("pi")]
        public string ProfileId
        {
            get { return m_ProfileId; }
            set { m_ProfileId = value; }
        }
        [XmlElement("as")]
        public string AgentServer
        {
            get { return m_AgentServer; }
            set { m_AgentServer = value; }
        }
        [XmlElement("ap")]
        public string AbsolutePath
        {
            get { return m_AbsolutePath; }
            set { m_AbsolutePath = value; }
        }
        [XmlElement("lin")]
        public string ListItemName
        {
            get { return m_ListItemName; }
            set { m_ListItemName = value; }
        }
        [XmlElement("lii")]
        public string ListItemId
        {
            get { return m_ListItemId; }
            set { m_ListItemId = value; }
        }
        [XmlElement("scu")]
        public string SiteCollectionURL
        {
            get { return m_SiteCollectionURL; }
            set { m_SiteCollectionURL = value; }
        }
        [XmlElement("wu")]
        public string WebURL
        {
            get { return m_WebURL; }
            set { m_WebURL = value; }
        }
        [XmlElement("ln")]
        public string ListName
        {
            get { return m_ListName; }
            set { m_ListName = value; }
        }
        [XmlElement("obt")]
        public string ObjectType
        {
            get { return m_ObjectType; }
            set { m_ObjectType = value; }
        }
        [XmlElement("obn")]
        public string ObjectName
        {
            get { return m_ObjectName; }
            set { m_ObjectName = value; }
        }
        [XmlElement("em")]
        public string ErrorMessage
        {
            get { return m_ErrorMessage; }
            set { m_ErrorMessage = value; }
        }
        [XmlElement("et")]
        public string ErrorTime
        {
            get { return m_ErrorTime; }
            set { m_ErrorTime = value; }
        }
        [XmlElement("ct")]
        public string LastClassifyTime
        {
            get { return m_LastClassifyTime; }
            set { m_LastClassifyTime = value; }
        }
        [XmlElement("cri")]
        public string Criticality
        {
            get { return m_Criticality; }
            set { m_Criticality = value; }
        }
        [XmlElement("cau")]
        public string CentralAdminURL
        {
            get { return m_CentralAdminURL; }
            set { m_CentralAdminURL = value; }
        }
        [XmlElement("dao")]
        public string DataOwner
        {
            get { return m_DataOwner; }
            set { m_DataOwner = value; }
        }
        /// <summary>
        /// SharePointServer uses srv while PatternCollection.ServerName uses srvk, so the two
        /// server fields do not share an element name.
        /// </summary>
        [XmlElement("srv")]
        public string SharePointServer
        {
            get { return m_SharePointServer; }
            set { m_SharePointServer = value; }
        }
    }

    //the pattern sp ddc set is designed to contain the results of 1 set of patterns detected
    [XmlRootAttribute("ps")]
    public class PatternSPDDCSet
    {
        private PatternSPDDC[] m_PatternsSP;
        /// <summary>
        /// The p name matches the one PatternCollection uses for its PatternDDC list, and
        /// PatternSPDDC reuses the n, rl, c and cn names, so both match shapes share these child
        /// names while only this one adds mv and t.
        /// </summary>
        [XmlElement("p")]
        public PatternSPDDC[] PatternsSP
        {
            get { return m_PatternsSP; }
            set { m_PatternsSP = value; }
        }
    }

    //this class will be used in mss classifier, with new attribute templates
    [XmlRootAttribute("p")]
    public class PatternSPDDC
    {
        private string m_Name;
        private int m_RiskLevel;
        private int m_Count;
        private string m_Confidence;
        /// <summary>
        /// Monetary is an int like RiskLevel and Count, so a missing mv element deserializes as 0,
        /// a value is always written even when unset, and an mv value beyond Int32 range fails to
        /// deserialize.
        /// </summary>
        private int m_Monetary;
        private string m_TemplateNames;

        [XmlElement("n")]
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        [XmlElement("rl")]
        public int RiskLevel
        {
            get { return m_RiskLevel; }
            set { m_RiskLevel = value; }
        }
        [XmlElement("c")]
        public int Count
        {
            get { return m_Count; }
            set { m_Count = value; }
        }
        [XmlElement("cn")]
        public string Confidence
        {
            get { return m_Confidence; }
            set { m_Confidence = value; }
        }

        //this is for monetary amount
        [XmlElement("mv")]
        public int Monetary
        {
            get { return m_Monetary; }
            set { m_Monetary = value; }
        }
        /// <summary>
        /// TemplateNames is one string rather than an array, so it is always written as a single t
        /// element, whatever it holds.
        /// </summary>
        [XmlElement("t")]
        public string TemplateNames
        {
            get { return m_TemplateNames; }
            set { m_TemplateNames = value; }
        }
    }
}
