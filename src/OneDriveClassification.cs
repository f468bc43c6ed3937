using DDEngine;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using XMLManager;

namespace OneDriveClassifier
{
    /// <summary>
    /// Scans one list item, its file's content and its column values, with the pattern classifier,
    /// and writes the success and failure records of the report.
    /// </summary>
    public class OneDriveClassification : IDisposable
    {
        /// <summary>
        /// The scheme and authority of a URL: "https://host/sites/a/b.txt" gives "https://host", so
        /// that this prefix plus a server-relative URL is an absolute path again.
        /// </summary>
        public string GetExactSite(string url)
        {
            int start = url.IndexOf("://");
            int end = url.IndexOf('/', start + 3);
            return end < 0 ? url : url.Substring(0, end);
        }

        /// <summary>
        /// Fills the ref arguments from the item and returns one "&lt;ps&gt;" string per source that
        /// holds a pattern, the file's content first, then each column in columnNames; the tag
        /// columns LSTag1-4 are not scanned. sensitiveDataDetails gets the same sets with template
        /// names, and complianceTypes one "&lt;crm&gt;" string for all of them. A file that cannot be
        /// read is recorded in sFailedData and gives an empty list.
        /// </summary>
        public List<string> ClassifyListItemMain(List<string> columnNames, bool bIsOneDriveForBusiness, Profile profile, ref DataDiscovery objDDClassifier, ClientContext context,
            List list, ListItem listItem, Web web, string siteUrl, bool bIsReclassification, ref string sReportMessage, ref string sFailedData, ref Microsoft.SharePoint.Client.File file, ref string itemName,
            ref string objectPath, ref string fileRelativeUrl, ref string lastModifiedTime, ref ModifyDetails modifyDetails, ref bool bIsTagRequired, ref List<string> complianceTypes, ref List<string> sensitiveDataDetails)
        {
            List<string> tags = new List<string>();
            file = listItem.File;
            context.Load(file);
            context.ExecuteQuery();
            if (string.IsNullOrEmpty(itemName))
                itemName = file.Name;
            fileRelativeUrl = listItem["FileRef"].ToString();
            objectPath = GetExactSite(siteUrl) + fileRelativeUrl;
            modifyDetails.ByTime = (DateTime)listItem["Modified"];
            modifyDetails.ByName = (FieldUserValue)listItem["Editor"];
            lastModifiedTime = modifyDetails.ByTime.ToString("yyyy-MM-dd HH:mm:ss");

            List<string> sources = new List<string>();
            try
            {
                using (StreamReader reader = new StreamReader(Microsoft.SharePoint.Client.File.OpenBinaryDirect(context, fileRelativeUrl).Stream))
                    sources.Add(reader.ReadToEnd());
            }
            catch (Exception ex)
            {
                PatternSPCollection failed = new PatternSPCollection();
                failed.ProfileId = profile.ProfileID.ToString();
                failed.AgentServer = Environment.MachineName;
                failed.AbsolutePath = objectPath;
                failed.ListItemName = itemName;
                failed.ListItemId = listItem.Id.ToString();
                failed.SiteCollectionURL = siteUrl;
                failed.WebURL = web.ServerRelativeUrl;
                failed.ListName = list.Title;
                failed.ObjectType = "File";
                failed.LastModificationTime = lastModifiedTime;
                failed.ErrorMessage = ex.Message;
                failed.ErrorTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                sFailedData += ToXml(failed);
                bIsTagRequired = false;
                return tags;
            }
            foreach (string column in columnNames)
            {
                if (column.StartsWith("LSTag"))
                    continue;
                object value = listItem[column];
                if (value != null)
                    sources.Add(value.ToString());
            }

            // Per pattern name: the templates that hold it, and its first definition's monetary value.
            var definitions = profile.Templates.TemplateList.SelectMany(t => t.Tags.TagList.SelectMany(g => g.Patterns.PatternList).Select(p => new { Template = t.Name, Pattern = p }))
                .GroupBy(d => d.Pattern.Name).ToDictionary(g => g.Key, g => new { g.First().Pattern.Monetary, Templates = string.Join(";", g.Select(d => d.Template).Distinct()) });
            Dictionary<string, PatternElement> allPatterns = new Dictionary<string, PatternElement>();
            using (Tagging tagging = new Tagging())
            {
                foreach (string text in sources)
                {
                    PatternCollection result = objDDClassifier.Classify(text, objectPath, siteUrl);
                    if (result.Patterns.Length == 0)
                        continue;
                    Dictionary<string, PatternElement> patterns = new Dictionary<string, PatternElement>();
                    foreach (PatternDDC found in result.Patterns)
                    {
                        patterns.Add(found.Name, new PatternElement { RiskLevel = found.RiskLevel, Confidence = found.Confidence, count = found.Count, Monetary = definitions[found.Name].Monetary, TemplateNames = definitions[found.Name].Templates });
                        if (!allPatterns.ContainsKey(found.Name))
                            allPatterns.Add(found.Name, patterns[found.Name]);
                    }
                    tags.Add(tagging.GetSerializeString(patterns, false));
                    sensitiveDataDetails.Add(tagging.GetSerializeString(patterns, true));
                }
            }
            if (allPatterns.Count != 0)
                complianceTypes.Add(GetComplianceString(profile, allPatterns));
            bIsTagRequired = tags.Count != 0;
            return tags;
        }

        /// <summary>
        /// "&lt;crm&gt;&lt;cps&gt;&lt;t&gt;template&lt;/t&gt;...&lt;/cps&gt;&lt;rlt&gt;risk&lt;/rlt&gt;&lt;mvt&gt;monetary&lt;/mvt&gt;&lt;count&gt;n&lt;/count&gt;&lt;/crm&gt;":
        /// each template that holds a found pattern, and the totals weighted by each pattern's count.
        /// </summary>
        private string GetComplianceString(Profile profile, Dictionary<string, PatternElement> patterns)
        {
            string templates = string.Empty;
            foreach (Template template in profile.Templates.TemplateList)
            {
                if (template.Tags.TagList.Any(t => t.Patterns.PatternList.Any(p => patterns.ContainsKey(p.Name))) && !templates.Contains("<t>" + template.Name + "</t>"))
                    templates += "<t>" + template.Name + "</t>";
            }
            long risk = patterns.Values.Sum(p => (long)p.RiskLevel * p.count);
            long monetary = patterns.Values.Sum(p => (long)p.Monetary * p.count);
            long count = patterns.Values.Sum(p => (long)p.count);
            return "<crm><cps>" + templates + "</cps><rlt>" + risk + "</rlt><mvt>" + monetary + "</mvt><count>" + count + "</count></crm>";
        }

        /// <summary>
        /// Appends one "pfs" record for a tagged item: where it is, when it was classified, and the
        /// pattern set of sensitiveDataTag ("&lt;ps&gt;" with template names).
        /// </summary>
        public void SuccessReportTempfuntionForDB(SuccessDataTable successData, string sensitiveDataTag, ref string report)
        {
            PatternSPCollection record = new PatternSPCollection();
            if (!string.IsNullOrEmpty(sensitiveDataTag))
            {
                using (StringReader reader = new StringReader(sensitiveDataTag))
                    record.PatternsSP = new[] { (PatternSPDDCSet)new XmlSerializer(typeof(PatternSPDDCSet)).Deserialize(reader) };
            }
            record.LastModificationTime = successData.LastModifiedTime;
            record.ProfileId = successData.ProfileId.ToString();
            record.AgentServer = Environment.MachineName;
            record.AbsolutePath = successData.AbsolutePath;
            record.ListItemName = successData.ListItemName;
            record.ListItemId = successData.ListItemId.ToString();
            record.SiteCollectionURL = successData.UserAccountURL;
            record.WebURL = successData.WebURL;
            record.ListName = successData.ListName;
            record.ObjectType = successData.ObjectType;
            record.LastClassifyTime = successData.LastClassifyTime;
            record.Criticality = successData.Confidence;
            record.CentralAdminURL = successData.CentralAdminURL;
            record.DataOwner = successData.DataOwner;
            report += ToXml(record);
        }

        private static string ToXml(PatternSPCollection record)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            using (StringWriter writer = new StringWriter())
            {
                using (XmlWriter xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    new XmlSerializer(typeof(PatternSPCollection)).Serialize(xml, record, namespaces);
                return writer + Environment.NewLine;
            }
        }

        public void Dispose()
        {
        }
    }
}
