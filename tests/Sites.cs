/*
 * Gives each test a private copy of site files in a temporary folder and points
 * SHAREPOINT_STANDIN_ROOT at it. The library's SharePoint calls then read and write those files,
 * and tests inspect the results through Load, Item and Value. A site URL maps to a folder named by
 * its authority and path, holding one site.xml. Example and Read deserialize objects from the
 * repository's example folder. Because the variable is process-wide, test parallelization is
 * turned off.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

// The tests share the SHAREPOINT_STANDIN_ROOT setting and the report files beside the library.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneDriveClassifier.Tests
{
    /// <summary>
    /// A temporary folder of site files, with SHAREPOINT_STANDIN_ROOT pointed at it while it lives.
    /// </summary>
    internal sealed class Sites : IDisposable
    {
        /// <summary>
        /// A new random folder per instance.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sites-" + Guid.NewGuid().ToString("N"));

        public Sites(bool withExample = false)
        {
            Directory.CreateDirectory(Root);
            if (withExample)
                foreach (string file in Directory.GetFiles(Path.Combine(Repository, "example", "sites"), "site.xml", SearchOption.AllDirectories))
                {
                    // The path below example/sites is kept, so example/sites/h/p/site.xml becomes
                    // Root/h/p/site.xml.
                    string copy = Root + file.Substring(Path.Combine(Repository, "example", "sites").Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
            // Set last, once the files are in place.
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT", Root);
        }

        /// <summary>The checkout, found above the test assembly's folder.</summary>
        public static string Repository
        {
            get
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "sql", "schema.sql"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
                return folder;
            }
        }

        public static T Read<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        public static T Example<T>(string name)
        {
            return Read<T>(Path.Combine(Repository, "example", name));
        }

        /// <summary>Writes a site collection holding one root web given as XML.</summary>
        public void Add(string siteUrl, string rootWeb)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileOf(siteUrl)));
            // The root web XML is wrapped in a Site element.
            File.WriteAllText(FileOf(siteUrl), "<Site>" + rootWeb + "</Site>");
        }

        public XDocument Load(string siteUrl)
        {
            return XDocument.Load(FileOf(siteUrl));
        }

        public XElement Item(string siteUrl, int id)
        {
            // Single throws if no item, or more than one, has that Id.
            return Load(siteUrl).Descendants("Item").Single(i => (int)i.Attribute("Id") == id);
        }

        /// <summary>A stored field value of an item, or null.</summary>
        public string Value(string siteUrl, int id, string name)
        {
            // Null when the item has no Value element with that name.
            return Item(siteUrl, id).Elements("Value").SingleOrDefault(v => (string)v.Attribute("Name") == name)?.Value;
        }

        private string FileOf(string siteUrl)
        {
            var uri = new Uri(siteUrl);
            return Path.Combine(Root, uri.Authority + uri.AbsolutePath.TrimEnd('/'), "site.xml");
        }

        public void Dispose()
        {
            // The variable is cleared before its folder goes away.
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT", null);
            Directory.Delete(Root, true);
        }
    }
}
