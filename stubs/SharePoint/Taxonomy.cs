// Stand-in for SharePoint Server 2013's managed metadata (not SharePoint): term stores, groups,
// term sets, terms and labels. A TaxonomySession reads the farm file; CommitAll writes the store back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Taxonomy
{
    public class TaxonomySession
    {
        public TaxonomySession(SPSite site) : this(site, false) { }

        /// <summary>
        /// Both arguments are ignored in this stub, which loads every term store in the farm file,
        /// unlike SharePoint, which gives the term stores of the managed metadata service
        /// connections of the site's web application.
        /// </summary>
        public TaxonomySession(SPSite site, bool updateCache)
        {
            TermStores = new TermStoreCollection(FarmData.Load().TermStores);
        }

        public TermStoreCollection TermStores { get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class TermStore
    {
        [JsonProperty] public Guid Id { get; private set; }
        [JsonProperty] public string Name { get; set; }
        [JsonProperty] public int DefaultLanguage { get; set; }
        [JsonProperty] public int WorkingLanguage { get; set; }
        [JsonProperty] List<int> languages = new List<int>();
        [JsonProperty] internal List<Group> groups = new List<Group>();

        TermStore() { }

        internal TermStore(string name, int defaultLanguage, List<int> languages)
        {
            Id = Guid.NewGuid(); Name = name; DefaultLanguage = WorkingLanguage = defaultLanguage; this.languages = languages;
        }

        internal void Link()
        {
            foreach (Group g in groups) g.Link(this);
        }

        public ReadOnlyCollection<int> Languages => languages.AsReadOnly();
        public GroupCollection Groups => new GroupCollection(groups);

        public Group CreateGroup(string name) => CreateGroup(name, Guid.NewGuid());

        public Group CreateGroup(string name, Guid groupId)
        {
            var group = new Group(groupId, name);
            group.Link(this);
            groups.Add(group);
            return group;
        }

        public Group GetGroup(Guid id) => groups.FirstOrDefault(g => g.Id == id);

        internal IEnumerable<TermSet> AllTermSets => groups.SelectMany(g => g.termSets);
        internal IEnumerable<Term> AllTerms => AllTermSets.SelectMany(s => s.AllTerms);

        public TermSet GetTermSet(Guid termSetId) => AllTermSets.FirstOrDefault(s => s.Id == termSetId);
        public Term GetTerm(Guid termId) => AllTerms.FirstOrDefault(t => t.Id == termId);
        public Term GetTerm(Guid termSetId, Guid termId) => GetTermSet(termSetId)?.GetTerm(termId);

        /// <summary>
        /// trimUnavailable is ignored in this stub, so terms that are not available for tagging are
        /// returned as well, unlike SharePoint, which leaves them out when it is true.
        /// </summary>
        public TermCollection GetTerms(string termLabel, bool trimUnavailable)
            => new TermCollection(AllTerms.Where(t => t.HasLabel(termLabel, WorkingLanguage)).ToList());

        /// <summary>
        /// trimUnavailable is ignored here too, unlike SharePoint, which drops terms that are not
        /// available for tagging when it is true.
        /// </summary>
        public TermCollection GetTermsWithCustomProperty(string customPropertyName, string customPropertyValue, bool trimUnavailable)
            => new TermCollection(AllTerms.Where(t => t.customProperties.TryGetValue(customPropertyName, out string v) && v == customPropertyValue).ToList());

        public TermSetCollection GetTermSetsWithCustomProperty(string customPropertyName)
            => new TermSetCollection(AllTermSets.Where(s => s.customProperties.ContainsKey(customPropertyName)).ToList());

        /// <summary>Writes this store, as it is now, to the farm file.</summary>
        public void CommitAll() => FarmData.Save(f => FarmData.Replace(f.TermStores, this, s => s.Id == Id));
    }

    [JsonObject(MemberSerialization.OptIn)]
    public abstract class TaxonomyItem
    {
        [JsonProperty] public Guid Id { get; internal set; }
        [JsonProperty] internal string name;
        [JsonProperty] public DateTime CreatedDate { get; internal set; }
        [JsonProperty] public DateTime LastModifiedDate { get; internal set; }

        internal void Init(Guid id, string name)
        {
            Id = id; this.name = name; CreatedDate = LastModifiedDate = DateTime.UtcNow;
        }

        public virtual string Name { get => name; set { name = value; Touch(); } }
        public TermStore TermStore { get; internal set; }
        public abstract void Delete();
        internal void Touch() => LastModifiedDate = DateTime.UtcNow;
    }

    public class Group : TaxonomyItem
    {
        [JsonProperty] public string Description { get; set; }
        [JsonProperty] internal List<TermSet> termSets = new List<TermSet>();

        Group() { }
        internal Group(Guid id, string name) { Init(id, name); }

        internal void Link(TermStore store)
        {
            TermStore = store;
            foreach (TermSet s in termSets) s.Link(this);
        }

        public TermSetCollection TermSets => new TermSetCollection(termSets);

        public TermSet CreateTermSet(string name) => CreateTermSet(name, Guid.NewGuid());

        public TermSet CreateTermSet(string name, Guid newTermSetId)
        {
            var set = new TermSet(newTermSetId, name);
            set.Link(this);
            termSets.Add(set);
            return set;
        }

        public override void Delete() => TermStore.groups.Remove(this);
    }

    public abstract class TermSetItem : TaxonomyItem
    {
        [JsonProperty] internal Dictionary<string, string> customProperties = new Dictionary<string, string>();
        [JsonProperty] internal List<Term> terms = new List<Term>();
        [JsonProperty] public bool IsAvailableForTagging { get; set; } = true;
        [JsonProperty] public string Owner { get; set; }

        public ReadOnlyDictionary<string, string> CustomProperties => new ReadOnlyDictionary<string, string>(customProperties);
        public TermCollection Terms => new TermCollection(terms);

        public void SetCustomProperty(string name, string value) { customProperties[name] = value; Touch(); }

        public bool DeleteCustomProperty(string name) { Touch(); return customProperties.Remove(name); }

        public Term CreateTerm(string name, int lcid) => CreateTerm(name, lcid, Guid.NewGuid());

        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            var term = new Term(newTermId, name, lcid);
            term.Link(this as TermSet ?? ((Term)this).TermSet, this as Term);
            terms.Add(term);
            Touch();
            return term;
        }
    }

    public class TermSet : TermSetItem
    {
        [JsonProperty] public string Description { get; set; }

        TermSet() { }
        internal TermSet(Guid id, string name) { Init(id, name); }

        internal void Link(Group group)
        {
            Group = group; TermStore = group.TermStore;
            foreach (Term t in terms) t.Link(this, null);
        }

        public Group Group { get; private set; }

        internal IEnumerable<Term> AllTerms => terms.SelectMany(t => new[] { t }.Concat(t.Descendants));

        public Term GetTerm(Guid termId) => AllTerms.FirstOrDefault(t => t.Id == termId);

        public TermCollection GetAllTerms() => new TermCollection(AllTerms.ToList());

        public TermCollection GetTerms(string termLabel, bool trimUnavailable) => GetTerms(termLabel, TermStore.WorkingLanguage, trimUnavailable);

        public TermCollection GetTerms(string termLabel, int lcid, bool trimUnavailable)
            => new TermCollection(AllTerms.Where(t => t.HasLabel(termLabel, lcid) && (!trimUnavailable || t.IsAvailableForTagging)).ToList());

        public override void Delete() => Group.termSets.Remove(this);
    }

    public class Term : TermSetItem
    {
        [JsonProperty] internal List<Label> labels = new List<Label>();
        [JsonProperty] Dictionary<int, string> descriptions = new Dictionary<int, string>();

        Term() { }

        internal Term(Guid id, string name, int lcid)
        {
            Init(id, null);
            labels.Add(new Label(name, lcid, true) { Term = this });
        }

        internal void Link(TermSet set, Term parent)
        {
            TermSet = set; Parent = parent; TermStore = set.TermStore;
            foreach (Label l in labels) l.Term = this;
            foreach (Term t in terms) t.Link(set, this);
        }

        internal IEnumerable<Term> Descendants => terms.SelectMany(t => new[] { t }.Concat(t.Descendants));

        internal bool HasLabel(string value, int lcid)
            => labels.Any(l => l.Language == lcid && string.Equals(l.Value, value, StringComparison.OrdinalIgnoreCase));

        /// <summary>The default label in the store's working language, else in its default language, else any.</summary>
        public override string Name
        {
            get => GetDefaultLabel(TermStore.WorkingLanguage) ?? GetDefaultLabel(TermStore.DefaultLanguage) ?? labels.FirstOrDefault()?.Value;
            set
            {
                Label label = labels.FirstOrDefault(l => l.IsDefaultForLanguage && l.Language == TermStore.WorkingLanguage);
                if (label == null) CreateLabel(value, TermStore.WorkingLanguage, true); else label.Value = value;
                Touch();
            }
        }

        public Term Parent { get; private set; }
        public TermSet TermSet { get; private set; }
        public int TermsCount => terms.Count;
        public LabelCollection Labels => new LabelCollection(labels);
        public string GetDefaultLabel(int lcid) => labels.FirstOrDefault(l => l.Language == lcid && l.IsDefaultForLanguage)?.Value;

        /// <summary>Adds a label; a new default label for a language makes the old one a synonym.</summary>
        public Label CreateLabel(string labelName, int lcid, bool isDefault)
        {
            var label = new Label(labelName, lcid, false) { Term = this };
            labels.Add(label);
            if (isDefault || !labels.Any(l => l.Language == lcid && l.IsDefaultForLanguage)) label.SetAsDefaultForLanguage();
            Touch();
            return label;
        }

        public string GetDescription() => GetDescription(TermStore.WorkingLanguage);
        public string GetDescription(int lcid) => descriptions.TryGetValue(lcid, out string d) ? d : "";

        public void SetDescription(string description, int lcid) { descriptions[lcid] = description; Touch(); }

        List<Term> Siblings => Parent != null ? Parent.terms : TermSet.terms;

        /// <summary>Moves the term, with its children, under another term of any term set.</summary>
        public void Move(Term newParentTerm) { Siblings.Remove(this); newParentTerm.terms.Add(this); Link(newParentTerm.TermSet, newParentTerm); Touch(); }

        /// <summary>Moves the term, with its children, to the top of a term set.</summary>
        public void Move(TermSet newTermSet) { Siblings.Remove(this); newTermSet.terms.Add(this); Link(newTermSet, null); Touch(); }

        public override void Delete() => Siblings.Remove(this);
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Label
    {
        [JsonProperty] string value;
        [JsonProperty] public int Language { get; private set; }
        [JsonProperty] public bool IsDefaultForLanguage { get; private set; }

        Label() { }
        internal Label(string value, int language, bool isDefault) { this.value = value; Language = language; IsDefaultForLanguage = isDefault; }

        public Term Term { get; internal set; }
        public string Value { get => value; set { this.value = value; Term?.Touch(); } }

        public void SetAsDefaultForLanguage()
        {
            foreach (Label l in Term.labels.Where(l => l.Language == Language)) l.IsDefaultForLanguage = false;
            IsDefaultForLanguage = true;
        }

        /// <summary>Removes the label; a default label can't be deleted.</summary>
        public void Delete()
        {
            if (IsDefaultForLanguage) throw new InvalidOperationException("The default label of a term can't be deleted.");
            Term.labels.Remove(this);
            Term.Touch();
        }
    }

    /// <summary>A read-only view of taxonomy items, by position, name or id.</summary>
    public abstract class TaxonomyItemCollection<T> : IEnumerable<T> where T : TaxonomyItem
    {
        readonly IList<T> items;
        protected TaxonomyItemCollection(IList<T> items) { this.items = items; }
        public int Count => items.Count;
        public T this[int index] => items[index];
        public T this[Guid id] => items.FirstOrDefault(i => i.Id == id) ?? throw new ArgumentOutOfRangeException(nameof(id));
        public T this[string name] => items.FirstOrDefault(i => i.Name == name) ?? throw new ArgumentOutOfRangeException(nameof(name));
        public IEnumerator<T> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TermCollection : TaxonomyItemCollection<Term> { internal TermCollection(IList<Term> items) : base(items) { } }
    public class TermSetCollection : TaxonomyItemCollection<TermSet> { internal TermSetCollection(IList<TermSet> items) : base(items) { } }
    public class GroupCollection : TaxonomyItemCollection<Group> { internal GroupCollection(IList<Group> items) : base(items) { } }

    public class TermStoreCollection : IEnumerable<TermStore>
    {
        readonly List<TermStore> stores;
        internal TermStoreCollection(List<TermStore> stores) { this.stores = stores; }
        public int Count => stores.Count;
        public TermStore this[int index] => stores[index];
        public TermStore this[string name] => stores.FirstOrDefault(s => s.Name == name) ?? throw new ArgumentOutOfRangeException(nameof(name));
        public TermStore this[Guid id] => stores.FirstOrDefault(s => s.Id == id) ?? throw new ArgumentOutOfRangeException(nameof(id));
        public IEnumerator<TermStore> GetEnumerator() => stores.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LabelCollection : IEnumerable<Label>
    {
        readonly IList<Label> labels;
        internal LabelCollection(IList<Label> labels) { this.labels = labels; }
        public int Count => labels.Count;
        public Label this[int index] => labels[index];
        public Label this[string value] => labels.FirstOrDefault(l => l.Value == value) ?? throw new ArgumentOutOfRangeException(nameof(value));
        public IEnumerator<Label> GetEnumerator() => labels.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A managed metadata field: the term store (SspId), term set and anchor term it is bound to.</summary>
    public class TaxonomyField : SPField
    {
        [JsonProperty] public Guid SspId { get; set; }
        [JsonProperty] public Guid TermSetId { get; set; }
        [JsonProperty] public Guid AnchorId { get; set; }
        [JsonProperty] public bool AllowMultipleValues { get; set; }

        TaxonomyField() { }
        public TaxonomyField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }
}
