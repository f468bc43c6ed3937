using System;
using System.Xml.Serialization;

namespace OneDriveClassifier
{
    /*DATA HERE REPRESENT THE OUTPUTS FOR TEMPLATE CLASSIFIER*/
    [XmlRootAttribute("tps")]
    [Serializable]
    public class Templates
    {
        /// <summary>
        /// XmlSerializer writes each array item as a repeated "tp" element directly under the root,
        /// with no wrapper element, so an empty or null array leaves no "tp" elements at all.
        /// </summary>
        private TagTemplate[] m_TagTemplates;
        private string m_FilePath;
        private string m_LastModificationTime;

        /// <summary>
        /// The short element names are the saved format, so renaming one stops files already
        /// written from loading back into this property.
        /// </summary>
        [XmlElement("tp")]
        public TagTemplate[] Template
        {
            get { return m_TagTemplates; }
            set { m_TagTemplates = value; }
        }

        [XmlElement("fp")]
        public string FilePath
        {
            get { return m_FilePath; }
            set { m_FilePath = value; }
        }

        [XmlElement("lmdt")]
        public string LastModificationTime
        {
            get { return m_LastModificationTime; }
            set { m_LastModificationTime = value; }
        }
    }

    //---------------------Template Classifier----------------//
    //this is where all the tag templates will be stored, if detected in the format of the message
    public class TagTemplate
    {
        private string m_Name; //templateName, e.g ISBN, ISSN, RFC2822
        /// <summary>
        /// The tag count per template is not enforced here, so a caller that relies on a fixed
        /// count has to check the length itself.
        /// </summary>
        private XmlTag[] m_Tags; //a fixed number of tag Assignments for each template, e.g 3 for ISBN/RFC ; 4 for ISSN

        [XmlElement("n")]
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        [XmlElement("tg")]
        public XmlTag[] Tags
        {
            get { return m_Tags; }
            set { m_Tags = value; }
        }
    }

    /// <summary>
    /// The "n" and "p" names match the element names used by PatternDDC, but they belong to a
    /// different parent element, so the two classes can be read independently.
    /// </summary>
    public class XmlTag
    {
        private string m_Name;
        private PatternDDC[] m_Patterns;

        [XmlElement("n")]
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        [XmlElement("p")]
        public PatternDDC[] Patterns
        {
            get { return m_Patterns; }
            set { m_Patterns = value; }
        }
    }
}
