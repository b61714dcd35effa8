/*
 * Lists computers, joined with their server and summary counts, for the report category chosen by
 * the page that transferred here. On the first request Page_Load reads ShowComputers from the
 * caller's PageStatus, appends the matching filter to the base query and passes the query,
 * identity column and default sort to the inherited grid helpers before binding. Postbacks return
 * early and leave paging and sorting to the inherited handlers. dgItemDataBound reformats the
 * result code and time cells and builds a popup link for each row from the bound DataTable.
 */
namespace WsusRollupViewer
{
    using WsusRollupViewer;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Data;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    /// <summary>
    ///		Summary description for ServerComputerStatus.
    /// </summary>
    public class ServerComputerStatus : DataTransferHelper
    {
        protected System.Web.UI.WebControls.Label Label3;
        protected System.Web.UI.WebControls.DataGrid ServerComputerStatusGrid;
        protected System.Web.UI.WebControls.Label PageCaption;

        /// <summary>
        /// Ends with a space so that the where clause built from SqlWherePrefix and one filter can
        /// be appended directly; the All case runs it unfiltered.
        /// </summary>
        private const string ComputerStatusReportQuery = @"
                                select
                                        c.FullDomainName
                                        , c.DetectionResult
                                        , c.LastSyncTime
                                        , c.LastReportedStatusTime
                                        , c.ComputerID
                                        , s.ServerName
                                        , s.ServerUrl
                                        , cs.FailedCount
                                    from
                                        Computer c
                                        inner join Server s on c.ServerID = s.ServerID 
                                        inner join ComputerSummary cs on c.ComputerID = cs.ComputerID ";

        private const string SqlWherePrefix = " where ";
        
        private const string ComputerStatusReportQuery_Error     = "cs.FailedCount != 0";
        /// <summary>
        /// Excludes -1 as well as 0, so a computer whose DetectionResult is -1 appears only under
        /// UnknownSyncStatus, and dgItemDataBound shows that value as Unknown.
        /// </summary>
        private const string ComputerStatusReportQuery_SyncError = "c.DetectionResult != 0 and c.DetectionResult != -1";
        private const string ComputerStatusReportQuery_Needed    = "(cs.NotInstalledCount != 0 or cs.InstalledPendingRebootCount != 0 or cs.DownloadedCount != 0)";
        private const string ComputerStatusReportQuery_RebootRequired= "cs.InstalledPendingRebootCount != 0";
        private const string ComputerStatusReportQuery_UnknownSyncStatus = "c.DetectionResult = -1";
        private const string ComputerStatusReportDefaultSortColumn = "c.FullDomainName";

        Hashtable parentPageStatus = null;

        private string[] ComputerStatusReportIdentityColumns = new string[] { "c.ComputerID" };

        private void Page_Load(object sender, System.EventArgs e)
        {
            // If this is a postback, then the state will have been read from the session object.
            // Because we are using the Server.Transfer call, the viewstate object will not have been
            // persisted across the Server.Transfer call.
            if (IsPostBack == true)
		    {
			    return;
            }

            // Retrieve the data that was posted from the previous page instance.
            this.parentPageStatus = ((DataTransferHelper) this.Context.Handler).PageStatus;

            // First time the page is loaded
            InitializeStateForDataGrid(ServerComputerStatusGrid);
            String query =  ComputerStatusReportQuery;

            // A missing key casts to null, which, like any unknown value, falls to default and
            // returns before any query is set, leaving the grid unbound; All keeps the unfiltered
            // query and the caption from the markup.
            switch ((string) parentPageStatus["ShowComputers"]) 
            {
                case "Error":
                    PageCaption.Text = "Computers with update errors report";
                    query += SqlWherePrefix + ComputerStatusReportQuery_Error;
                    break;
                case "SyncError":
                    PageCaption.Text = "Computers with detection errors report";
                    query += SqlWherePrefix + ComputerStatusReportQuery_SyncError;
                    break;
                case "Needed":
                    PageCaption.Text = "Computers needing updates report";
                    query += SqlWherePrefix + ComputerStatusReportQuery_Needed;
                    break;
                case "RebootRequired":
                    PageCaption.Text = "Computers needing reboot report";
                    query += SqlWherePrefix + ComputerStatusReportQuery_RebootRequired;
                    break;
                case "UnknownSyncStatus":
                    PageCaption.Text = "Computers with unknown detection status report";
                    query += SqlWherePrefix + ComputerStatusReportQuery_UnknownSyncStatus;
                    break;
                case "All":
                    /* currently no modifcations for this case */
                    break;
                default:
                    return;
            }
            // These three calls come before ExecuteQueryAndBindToGrid so the grid state is in
            // place when it runs; the default order is domain name ascending.
            SetCurrentQueryForDataGrid(ServerComputerStatusGrid, query);
            SetIdentityColumnsForDataGrid(ServerComputerStatusGrid, ComputerStatusReportIdentityColumns);
            SetSortColumnForGrid(ServerComputerStatusGrid, ComputerStatusReportDefaultSortColumn, "ASC");

            if (!ExecuteQueryAndBindToGrid(ServerComputerStatusGrid))
            {
                // re-enable the label widget for rendering
                ServerComputerStatusGrid.Visible = false;
            }
            else
            {
                ServerComputerStatusGrid.Visible = true;
            }
        }

        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent runs before base.OnInit so the grid handlers and Page_Load are
        /// attached before the page raises Load and the postback events.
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
            this.ServerComputerStatusGrid.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgPageIndexChanged);
            this.ServerComputerStatusGrid.SortCommand += new System.Web.UI.WebControls.DataGridSortCommandEventHandler(this.dgSortCommand);
            this.ServerComputerStatusGrid.ItemDataBound += new System.Web.UI.WebControls.DataGridItemEventHandler(this.dgItemDataBound);

            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion

        private void dgPageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
        {
            this.PageIndexChangedHandler(source, e);
        }

        private void dgSortCommand(object source, System.Web.UI.WebControls.DataGridSortCommandEventArgs e)
        {
            this.SortHandler(source, e);
        }

        /// <summary>
        /// Runs once per bound row; the cell indexes assume the markup's column layout, with
        /// DetectionResult in cell 3, the two times in cells 5 and 6, and a hyperlink in cell 1.
        /// </summary>
        private void dgItemDataBound(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e)
        {
            DataGridItem item = e.Item;

            // Header, footer and pager rows carry no data and are left untouched.
            if ((item.ItemType != ListItemType.Item) && (item.ItemType != ListItemType.AlternatingItem))
            {
                return;
            }

            // -1 becomes Unknown, 0 stays, and any other code is shown in hex; 255 becomes 0xff,
            // and -2147024891 becomes 0x80070005 because the x format prints a negative Int32 as
            // its two's complement.
            if (item.Cells[3].Text == "-1")
            {
                item.Cells[3].Text = "Unknown";
            }
            else if (item.Cells[3].Text != "0")
            {
                item.Cells[3].Text = String.Format("0x{0:x}", Convert.ToInt32(item.Cells[3].Text));
            }

            TableCell lastSyncData = item.Cells[5];
            // Convert.ToDateTime yields an unspecified kind, which ToLocalTime treats as UTC, so
            // the stored time is shifted into the web server's time zone.
            DateTime lastSyncTime = Convert.ToDateTime(lastSyncData.Text);
            lastSyncTime = lastSyncTime.ToLocalTime();
            lastSyncData.Text = lastSyncTime.ToString();

            TableCell lastReportTime = item.Cells[6];
            lastSyncTime = Convert.ToDateTime(lastReportTime.Text);
            lastSyncTime = lastSyncTime.ToLocalTime();
            lastReportTime.Text = lastSyncTime.ToString();

            // Specify the link information
            System.Web.UI.WebControls.HyperLink hyperLink = (System.Web.UI.WebControls.HyperLink) item.Cells[1].Controls[0];
            
            // DataSetIndex is the row's index in the whole bound DataTable, not on the current
            // page, so this lookup matches the displayed row.
            DataTable dt = ( DataTable ) this.ServerComputerStatusGrid.DataSource;
            string serverUrl = (string) dt.Rows[item.DataSetIndex ]["ServerUrl" ];
            Guid computerID = (Guid) dt.Rows[item.DataSetIndex ]["ComputerID" ];

            // Opens DetailsDialogLauncher.aspx on the computer's own server in a small centred
            // window, passing the computer ID, so each row can point to a different server.
            hyperLink.NavigateUrl = String.Format("javascript:void(window.open('{0}/DetailsDialogLauncher.aspx?computerid={1}', '_blank', 'top = ' + (window.screen.availHeight / 2 - 25) + 'px,left = ' + (window.screen.availWidth / 2 - 125) + 'px,directories = no,width = 250px,height = 25x,location = no, menubar = no,status = no,toolbar = no,resizable = yes'));",
                serverUrl,
                computerID
                );
            // With _self the javascript URL runs in the current window, where it only opens the
            // popup.
            hyperLink.Target = "_self";
            return;
        }
    }
}
