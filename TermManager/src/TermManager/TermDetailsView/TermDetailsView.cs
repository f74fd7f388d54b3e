using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.HtmlControls;

namespace TermManager.TermDetailsView
{
    [ToolboxItemAttribute(false)]
    public class TermDetailsView : Microsoft.SharePoint.WebPartPages.WebPart
    {
        // default template for asp.net user control (.ascx)
        private const string _ascxPath = @"~/_CONTROLTEMPLATES/15/TermManager/TermDetailsView/TermDetailsViewUserControl.ascx";

        /// <summary>
        /// Filled by paramCallback from the connected provider; keyed by parameter name.
        /// </summary>
        IDictionary<string, ReadOnlyCollection<string>> _userValues = new Dictionary<string, ReadOnlyCollection<string>>();

        /// <summary>
        /// Prefix for the provider parameter names; the default matches the names used in the
        /// consumer schema.
        /// </summary>
        private string mTreeViewVariable = "TermNode";

        [Browsable(false)]
        [WebPartStorage(Storage.Shared), Category("Miscellaneous"), FriendlyName("TreeViewVariable"), Description("TreeViewVariable"), DefaultValue("")]
        /// <summary>
        /// holds the property value that can be persisted in wikipage or web part gallery.
        /// </summary>
        public string TreeViewVariable 
        {
            get
            {
                return mTreeViewVariable;
            }
            set
            {
                mTreeViewVariable = value;
            }
        }
        
        /// <summary>
        /// Create all your controls here for rendering.
        /// Try to avoid using the RenderWebPart() method.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The "as" cast yields null if the loaded control is another type, and a null is still
            // added below.
            TermDetailsViewUserControl ctrl = Page.LoadControl(_ascxPath) as TermDetailsViewUserControl;

            if (ctrl != null)
            {
                ctrl.WebPartControl = this;
            }

            this.Controls.Add(ctrl);
        }

        public IDictionary<string, ReadOnlyCollection<string>> UserData
        {
            get
            {
                return _userValues;
            }
        }

        [ConnectionConsumer("TermViewDetail connector", "grasp_termtreeview_webpart_consumer")]
        /// <summary>
        /// connectionpoint to connect webparts with TermTreeView webpart. 
        /// Gets a filter id from the consumer webpart and filters the TermTreeView webpart after results.
        /// </summary>
        /// <param name="provider"></param>
        public void SetProvider(IWebPartParameters provider)
        {
            if (provider != null)
            {
                // The callback fills UserData before the lookups below, which read from it right
                // after this call returns.
                provider.GetParametersData(new ParametersCallback(paramCallback));

                // Controls[0] is the user control added in CreateChildControls; it is null when
                // the .ascx did not load as TermDetailsViewUserControl.
                TermDetailsViewUserControl userControl = Controls[0] as TermDetailsViewUserControl;
                // Keys are the tree web part's parameter names prefixed with the configured
                // variable, e.g. "TermNode" gives "TermNode.GUID" and "TermNode.Termstore".
                string guidID = TreeViewVariable + ".GUID";
                string termstoreID = TreeViewVariable + ".Termstore";
                if (userControl != null)   // Get the display control
                {
                    // update details control on connection
                    // read details
                    userControl.setTermData(UserData[termstoreID][0], UserData[guidID][0]);
                }

                // schema to get data for details display from consumer
                PropertyDescriptorCollection col = provider.Schema;

                // The schema names are the provider's property names, which do not follow
                // TreeViewVariable.
                PropertyDescriptor propNodeURI = col.Find("TermNodeURI", false);
                PropertyDescriptor propNodeLabel = col.Find("TermNodeLabel", false);
                PropertyDescriptor propNodeGuid = col.Find("TermNodeGUID", false);
                PropertyDescriptor propNodeTermstore = col.Find("TermNodeTermStore", false);
                // column array used to provide schema values
                PropertyDescriptorCollection cols = new PropertyDescriptorCollection(new PropertyDescriptor[] { propNodeURI, propNodeLabel, propNodeGuid, propNodeTermstore });

                // provide schema info
                provider.SetConsumerSchema(cols);
            }
        }

        /// <summary>
        /// This method will be called once connection handshake is completed. 
        /// </summary>
        /// <param name="parametersData"></param>
        void paramCallback(System.Collections.IDictionary parametersData)
        {
            foreach (System.Collections.DictionaryEntry param in parametersData)
            {
                // Each parameter value is wrapped as a one-element read-only list, so readers take
                // item [0].
                List<string> _dataSource = new List<string>();
                _dataSource.Add((string)param.Value);
                // Dictionary.Add throws on a key already present, so each parameter name can be
                // delivered only once per instance of this web part.
                _userValues.Add((string)param.Key, new ReadOnlyCollection<string>(_dataSource));
            }
        }

        /// <summary>
        /// adds custom tool part to existing toolparts to enable variable name setting
        /// </summary>
        /// <returns></returns>
        public override ToolPart[] GetToolParts()
        {
            // add standard toolpart to save the customproperty entered in the variable textbox
            ToolPart[] toolParts = new ToolPart[3];

            // gets webpart-properties
            WebPartToolPart wptp = new WebPartToolPart();
            // add custom-property-tool
            CustomPropertyToolPart custProp = new CustomPropertyToolPart();

            // add already existing elements
            toolParts[0] = custProp;
            // Order decides display order in the tool pane; the custom part comes last.
            toolParts[1] = wptp;
            // add custom-toolpart now to have it show up the last
            toolParts[2] = new TermTreeDetailsToolPart();

            return toolParts;
        }
    }
}
