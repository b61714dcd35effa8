/*
 * Shows a per-update summary from vwUpdateSummary, optionally narrowed by the StatusFilter value
 * left in PageStatus by the page that transferred here. Page_Load chooses the query, caption and
 * default sort on the first request and passes them to the inherited grid helpers before binding.
 * When a row command fires, dgItemCommand stores that row's update ID and title in pageStatus and
 * transfers to UpdateStatusForServers.aspx, which can read them the same way this page reads its
 * caller's state.
 */
namespace WsusRollupViewer
{
    using WsusRollupViewer;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    /// <summary>
    ///		Summary description for ServerUpdateStatus.
    /// </summary>
    public class ServerUpdateStatus : DataTransferHelper
    {
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.DataGrid UpdateSummaryDataGrid_All;
        protected System.Web.UI.WebControls.Label PageCaption;

        private Hashtable parentPageStatus = null;

        private const string ServerUpdateSummaryQuery = "select * from vwUpdateSummary";
        private const string ServerUpdateSummaryFilterByFailedQuery = "select * from vwUpdateSummary where Failed != '0'";
        private const string ServerUpdateSummaryFilterByUnknownQuery = "select * from vwUpdateSummary where Unknown != '0'";
        private const string ServerUpdateSummaryFilterByNotInstalledQuery = "select * from vwUpdateSummary where (InstalledPendingReboot !=0 or NotInstalled != 0 or Downloaded != 0)";
        private string[] ServerUpdateSummaryQueryIdentityColumns = new string[] { "UpdateID" };
        /// <summary>
        /// These are instance fields rather than constants because the Failed filter replaces them
        /// before SetSortColumnForGrid; the defaults sort by Title ascending.
        /// </summary>
        private string ServerUpdateSummaryQueryDefaultSortColumn = "Title";
        private string ServerUpdateSummaryQueryDefaultSortOrder = "ASC";

        private void Page_Load(object sender, System.EventArgs e)
        {
            // Postbacks return at once; paging and sorting are then handled by the inherited
            // handlers.
            if (base.IsPostBack == true)
            {
                return;
            }
            // Retrieve the pageStatus context object
            parentPageStatus = (( DataTransferHelper ) this.Context.Handler ).PageStatus;

            // First time the page is loaded
            InitializeStateForDataGrid(this.UpdateSummaryDataGrid_All);
            String queryToUse = ServerUpdateSummaryQuery;
            // Without a StatusFilter key, the unfiltered query and the caption from the markup are
            // used.
            if (parentPageStatus.Contains("StatusFilter")) {
                string statusFilter = (string)parentPageStatus["StatusFilter"];
                switch(statusFilter) {
                    case "Failed":
                        PageCaption.Text = "Updates with computer errors report";
                        queryToUse = ServerUpdateSummaryFilterByFailedQuery;
                        // Failed rows are listed with the highest failure count first.
                        ServerUpdateSummaryQueryDefaultSortColumn = "Failed";
                        ServerUpdateSummaryQueryDefaultSortOrder = "DESC";
                        break;
                    case "NoStatus":
                        PageCaption.Text = "Updates with unknown status report";
                        queryToUse = ServerUpdateSummaryFilterByUnknownQuery;
                        break;
                    case "NotInstalled":
                        PageCaption.Text = "Updates needed by computers report";
                        queryToUse = ServerUpdateSummaryFilterByNotInstalledQuery;
                        break;
                    default:
                        // "All" or something we don't understand, so, use the default
                        break;

                }
            }
            SetCurrentQueryForDataGrid(this.UpdateSummaryDataGrid_All, queryToUse);
            SetIdentityColumnsForDataGrid(this.UpdateSummaryDataGrid_All, ServerUpdateSummaryQueryIdentityColumns);
            SetSortColumnForGrid(this.UpdateSummaryDataGrid_All, ServerUpdateSummaryQueryDefaultSortColumn, ServerUpdateSummaryQueryDefaultSortOrder);

            // On a false result the grid is hidden rather than rendered.
            if (!ExecuteQueryAndBindToGrid(this.UpdateSummaryDataGrid_All))
            {
                // re-enable the label widget for rendering
                this.UpdateSummaryDataGrid_All.Visible = false;
            }
            else
            {
                this.UpdateSummaryDataGrid_All.Visible = true;
            }
        }

        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent attaches the grid handlers and Page_Load before base.OnInit runs.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        
        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.UpdateSummaryDataGrid_All.ItemCommand += new System.Web.UI.WebControls.DataGridCommandEventHandler(this.dgItemCommand);
            this.UpdateSummaryDataGrid_All.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgPageIndexChanged);
            this.UpdateSummaryDataGrid_All.SortCommand += new System.Web.UI.WebControls.DataGridSortCommandEventHandler(this.dgSortCommand);
            this.UpdateSummaryDataGrid_All.SelectedIndexChanged += new System.EventHandler(this.dgSelectedIndexChanged);

            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion

        private void dgPageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
        {
            this.PageIndexChangedHandler(source, e);
        }

        private void dgSelectedIndexChanged(object sender, System.EventArgs e)
        {
        }

        private void dgSortCommand(object source, System.Web.UI.WebControls.DataGridSortCommandEventArgs e)
        {
            this.SortHandler(source, e);
        }

        /// <summary>
        /// Any command raised from a data row leads to the drill-down; commands from header, footer
        /// or pager rows are ignored.
        /// </summary>
        private void dgItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
        {
            if ((e.Item.ItemType != ListItemType.Item) && (e.Item.ItemType != ListItemType.AlternatingItem))
            {
                return;
            }

            // Cell 0 is taken to hold the update ID as plain text; like the title lookup below,
            // this depends on the grid's column order.
            pageStatus.Add("UpdateId", e.Item.Cells[0].Text);

            // NOTE: in getting title from the header we are assuming that the Title information exists in the 2th colum of the table.
            string updateTitle = ((LinkButton)(e.Item.Cells[1]).Controls[0]).Text;
            pageStatus.Add("Title", updateTitle);

            // Passing true keeps the form and query string, and the target page reads UpdateId and
            // Title through Context.Handler, which is still this page instance during the
            // transfer.
            Server.Transfer("UpdateStatusForServers.aspx", true);
        } 
    }
}
