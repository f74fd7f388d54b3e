/*
 * Hosts a term tree user control on a SharePoint page and offers a selected term to connected web
 * parts as named parameters. CreateChildControls loads the control from a fixed template path and
 * hands it a reference back to this web part. The four TermNode properties hold the values that
 * GetParametersData passes to consumers, with keys prefixed by FilterVariable. Schema and
 * SetConsumerSchema describe those same four properties by looking them up by name. The term
 * store, group and term set identifiers are saved in shared web part storage and start as empty
 * Guid strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace TermManager.TermTreeView
{
	[ToolboxItemAttribute(false)]
    public class TermTreeView : Microsoft.SharePoint.WebPartPages.WebPart, IWebPartParameters
	{
		#region Properties

		public bool SearchMode
		{
			get { return _searchMode; }
			set { _searchMode = value; }
		}

		#region CSS Classes

        public string DialogCSS
        {
            get { return _dialogCSS;}
            set { _dialogCSS = value; }
        }
	    #endregion

		#region SELECTED TERM INFO
		[DefaultValue("")]
		[Category("Miscellaneous")]
		[FriendlyName("Termstore")]
		[Description("Termstore")]
		[Browsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string TermStore
		{
			get { return _termstore; }
			set { _termstore = value; }
		}
		[FriendlyName("GroupName")]
		[Description("Group name")]
		[Category("Miscellaneous")]
		[DefaultValue("")]
		[Browsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string Group
		{
			get { return _group; }
			set { _group = value; }
		}
		[FriendlyName("Termset")]
		[Description("Termset")]
		[Category("Miscellaneous")]
		[DefaultValue("")]
		[Browsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string TermSet
		{
			get { return _termset; }
			set { _termset = value; }
		}

		[FriendlyName("Term")]
		[Description("Term")]
		[Category("Miscellaneous")]
		[DefaultValue("")]
		[Browsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string Term
		{
			get { return _term; }
			set { _term = value; }
		}
		[FriendlyName("FilterVariable")]
		[Description("FilterVariable")]
		[Category("Miscellaneous")]
		[DefaultValue("")]
		[Browsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string FilterVariable
		{
			get
			{
				// A null or empty value falls back to "TermNode", so by default the parameter keys
				// line up with the TermNode property names.
				if (_filtervariable == null || _filtervariable == "") return "TermNode";
				else return _filtervariable;
			}
			set { _filtervariable = value; }
		}
		[FriendlyName("DoPostbackOnSelect")]
		[Description("Do postback on select")]
		[Category("Miscellaneous")]
		[DefaultValue(true)]
		[Browsable(false)]
		[WebPartStorage(Storage.Shared)]
		public bool DoPostbackOnSelect
		{
			get { return _doPostbackOnSelect; }
			set { _doPostbackOnSelect = value; }
		}

        /// <summary>
        /// Each value must match a public property name exactly, because TypeDescriptor Find is
        /// called with case-sensitive matching. If a property is renamed and its constant is not,
        /// Find returns null instead of a descriptor.
        /// </summary>
        private const string TERM_NODE_URI = "TermNodeURI";
        private const string TERM_NODE_LABEL = "TermNodeLabel";
        private const string TERM_NODE_GUID = "TermNodeGUID";
        private const string TERM_NODE_TERMSTORE = "TermNodeTermStore";
	    /// <summary>
	    /// The leading tilde resolves against the web application root, and the path points into
	    /// the SharePoint 15 control templates folder.
	    /// </summary>
	    private const string _ascxPath = @"~/_CONTROLTEMPLATES/15/TermManager/TermTreeView/TermTreeViewUserControl.ascx";

	    public string SelectedNode
	    {
	        get; set;
	    }

        public TermTreeViewUserControl TermViewControl
	    {
	        get
	        {
	            return _control;
	        }
	    }
        protected override void CreateChildControls()
        {

            // The "as" cast gives null if the loaded template is not a TermTreeViewUserControl,
            // and then the back-reference below is skipped.
            _control = Page.LoadControl(_ascxPath) as TermTreeViewUserControl;

            if (_control != null)
            {
                // The reference is set before Controls.Add, so the control already holds its web
                // part when it joins the page lifecycle.
                _control.WebPartControl = this;
            }
            Controls.Add(_control);
        
        }
        #endregion
        #endregion

		#region Schema implementation
		#region Properties
		public string TermNodeURI { get; set; }
		public string TermNodeLabel { get; set; }
		public string TermNodeGUID { get; set; }
        public string TermNodeTermStore { get; set; }	
		/// <summary>
		/// The collection is built again on every read, in the order URI, Label, GUID, Termstore,
		/// which is the same order SetConsumerSchema uses.
		/// </summary>
		public PropertyDescriptorCollection Schema
		{
			get
			{
				PropertyDescriptor termNodeURISchema = TypeDescriptor.GetProperties(this).Find(TERM_NODE_URI, false);
				PropertyDescriptor termNodeLabelSchema = TypeDescriptor.GetProperties(this).Find(TERM_NODE_LABEL, false);
				PropertyDescriptor termNodeGUIDSchema = TypeDescriptor.GetProperties(this).Find(TERM_NODE_GUID, false);
                PropertyDescriptor termNodeTermstoreSchema = TypeDescriptor.GetProperties(this).Find(TERM_NODE_TERMSTORE, false);

				return new PropertyDescriptorCollection(new PropertyDescriptor[] { termNodeURISchema, termNodeLabelSchema, termNodeGUIDSchema, termNodeTermstoreSchema});
			}
		}
		#endregion
		#region IWebPartParameters implementation
		/// <summary>
		/// The incoming schema is not read. This method only appends this web part's four
		/// descriptors to it.
		/// </summary>
		public void SetConsumerSchema(System.ComponentModel.PropertyDescriptorCollection schema)
		{
			PropertyDescriptor termNodeURISchema = TypeDescriptor.GetProperties(this).Find(TERM_NODE_URI, false);
			PropertyDescriptor termNodeLabelSchema = TypeDescriptor.GetProperties(this).Find(TERM_NODE_LABEL, false);
			PropertyDescriptor termNodeGUIDSchema = TypeDescriptor.GetProperties(this).Find(TERM_NODE_GUID, false);
            PropertyDescriptor termNodeTermstoreSchema = TypeDescriptor.GetProperties(this).Find(TERM_NODE_TERMSTORE, false);

			schema.Add(termNodeURISchema);
			schema.Add(termNodeLabelSchema);
			schema.Add(termNodeGUIDSchema);
            schema.Add(termNodeTermstoreSchema);
		}

		/// <summary>
		/// A new dictionary is built on each call and passed to the callback straight away, so the
		/// callback sees the TermNode values as they are at that moment.
		/// </summary>
		public void GetParametersData(System.Web.UI.WebControls.WebParts.ParametersCallback callback)
		{
			System.Collections.IDictionary parameters = new System.Collections.Generic.Dictionary<string, string>();

			// With the default prefix the keys come out as "TermNode.URI", "TermNode.Label",
			// "TermNode.GUID" and "TermNode.Termstore", the schema's property names with a dot.
			// The suffixes differ, so Dictionary.Add never meets a duplicate key. Any value may be
			// null.
			parameters.Add(FilterVariable + ".URI", TermNodeURI);
			parameters.Add(FilterVariable + ".Label", TermNodeLabel);
			parameters.Add(FilterVariable + ".GUID", TermNodeGUID);
			parameters.Add(FilterVariable + ".Termstore", TermNodeTermStore);

			callback.Invoke(parameters);
		}

		/// <summary>
		/// Returning this makes the web part both the connection provider and the
		/// IWebPartParameters implementation that consumers read from.
		/// </summary>
		[System.Web.UI.WebControls.WebParts.ConnectionProvider("TermTreeView connector", "grasp_termtreeview_webpart_provider")]
		public IWebPartParameters SetConnectionInterface()
		{
			return this;
		}


		/// <summary>
		/// Consumers may receive empty values and the "all" value, but never more than one value
		/// per parameter.
		/// </summary>
		public bool AllowEmptyValue
		{
			get { return true; }
		}

		public bool AllowMultipleValues
		{
			get { return false; }
		}

		public bool AllowAllValue
		{
			get { return true; }
		}
		#endregion
		#endregion

		#region Constructor
		/// <summary>
		/// Term and FilterVariable start as null. The FilterVariable getter supplies its fallback,
		/// and DoPostbackOnSelect starts as true, which matches its DefaultValue attribute.
		/// </summary>
		public TermTreeView()
	    {
	        _termstore = Guid.Empty.ToString();
	        _group = Guid.Empty.ToString();
	        _termset = Guid.Empty.ToString();
	        _searchMode = false;
	        _doPostbackOnSelect = true;
	        _dialogCSS = "";

	    }
		#endregion
		#region private fields
		private string _termstore;
		private string _group;
		private string _termset;
		private string _term;
		private string _filtervariable;
		private bool _searchMode;
        private string _dialogCSS;
		private bool _doPostbackOnSelect;
		private TermTreeViewUserControl _control;
		#endregion
		#region Tool parts
		public override ToolPart[] GetToolParts()
		{
			// The order of the array is the order the tool pane shows: custom properties first,
			// then the standard web part settings, then the term tree tool part.
			ToolPart[] toolparts = new ToolPart[3];
			WebPartToolPart standardparts = new WebPartToolPart();
			CustomPropertyToolPart customproperties = new CustomPropertyToolPart();
		
			toolparts[0] = customproperties;
			toolparts[1] = standardparts;
			toolparts[2] = new TermTreeViewToolPart();

			return toolparts;
		}
		#endregion
	}
}
