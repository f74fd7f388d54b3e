// Stand-in for SharePoint Server 2013 (not SharePoint): fields, content types, features, receivers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Newtonsoft.Json;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Only six of SharePoint's field types are here, with the same numbers; SharePoint's enum has
    /// many more.
    /// </summary>
    public enum SPFieldType { Text = 2, Note = 3, DateTime = 4, Boolean = 8, File = 18, Invalid = 0 }

    [JsonObject(MemberSerialization.OptIn)]
    public class SPField
    {
        [JsonProperty] public Guid Id { get; private set; }
        [JsonProperty] public string InternalName { get; private set; }
        [JsonProperty] public string Title { get; set; }
        [JsonProperty] public SPFieldType Type { get; private set; }
        [JsonProperty] public string TypeAsString { get; private set; }
        [JsonProperty] public string Group { get; set; }
        [JsonProperty] public bool Required { get; set; }

        protected SPField() { }

        internal SPField(string internalName, string title, SPFieldType type)
        {
            Id = Guid.NewGuid(); InternalName = internalName; Title = title; Type = type; TypeAsString = type.ToString();
        }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            Id = Guid.NewGuid(); Fields = fields; TypeAsString = typeName; Title = displayName;
            // The internal name keeps only the letters and digits of the display name. SharePoint
            // escapes other characters instead of dropping them (a space becomes _x0020_).
            InternalName = new string(displayName.Where(char.IsLetterOrDigit).ToArray());
            Type = Enum.TryParse(typeName, out SPFieldType t) ? t : SPFieldType.Invalid;
        }

        public string StaticName => InternalName;
        public SPFieldCollection Fields { get; internal set; }

        /// <summary>Writes the field's changes to the collection it belongs to.</summary>
        public void Update() => Fields.Save();
    }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        readonly List<SPField> fields;
        internal readonly SPWeb Web;
        internal readonly SPList List;

        internal SPFieldCollection(List<SPField> fields, SPWeb web, SPList list) { this.fields = fields; Web = web; List = list; }

        public int Count => fields.Count;

        SPField Find(string name) => fields.FirstOrDefault(f => f.InternalName == name) ?? fields.FirstOrDefault(f => f.Title == name);

        public bool ContainsField(string fieldName) => Find(fieldName) != null;

        public SPField GetField(string strName) => Find(strName)
            ?? throw new ArgumentException("Value does not fall within the expected range.");

        public SPField GetFieldByInternalName(string strName) => fields.FirstOrDefault(f => f.InternalName == strName)
            ?? throw new ArgumentException("Value does not fall within the expected range.");

        public SPField this[string strDisplayName] => fields.FirstOrDefault(f => f.Title == strDisplayName)
            ?? throw new ArgumentException("Value does not fall within the expected range.");

        public SPField this[Guid id] => fields.FirstOrDefault(f => f.Id == id)
            ?? throw new ArgumentException("Value does not fall within the expected range.");

        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
            => Add(new SPField(this, type.ToString(), strDisplayName) { Required = bRequired });

        /// <summary>Adds the field and returns its internal name.</summary>
        public string Add(SPField field)
        {
            if (ContainsField(field.InternalName))
                throw new SPException("A duplicate field name \"" + field.InternalName + "\" was found.");
            field.Fields = this;
            fields.Add(field);
            Save();
            return field.InternalName;
        }

        internal void AddCopy(SPField field)
        {
            if (ContainsField(field.InternalName)) return;
            fields.Add(JsonConvert.DeserializeObject<SPField>(JsonConvert.SerializeObject(field, typeof(SPField), JsonSettings), JsonSettings));
            fields.Last().Fields = this;
        }

        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        { TypeNameHandling = TypeNameHandling.Auto, ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor };

        public void Delete(string strName)
        {
            fields.Remove(GetField(strName));
            Save();
        }

        internal void Save() => FarmData.Save(f =>
        {
            if (List != null) List.Persisted(f).fields = fields; else Web.Persisted(f).fields = fields;
        });

        public IEnumerator<SPField> GetEnumerator() => fields.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct SPContentTypeId
    {
        readonly string id;
        public SPContentTypeId(string id) { this.id = id; }
        public override string ToString() => id;
    }

    public static class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId Document = new SPContentTypeId("0x0101");
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SPContentType
    {
        [JsonProperty] string id;
        /// <summary>
        /// Name cannot be changed here, though SharePoint's content type Name can be set.
        /// </summary>
        [JsonProperty] public string Name { get; private set; }
        [JsonProperty] public string Group { get; set; }
        [JsonProperty] public string Description { get; set; }
        [JsonProperty] internal List<string> fieldLinks = new List<string>();

        SPContentType() { }

        public SPContentType(SPContentTypeId parentContentTypeId, SPContentTypeCollection parentCollection, string name)
        {
            id = parentContentTypeId + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            Name = name; Collection = parentCollection;
        }

        public SPContentTypeId Id => new SPContentTypeId(id);
        internal SPContentTypeCollection Collection;
        public SPFieldLinkCollection FieldLinks => new SPFieldLinkCollection(this);

        /// <summary>The fields its links name, from the web or list that holds it.</summary>
        public SPFieldCollection Fields => new SPFieldCollection(
            fieldLinks.Select(n => (Collection.List?.fields ?? Collection.Web.fields).First(f => f.InternalName == n)).ToList(), Collection.Web, Collection.List);

        public void Update() => Collection.Save();
    }

    public class SPFieldLink
    {
        public SPFieldLink(SPField field) { Name = field.InternalName; }
        public string Name { get; }
    }

    public class SPFieldLinkCollection
    {
        readonly SPContentType contentType;
        internal SPFieldLinkCollection(SPContentType contentType) { this.contentType = contentType; }
        public int Count => contentType.fieldLinks.Count;
        public void Add(SPFieldLink fieldLink) { if (!contentType.fieldLinks.Contains(fieldLink.Name)) contentType.fieldLinks.Add(fieldLink.Name); }
    }

    public class SPContentTypeCollection : IEnumerable<SPContentType>
    {
        readonly List<SPContentType> contentTypes;
        internal readonly SPWeb Web;
        internal readonly SPList List;

        internal SPContentTypeCollection(List<SPContentType> contentTypes, SPWeb web, SPList list)
        {
            this.contentTypes = contentTypes; Web = web; List = list;
            foreach (SPContentType ct in contentTypes) ct.Collection = this;
        }

        public int Count => contentTypes.Count;

        /// <summary>The content type of that name, or null.</summary>
        public SPContentType this[string name] => contentTypes.FirstOrDefault(c => c.Name == name);

        public SPContentType this[SPContentTypeId id] => contentTypes.FirstOrDefault(c => c.Id.ToString() == id.ToString());

        /// <summary>Adds the content type; added to a list, its fields are added to the list too.</summary>
        public SPContentType Add(SPContentType contentType)
        {
            if (this[contentType.Name] != null)
                throw new SPException("A duplicate content type \"" + contentType.Name + "\" was found.");
            if (List != null)
            {
                foreach (SPField field in contentType.Fields) List.Fields.AddCopy(field);
                // The list's copy keeps the ID of the content type it came from. SharePoint gives
                // a list content type a new ID derived from that one.
                contentType = JsonConvert.DeserializeObject<SPContentType>(JsonConvert.SerializeObject(contentType), SPFieldCollection.JsonSettings);
            }
            contentType.Collection = this;
            contentTypes.Add(contentType);
            Save();
            return contentType;
        }

        public void Delete(SPContentTypeId id)
        {
            contentTypes.RemoveAll(c => c.Id.ToString() == id.ToString());
            Save();
        }

        internal void Save() => FarmData.Save(f =>
        {
            if (List != null) { SPList l = List.Persisted(f); l.contentTypes = contentTypes; l.fields = List.fields; }
            else Web.Persisted(f).contentTypes = contentTypes;
        });

        public IEnumerator<SPContentType> GetEnumerator() => contentTypes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SPFeature
    {
        [JsonProperty] public Guid DefinitionId { get; private set; }
        SPFeature() { }
        internal SPFeature(Guid id, object parent) { DefinitionId = id; Parent = parent; }
        /// <summary>The SPSite or SPWeb the feature is active on.</summary>
        public object Parent { get; internal set; }
    }

    /// <summary>The features active on a site or web; activating one runs its receiver's FeatureActivated.</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        readonly List<SPFeature> features;
        readonly object parent;
        readonly Action<FarmData> save;

        internal SPFeatureCollection(List<SPFeature> features, object parent, Action<FarmData> save)
        {
            this.features = features; this.parent = parent; this.save = save;
        }

        public int Count => features.Count;
        public SPFeature this[Guid featureId] => features.FirstOrDefault(f => f.DefinitionId == featureId);

        public SPFeature Add(Guid featureId)
        {
            // Adding a feature that is already active returns it unchanged, where SharePoint
            // throws unless forced. Nothing checks that the feature is installed, and a missing
            // definition only means no receiver runs.
            SPFeature feature = this[featureId];
            if (feature != null) return feature;
            feature = new SPFeature(featureId, parent);
            features.Add(feature);
            FarmData.Save(save);
            SPFeatureDefinition.Run(featureId, feature, (r, p) => r.FeatureActivated(p));
            return feature;
        }

        public void Remove(Guid featureId) => Remove(featureId, false);

        /// <summary>
        /// force is ignored and no receiver runs on removal, whereas SharePoint calls
        /// FeatureDeactivating.
        /// </summary>
        public void Remove(Guid featureId, bool force)
        {
            features.RemoveAll(f => f.DefinitionId == featureId);
            FarmData.Save(save);
        }

        public IEnumerator<SPFeature> GetEnumerator() => features.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Only two of SharePoint's receiver events are here; FeatureDeactivating, FeatureInstalled and
    /// FeatureUpgrading are absent.
    /// </summary>
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
        public SPFeatureDefinition Definition { get; set; }
    }

    /// <summary>The active features that a query found.</summary>
    public class SPFeatureQueryResultCollection : List<SPFeature>
    {
        internal SPFeatureQueryResultCollection(IEnumerable<SPFeature> features) : base(features) { }
    }

    public enum SPEventReceiverStatus { Continue, CancelNoError, CancelWithError, CancelWithRedirectUrl }

    public abstract class SPItemEventReceiver
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
        public virtual void ItemCheckingIn(SPItemEventProperties properties) { }
        public virtual void ItemCheckingOut(SPItemEventProperties properties) { }
        public virtual void ItemUncheckingOut(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
        public virtual void ItemDeleted(SPItemEventProperties properties) { }
    }

    public class SPItemEventProperties
    {
        public SPWeb Web { get; internal set; }
        public SPList List { get; internal set; }
        public SPListItem ListItem { get; internal set; }
        public string AfterUrl { get; internal set; }
        public SPEventReceiverStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public string RedirectUrl { get; set; }
        public bool Cancel
        {
            get => Status != SPEventReceiverStatus.Continue;
            set => Status = value ? SPEventReceiverStatus.CancelWithError : SPEventReceiverStatus.Continue;
        }
    }
}
