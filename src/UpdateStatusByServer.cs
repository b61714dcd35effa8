namespace WsusRollupViewer {
    using WsusRollupViewer;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Data;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    /// <summary>
    ///		UpdateStatusByServer.aspx 
    ///     Shows a grid of the number of computers in various status groups for a specific update.
    /// </summary>
    public class UpdateStatusByServer : DataTransferHelper {
        protected System.Web.UI.WebControls.DataGrid UpdateStatusForServersGrid;
        protected System.Web.UI.WebControls.HyperLink UpdateName;
        protected System.Web.UI.WebControls.Label Label1;
        protected System.Web.UI.WebControls.Label PageCaption;
        protected System.Web.UI.WebControls.Label UpdateId;
        private const string UpdateStatusForServersQueryDefaultSortColumn = "ServerName";
        /// <summary>
        /// The id is placed inside single quotes, so any single quote must be doubled first, as
        /// Page_Load does: a'b becomes a''b.
        /// </summary>
        private const string UpdateStatusForServersQuery = "select * from vwUpdateSummaryPerServer where UpdateID='{0}'";

        private string[] UpdateStatusForServersQueryIdentityColumns = new string[] { "ServerName" };

        Hashtable parentPageStatus = null;

        private void Page_Load(object sender, System.EventArgs e) {
            // If this is a postback, then the state will have been read from the
            // session object. Because we are using the Server.Transfer call, the 
            // viewstate object will not have been persisted across the Server.Transfer 
            // call.
            if (IsPostBack == true) {
                return;
            }
            // Retrieve the data that was posted from the previous page instance.
            parentPageStatus = ((DataTransferHelper)this.Context.Handler).PageStatus;
            // The previous page must have stored UpdateId, and a missing entry throws here.
            this.UpdateId.Text = parentPageStatus["UpdateId"].ToString();

            this.UpdateName.Text = (string)parentPageStatus["Title"];

            //Switching to use ServerLocality url because the server that this web site is running on
            // may not allow administrative connections,
            DataSet ds = ExecuteQueryAndReturnDataSet("select ServerUrl from server where IsRootServer = 1;Select count(*) from Server where IsRootServer=1");
            string ServerUrl = ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0][0].ToString() : null;
            // count(*) comes back as a SQL int, so unboxing straight to int holds.
            int NumRootServers = (int)  ds.Tables[1].Rows[0][0];
            // The title links to the details dialog only when exactly one root server exists.
            // Otherwise there is no single server to open it on.
            if (NumRootServers == 1)
            {
                UpdateName.NavigateUrl = String.Format("javascript:void(window.open('{0}/DetailsDialogLauncher.aspx?updateid={1}:0', '_blank', 'top = ' + (window.screen.availHeight / 2 - 25) + 'px,left = ' + (window.screen.availWidth / 2 - 125) + 'px,directories = no,width = 250px,height = 25x,location = no, menubar = no,status = no,toolbar = no,resizable = yes'));",
                ServerUrl,UpdateId.Text
              );
                UpdateName.Target="_self";
            }
            else
            {
                // With no NavigateUrl the HyperLink renders without an href, leaving the title as
                // plain text.
                UpdateName.NavigateUrl=null;

            }

            string myQuery = String.Format(
                UpdateStatusForServersQuery,
                Convert.ToString(parentPageStatus["UpdateId"]).Replace("'", "''")
                );

            InitializeStateForDataGrid(this.UpdateStatusForServersGrid);
            SetCurrentQueryForDataGrid(this.UpdateStatusForServersGrid, myQuery);
            SetIdentityColumnsForDataGrid(this.UpdateStatusForServersGrid, UpdateStatusForServersQueryIdentityColumns);
            SetSortColumnForGrid(this.UpdateStatusForServersGrid, UpdateStatusForServersQueryDefaultSortColumn, "ASC");

            if (!ExecuteQueryAndBindToGrid(this.UpdateStatusForServersGrid)) {
                // re-enable the label widget for rendering
                this.UpdateStatusForServersGrid.Visible = false;
            }
            else {
                this.UpdateStatusForServersGrid.Visible = true;
            }
        }

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e) {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.UpdateStatusForServersGrid.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgPageIndexChanged);
            this.UpdateStatusForServersGrid.SortCommand += new System.Web.UI.WebControls.DataGridSortCommandEventHandler(this.dgSortCommand);
            this.UpdateStatusForServersGrid.ItemDataBound += new System.Web.UI.WebControls.DataGridItemEventHandler(this.dgItemDataBound);

            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion

        private void dgSortCommand(object source, System.Web.UI.WebControls.DataGridSortCommandEventArgs e) {
            this.SortHandler(source, e);
        }

        private void dgPageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e) {
            this.PageIndexChangedHandler(source, e);
        }

        /// <summary>
        /// This runs one server lookup per data row, using the row's link text as the server name.
        /// </summary>
        private void dgItemDataBound(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e) {
            DataGridItem item = e.Item;

            if ((item.ItemType != ListItemType.Item) && (item.ItemType != ListItemType.AlternatingItem)) {
                return;
            }

            // Specify the link information
            System.Web.UI.WebControls.HyperLink hyperLink = (System.Web.UI.WebControls.HyperLink)item.Cells[0].Controls[0];

            //Switching to use ServerLocality url because the server that this web site is running on
            // may not allow administrative connections,
            DataSet ds = ExecuteQueryAndReturnDataSet(String.Format("select ServerUrl from server where ServerName='{0}'", hyperLink.Text.Replace("'", "''")));
            string serverUrl = ds.Tables[0].Rows[0][0].ToString();
            hyperLink.NavigateUrl = String.Format("javascript:void(window.open('{0}/DetailsDialogLauncher.aspx?updateid={1}:0', '_blank', 'top = ' + (window.screen.availHeight / 2 - 25) + 'px,left = ' + (window.screen.availWidth / 2 - 125) + 'px,directories = no,width = 250px,height = 25x,location = no, menubar = no,status = no,toolbar = no,resizable = yes'));",
                serverUrl,UpdateId.Text
            );
            hyperLink.Target="_self";

            return;
        }
    }
}
