// Stand-in for the SharePoint client library: sites, webs, lists, items, fields and files, each a
// proxy whose data comes from the plain site store (Store.cs). Only the members this project
// calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Store;

namespace Microsoft.SharePoint.Client
{
    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }

    public class Site : ClientObject
    {
        internal Site(ClientRuntimeContext context) : base(context, () => context.Store) { }

        public Web RootWeb { get { return new Web(Context, () => Context.Store.Data.RootWeb); } }

        public Web OpenWeb(string strUrl)
        {
            return new Web(Context, () => Context.Store.AllWebs().FirstOrDefault(w => string.Equals(w.ServerRelativeUrl.TrimEnd('/'), strUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Web '" + strUrl + "' does not exist."));
        }

        public Web OpenWebById(Guid gWebId)
        {
            return new Web(Context, () => Context.Store.AllWebs().FirstOrDefault(w => w.Id == gWebId)
                ?? throw new InvalidOperationException("Web with id " + gWebId + " does not exist."));
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientRuntimeContext context, Func<WebData> find) : base(context, find) { }

        private WebData W { get { return (WebData)Data; } }
        public Guid Id { get { return W.Id; } }
        public string ServerRelativeUrl { get { return W.ServerRelativeUrl; } }
        public FieldCollection Fields { get { return new FieldCollection(Context, () => W.Fields); } }
        public ListCollection Lists { get { return new ListCollection(Context, this); } }
        public WebCollection Webs { get { return new WebCollection(Context, () => W.Webs); } }

        /// <summary>Queues an existence check: ExecuteQuery throws "... was not found." for a missing file.</summary>
        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            // A missing file fails here as a FileNotFoundException, where the client library
            // reports it as a ServerException.
            var file = new File(Context, () => Context.Store.FindFile(serverRelativeUrl)
                ?? throw new FileNotFoundException("File '" + serverRelativeUrl + "' was not found."));
            Context.Enqueue(file.Resolve);
            return file;
        }
    }

    public class WebCollection : ClientObject, IEnumerable<Web>
    {
        internal WebCollection(ClientRuntimeContext context, Func<List<WebData>> find) : base(context, find) { }

        public IEnumerator<Web> GetEnumerator()
        {
            return ((List<WebData>)Data).Select(w => new Web(Context, () => w)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ListCollection : ClientObject
    {
        private readonly Web web;

        internal ListCollection(ClientRuntimeContext context, Web web) : base(context, () => web.Data) { this.web = web; }

        public List GetByTitle(string title)
        {
            // A missing list raises ArgumentException here, where the client library reports it as
            // a ServerException.
            return new List(Context, () => ((WebData)web.Data).Lists.Find(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + Context.Url + "'."));
        }
    }

    public class List : ClientObject
    {
        internal List(ClientRuntimeContext context, Func<ListData> find) : base(context, find) { }

        private ListData L { get { return (ListData)Data; } }
        public string Title { get { return L.Title; } }
        public FieldCollection Fields { get { return new FieldCollection(Context, () => L.Fields); } }

        public ListItem GetItemById(int id)
        {
            return new ListItem(Context, this, () => L.Items.Find(i => i.Id == id)
                ?? throw new ArgumentException("Item does not exist. It may have been deleted by another user."));
        }

        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(Context, this, () => query.Run(L));
        }

        /// <summary>Field changes are queued by the field collection itself.</summary>
        public void Update() { }

        internal bool HasField(string name) { return L.Fields.Exists(f => f.Name == name); }
    }

    public class ListItemCollectionPosition { }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public string FolderServerRelativeUrl { get; set; }
        /// <summary>
        /// Run never reads this or a RowLimit in ViewXml, so every match comes back in one
        /// collection, unlike the client library, which pages by RowLimit and this position.
        /// </summary>
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }

        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };
        }

        /// <summary>
        /// Only what the project sends: items of one folder (or of the whole list when no folder is
        /// set), filtered by a single &lt;Eq&gt; on a field's text.
        /// </summary>
        internal List<ItemData> Run(ListData list)
        {
            IEnumerable<ItemData> items = list.Items;
            if (!string.IsNullOrEmpty(FolderServerRelativeUrl))
            {
                string folder = FolderServerRelativeUrl.TrimEnd('/');
                // Only items directly in the folder match, whatever the View's Scope, unlike
                // SharePoint, where RecursiveAll also returns the items of its subfolders.
                items = items.Where(i => string.Equals(i.FileRef.Substring(0, i.FileRef.LastIndexOf('/')), folder, StringComparison.OrdinalIgnoreCase));
            }
            var eq = string.IsNullOrEmpty(ViewXml) ? null : XElement.Parse(ViewXml).Descendants("Eq").FirstOrDefault();
            if (eq != null)
            {
                string name = (string)eq.Element("FieldRef").Attribute("Name");
                string value = eq.Element("Value").Value;
                // Only the first Eq is applied, compared as exact text, and any other condition in
                // the query is ignored, unlike CAML, which applies the whole Where.
                items = items.Where(i => i.Text(name) == value);
            }
            return items.ToList();
        }
    }

    public class ListItemCollection : ClientObject, IEnumerable<ListItem>
    {
        private readonly List list;

        internal ListItemCollection(ClientRuntimeContext context, List list, Func<List<ItemData>> find) : base(context, find) { this.list = list; }

        private List<ItemData> Items { get { return (List<ItemData>)Data; } }
        public int Count { get { return Items.Count; } }

        public IEnumerator<ListItem> GetEnumerator()
        {
            return Items.Select(i => new ListItem(Context, list, () => i)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ListItem : ClientObject
    {
        private static readonly string[] BuiltIn = { "ID", "FileRef", "FileLeafRef", "Modified", "Editor" };
        private readonly List list;
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>();

        internal ListItem(ClientRuntimeContext context, List list, Func<ItemData> find) : base(context, find)
        {
            this.list = list;
            FieldValues = new FieldValueDictionary(this);
        }

        private ItemData I { get { return (ItemData)Data; } }
        public int Id { get { return I.Id; } }
        public File File { get { return new File(Context, () => I); } }
        public FieldValueDictionary FieldValues { get; }

        /// <summary>
        /// Modified reads as DateTime and Editor as FieldUserValue; a field the list lacks throws,
        /// and a list field with no value reads null. A value set here is sent by Update or SystemUpdate.
        /// </summary>
        public object this[string fieldName]
        {
            get
            {
                if (changes.TryGetValue(fieldName, out object value)) return value;
                if (fieldName == "ID") return I.Id;
                if (!IsField(fieldName))
                    throw new ArgumentException("Column '" + fieldName + "' does not exist. It may have been deleted by another user.");
                string text = I.Text(fieldName);
                if (text == null) return null;
                if (fieldName == "Modified") return DateTime.Parse(text, CultureInfo.InvariantCulture);
                if (fieldName == "Editor") return new FieldUserValue { LookupValue = text };
                return text;
            }
            set { changes[fieldName] = value; }
        }

        private bool IsField(string name) { return BuiltIn.Contains(name) || list.HasField(name); }

        /// <summary>Writes the set values and stamps Modified and Editor as a user edit, unless they were set.</summary>
        public void Update() { Send(true); }

        /// <summary>Writes the set values and leaves Modified and Editor as they are.</summary>
        public void SystemUpdate() { Send(false); }

        private void Send(bool userEdit)
        {
            var values = new Dictionary<string, object>(changes);
            changes.Clear();
            Context.Enqueue(() =>
            {
                foreach (string name in values.Keys)
                    if (!IsField(name))
                        throw new InvalidOperationException("Column '" + name + "' does not exist. It may have been deleted by another user.");
                // Modified is stamped with local time, where SharePoint records the edit in UTC
                // and the client library returns it as UTC.
                if (userEdit && !values.ContainsKey("Modified")) values["Modified"] = DateTime.Now;
                if (userEdit && !values.ContainsKey("Editor")) values["Editor"] = new FieldUserValue { LookupValue = Context.UserName };
                foreach (var pair in values)
                {
                    object value = pair.Value;
                    I.Set(pair.Key, value is DateTime time ? time.ToString("s") : value is FieldUserValue user ? user.LookupValue : value?.ToString());
                }
                Context.Changed();
            });
        }
    }

    /// <summary>
    /// An item's field values by name, read through the item itself. A value written here stays on
    /// the client, as in the client library: Update and SystemUpdate send only the item's own values.
    /// </summary>
    public class FieldValueDictionary
    {
        private readonly ListItem item;
        private readonly Dictionary<string, object> local = new Dictionary<string, object>();
        internal FieldValueDictionary(ListItem item) { this.item = item; }

        /// <summary>
        /// Only this indexer exists, unlike the Dictionary&lt;string, object&gt; of the client
        /// library, which also offers ContainsKey, TryGetValue and enumeration.
        /// </summary>
        public object this[string fieldName]
        {
            get { return local.TryGetValue(fieldName, out object value) ? value : item[fieldName]; }
            set { local[fieldName] = value; }
        }
    }

    /// <summary>
    /// Only LookupValue is kept, while the client library's FieldUserValue also carries LookupId
    /// and Email.
    /// </summary>
    public class FieldUserValue
    {
        public string LookupValue { get; set; }
    }

    public class Field : ClientObject
    {
        internal Field(ClientRuntimeContext context, Func<FieldData> find) : base(context, find) { }

        internal FieldData F { get { return (FieldData)Data; } }
        public string InternalName { get { return F.Name; } }
        public string StaticName { get { return F.StaticName ?? F.Name; } }
        public string Title { get { return F.DisplayName ?? F.Name; } }
    }

    public class FieldCollection : ClientObject, IEnumerable<Field>
    {
        internal FieldCollection(ClientRuntimeContext context, Func<List<FieldData>> find) : base(context, find) { }

        private List<FieldData> Fields { get { return (List<FieldData>)Data; } }

        /// <summary>Takes Name, StaticName and DisplayName from the schema.</summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            // addToDefaultView and options are ignored and no view changes, unlike the client
            // library, which can add the field to the default view.
            var schema = XElement.Parse(schemaXml);
            var field = new FieldData { Name = (string)schema.Attribute("Name"), StaticName = (string)schema.Attribute("StaticName"), DisplayName = (string)schema.Attribute("DisplayName") };
            return Add(() => field);
        }

        public Field GetByInternalNameOrTitle(string strName)
        {
            return new Field(Context, () => Fields.Find(f => f.Name == strName || f.DisplayName == strName)
                ?? throw new ArgumentException("Invalid field name. {" + strName + "}"));
        }

        /// <summary>Adds a copy of another collection's field, such as a web's column to a list.</summary>
        public Field Add(Field field)
        {
            return Add(() => new FieldData { Name = field.F.Name, StaticName = field.F.StaticName, DisplayName = field.F.DisplayName });
        }

        private Field Add(Func<FieldData> make)
        {
            FieldData added = null;
            Context.Enqueue(() =>
            {
                added = make();
                Fields.Add(added);
                Context.Changed();
            });
            return new Field(Context, () => added);
        }

        public IEnumerator<Field> GetEnumerator()
        {
            return Fields.Select(f => new Field(Context, () => f)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class File : ClientObject
    {
        internal File(ClientRuntimeContext context, Func<ItemData> find) : base(context, find) { }

        public string Name { get { return ((ItemData)Data).FileLeafRef; } }

        /// <summary>The file's content as UTF-8 bytes; a file with no content answers 404.</summary>
        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            var item = context.Store.FindFile(serverRelativeUrl);
            if (item?.Content == null)
                throw new WebException("The remote server returned an error: (404) Not Found.");
            return new FileInformation(new MemoryStream(Encoding.UTF8.GetBytes(item.Content)));
        }
    }

    public class FileInformation
    {
        internal FileInformation(Stream stream) { Stream = stream; }
        public Stream Stream { get; }
    }
}
