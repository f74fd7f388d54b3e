// Stand-in for SharePoint Server 2013 (not SharePoint): lists, items, folders and files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Newtonsoft.Json;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Only two of SharePoint's list templates are here, with their numbers.
    /// </summary>
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    [JsonObject(MemberSerialization.OptIn)]
    public class SPList
    {
        [JsonProperty] public Guid ID { get; private set; }
        [JsonProperty] public string Title { get; set; }
        [JsonProperty] public string Description { get; set; }
        [JsonProperty] public SPListTemplateType BaseTemplate { get; private set; }
        [JsonProperty] string folderName;
        [JsonProperty] int lastItemId;
        [JsonProperty] internal List<SPListItem> items = new List<SPListItem>();
        [JsonProperty] internal List<SPField> fields = new List<SPField>();
        [JsonProperty] internal List<SPContentType> contentTypes = new List<SPContentType>();

        SPList() { }

        internal SPList(string title, string description, SPListTemplateType template)
        {
            ID = Guid.NewGuid(); Title = title; Description = description; BaseTemplate = template;
            folderName = new string(title.Where(char.IsLetterOrDigit).ToArray());
            // A new list gets only these two fields; SharePoint lists come with many more, such as
            // ID, Created and Modified.
            fields.Add(new SPField("Title", "Title", SPFieldType.Text));
            fields.Add(new SPField("FileLeafRef", "Name", SPFieldType.File));
        }

        internal void Link(SPWeb web)
        {
            ParentWeb = web;
            foreach (SPField field in fields) field.Fields = Fields;
            foreach (SPListItem item in items) item.ParentList = this;
        }

        public SPWeb ParentWeb { get; private set; }
        /// <summary>
        /// The folder sits right under the web even for a generic list, which SharePoint places
        /// under Lists/.
        /// </summary>
        public SPFolder RootFolder => new SPFolder(this, folderName);
        public SPListItemCollection Items => new SPListItemCollection(items);
        public SPFieldCollection Fields => new SPFieldCollection(fields, ParentWeb, this);
        public SPContentTypeCollection ContentTypes => new SPContentTypeCollection(contentTypes, ParentWeb, this);

        internal SPList Persisted(FarmData farm) => ParentWeb.Persisted(farm).lists.First(l => l.ID == ID);

        public SPListItem GetItemById(int id)
        {
            SPListItem item = items.FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        internal SPListItem NewItem()
        {
            var item = new SPListItem(++lastItemId) { ParentList = this };
            items.Add(item);
            return item;
        }

        /// <summary>
        /// Runs the "-ing" receivers (a cancel undoes the change and throws SPException with the
        /// receiver's message), writes the item to the farm file, then runs the "-ed" receivers.
        /// </summary>
        internal void Save(SPListItem item, bool adding, Action undo)
        {
            var properties = new SPItemEventProperties { Web = ParentWeb, List = this, ListItem = adding ? null : item, AfterUrl = item.Url };
            if (!SPFeatureDefinition.FireItemEvent(this, adding ? "ItemAdding" : "ItemUpdating", properties))
            {
                undo?.Invoke();
                throw new SPException(properties.ErrorMessage);
            }
            FarmData.Save(f =>
            {
                SPList stored = Persisted(f);
                stored.lastItemId = Math.Max(stored.lastItemId, lastItemId);
                FarmData.Replace(stored.items, item, i => i.ID == item.ID);
            });
            properties.ListItem = item;
            SPFeatureDefinition.FireItemEvent(this, adding ? "ItemAdded" : "ItemUpdated", properties);
        }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public int Count => web.lists.Count;

        public SPList this[string strListName] => web.lists.FirstOrDefault(l => l.Title == strListName)
            ?? throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");

        public SPList this[Guid uniqueID] => GetList(uniqueID, true);

        public SPList GetList(Guid uniqueID, bool fetchMetadata) => web.lists.FirstOrDefault(l => l.ID == uniqueID)
            ?? throw new SPException("List does not exist. The page you selected contains a list that does not exist.");

        /// <summary>
        /// A title already used on the web is not refused, unlike SharePoint, which throws
        /// SPException.
        /// </summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            var list = new SPList(title, description, templateType);
            list.Link(web);
            web.lists.Add(list);
            FarmData.Save(f => web.Persisted(f).lists.Add(list));
            return list.ID;
        }

        public IEnumerator<SPList> GetEnumerator() => web.lists.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SPListItem
    {
        [JsonProperty] public int ID { get; private set; }
        [JsonProperty] internal Dictionary<string, object> values = new Dictionary<string, object>();
        [JsonProperty] internal SPFile file;

        SPListItem() { }
        internal SPListItem(int id) { ID = id; }

        SPList parentList;
        public SPList ParentList
        {
            get => parentList;
            internal set { parentList = value; if (file != null) file.Item = this; }
        }

        public SPFieldCollection Fields => ParentList.Fields;
        public SPFile File => file;
        public string Name => file?.Name ?? Title;
        public string Title => this["Title"] as string;
        public string Url => file?.Url;

        /// <summary>A field's value by internal, static or display name.</summary>
        public object this[string fieldName]
        {
            get { values.TryGetValue(Fields.GetField(fieldName).InternalName, out object value); return value; }
            set { values[Fields.GetField(fieldName).InternalName] = value; }
        }

        /// <summary>Whether the request's user holds these rights (see SPWeb's userPermissions).</summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            string user = SPContext.Current?.UserName;
            return user == null || ParentList.ParentWeb.userPermissions.TryGetValue(user, out SPBasePermissions rights) && (rights & permissionMask) == permissionMask;
        }

        public void Update() => ParentList.Save(this, false, null);
        /// <summary>
        /// All three save alike: nothing marks a system update as different, and
        /// incrementListItemVersion is ignored.
        /// </summary>
        public void SystemUpdate() => ParentList.Save(this, false, null);
        public void SystemUpdate(bool incrementListItemVersion) => ParentList.Save(this, false, null);
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        readonly List<SPListItem> items;
        internal SPListItemCollection(List<SPListItem> items) { this.items = items; }
        public int Count => items.Count;
        public SPListItem this[int index] => items[index];
        public IEnumerator<SPListItem> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPFolder
    {
        readonly SPList list;
        internal SPFolder(SPList list, string name) { this.list = list; Name = name; }
        public string Name { get; }
        public string Url => Name;
        public string ServerRelativeUrl => (list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Name);
        public SPFileCollection Files => new SPFileCollection(list);
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SPFile
    {
        [JsonProperty] public string Name { get; private set; }
        [JsonProperty] byte[] content;

        SPFile() { }
        internal SPFile(string name, byte[] content) { Name = name; this.content = content; }

        public SPListItem Item { get; internal set; }
        public string Url => Item.ParentList.RootFolder.Url + "/" + Name;
        public string ServerRelativeUrl => Item.ParentList.RootFolder.ServerRelativeUrl + "/" + Name;
        public long Length => content.LongLength;
        public byte[] OpenBinary() => (byte[])content.Clone();
        public Stream OpenBinaryStream() => new MemoryStream(content, false);
    }

    public class SPFileCollection
    {
        readonly SPList list;
        internal SPFileCollection(SPList list) { this.list = list; }

        public SPFile Add(string urlOfFile, byte[] file) => Add(urlOfFile, file, true);

        public SPFile Add(string urlOfFile, Stream file) { var m = new MemoryStream(); file.CopyTo(m); return Add(urlOfFile, m.ToArray(), true); }

        /// <summary>Adds the file as a new item, or replaces the content of the item holding a file of that name.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            // Only the URL's last segment counts, so any folder it names is ignored and the file
            // goes into the list's root folder.
            string name = urlOfFile.Split('/').Last();
            SPListItem item = list.items.FirstOrDefault(i => i.File != null && i.File.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (item != null && !overwrite)
                throw new SPException("A file with the name " + name + " already exists.");
            bool adding = item == null;
            item = item ?? list.NewItem();
            SPFile old = item.file;
            item.file = new SPFile(name, file) { Item = item };
            item.values["FileLeafRef"] = name;
            list.Save(item, adding, () => { if (adding) list.items.Remove(item); else item.file = old; });
            return item.File;
        }
    }
}
