/*
 * Defines the XML shape of one pattern-classification result: the root element pfhjs holds a
 * profile number, a file path, a server name and the detected patterns, each PatternDDC giving a
 * name, risk level, count and confidence. Every property only wraps its backing field with no
 * checks, so XmlSerializer reads and writes the fields through these accessors.
 */
using System;
using System.Xml.Serialization;

namespace OneDriveClassifier
{
    //this is used only for Pattern classifier
    [XmlRootAttribute("pfhjs")]
    [Serializable]
    public class PatternCollection
    {
        private PatternDDC[] m_patterns;
        private int m_ProfileId;
        private string m_FilePath;
        private string m_ServerName;

        /// <summary>
        /// Because XmlElement is on an array, each pattern is written as a sibling p element with
        /// no wrapping list element.
        /// </summary>
        [XmlElement("p")]
        public PatternDDC[] Patterns
        {
            get { return m_patterns; }
            set { m_patterns = value; }
        }

        [XmlElement("pr")]
        public int ProfileId
        {
            get { return m_ProfileId; }
            set { m_ProfileId = value; }
        }

        [XmlElement("fp")]
        public string FilePath
        {
            get { return m_FilePath; }
            set { m_FilePath = value; }
        }

        [XmlElement("srvk")]
        public string ServerName
        {
            get { return m_ServerName; }
            set { m_ServerName = value; }
        }
     }

    public class PatternDDC
    {
        private string m_Name;
        private int m_RiskLevel;
        private int m_Count;
        /// <summary>
        /// Confidence is kept as text, so its format is whatever the producer wrote; the int fields
        /// are always written, and they read back as 0 when their element is absent.
        /// </summary>
        private string m_Confidence;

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
    }
}
