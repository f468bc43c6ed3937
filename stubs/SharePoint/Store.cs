// Stand-in for a SharePoint server: the plain site store behind the Microsoft.SharePoint.Client
// replacement. The setting SHAREPOINT_STANDIN_ROOT names a folder; the site collection
// scheme://authority/path is the file <root>/<authority>/<path>/site.xml (XmlSerializer), read when
// a context first needs it and written back by ExecuteQuery.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Microsoft.SharePoint.Client.Store
{
    [XmlRoot("Site")]
    public class SiteData
    {
        [XmlElement("Web")] public WebData RootWeb;
    }

    public class WebData
    {
        [XmlAttribute] public Guid Id;
        [XmlAttribute] public string ServerRelativeUrl;
        [XmlElement("Field")] public List<FieldData> Fields = new List<FieldData>();
        [XmlElement("List")] public List<ListData> Lists = new List<ListData>();
        [XmlElement("Web")] public List<WebData> Webs = new List<WebData>();
    }

    public class FieldData
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string StaticName;
        [XmlAttribute] public string DisplayName;
    }

    public class ListData
    {
        [XmlAttribute] public string Title;
        [XmlElement("Field")] public List<FieldData> Fields = new List<FieldData>();
        [XmlElement("Item")] public List<ItemData> Items = new List<ItemData>();
    }

    /// <summary>
    /// Every value of an item, and its file content, is held as text, so a file cannot hold
    /// arbitrary bytes and a field keeps no type, unlike SharePoint.
    /// </summary>
    public class ItemData
    {
        [XmlAttribute] public int Id;
        [XmlAttribute] public string FileRef;
        [XmlElement("Value")] public List<ValueData> Values = new List<ValueData>();
        /// <summary>The file's text; an item without it cannot be read.</summary>
        public string Content;

        internal string FileLeafRef => FileRef.Substring(FileRef.LastIndexOf('/') + 1);

        internal string Text(string name)
        {
            if (name == "FileRef") return FileRef;
            if (name == "FileLeafRef") return FileLeafRef;
            return Values.Find(v => v.Name == name)?.Text;
        }

        internal void Set(string name, string text)
        {
            Values.RemoveAll(v => v.Name == name);
            if (text != null) Values.Add(new ValueData { Name = name, Text = text });
        }
    }

    public class ValueData
    {
        [XmlAttribute] public string Name;
        [XmlText] public string Text;
    }

    internal sealed class SiteStore
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SiteData));
        private readonly string filePath;
        internal readonly SiteData Data;

        private SiteStore(string filePath)
        {
            this.filePath = filePath;
            using (var stream = System.IO.File.OpenRead(filePath))
                Data = (SiteData)Serializer.Deserialize(stream);
        }

        /// <summary>The site whose URL is the longest prefix of url, or null when there is none.</summary>
        internal static SiteStore Find(string url)
        {
            string root = Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT");
            if (string.IsNullOrEmpty(root)) return null;
            var uri = new Uri(url);
            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
            for (int n = segments.Count; n >= 0; n--)
            {
                string path = Path.Combine(new[] { root, uri.Authority }.Concat(segments.Take(n)).Concat(new[] { "site.xml" }).ToArray());
                if (System.IO.File.Exists(path)) return new SiteStore(path);
            }
            return null;
        }

        internal void Save()
        {
            using (var stream = System.IO.File.Create(filePath))
                Serializer.Serialize(stream, Data);
        }

        internal IEnumerable<WebData> AllWebs()
        {
            var webs = new List<WebData> { Data.RootWeb };
            for (int i = 0; i < webs.Count; i++) webs.AddRange(webs[i].Webs);
            return webs;
        }

        /// <summary>The web whose server-relative URL is the longest prefix of the path.</summary>
        internal WebData WebAt(string path)
        {
            return AllWebs().Where(w => IsUnder(path, w.ServerRelativeUrl)).OrderByDescending(w => w.ServerRelativeUrl.Length).FirstOrDefault();
        }

        internal ItemData FindFile(string serverRelativeUrl)
        {
            return AllWebs().SelectMany(w => w.Lists).SelectMany(l => l.Items)
                .FirstOrDefault(i => string.Equals(i.FileRef, serverRelativeUrl, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsUnder(string path, string prefix)
        {
            path = path.TrimEnd('/') + "/";
            prefix = prefix.TrimEnd('/') + "/";
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
