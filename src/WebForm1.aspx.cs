/*
 * Fills the WSUS rollup summary page from the database and sends each summary link to a detail
 * page. On the first request Page_Load runs one count query per link button, shows the count as
 * the button text and disables buttons whose count is zero. It then lists every server in the
 * Servers drop-down, colouring red those whose last upstream synchronization did not succeed. Each
 * click handler records a filter in the inherited pageStatus hashtable and transfers the request
 * to the matching detail page.
 */
namespace WsusRollupViewer
{
	using System;
	using System.Data;
	using System.Web;
	using System.Collections;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.SqlClient;


	/// <summary>
	/// Inherits pageStatus and the query helpers through DataTransferHelper, so this page can both
	/// query the database and hand filters to the page it transfers to.
	/// </summary>
	public class WebForm1 : WsusRollupViewer.DataTransferHelper
	{
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.Label Label3;
		protected System.Web.UI.WebControls.Label Label4;
		protected System.Web.UI.WebControls.Label Label5;
		protected System.Web.UI.WebControls.Label Label7;
		protected System.Web.UI.WebControls.Label Label6;
		protected System.Web.UI.WebControls.Label Label8;
		protected System.Web.UI.WebControls.LinkButton UpdatesWithNoStatus;
		protected System.Web.UI.WebControls.LinkButton UpdatesNotInstalled;
		protected System.Web.UI.WebControls.LinkButton UpdatesWithErrors;
		protected System.Web.UI.WebControls.LinkButton ComputerUnableToSync;
		protected System.Web.UI.WebControls.LinkButton ComputersWithError;
		protected System.Web.UI.WebControls.LinkButton ComputersNeedingUpdates;
		protected System.Web.UI.WebControls.LinkButton ComputersPendingReboot;
		protected System.Web.UI.WebControls.LinkButton TotalUpdates;
		protected System.Web.UI.WebControls.LinkButton TotalComputers;
		protected System.Web.UI.HtmlControls.HtmlSelect Servers;
		protected System.Web.UI.WebControls.LinkButton ComputersWithUnknownSyncStatus;

		private const string ComputerReport="ComputerReport";
		private const string UpdateReport="UpdateReport";

		private void Page_Load(object sender, System.EventArgs e)
		{
			// The counts and server list are built only on the first request; on a postback
			// ASP.NET restores the control values, and the click handlers run without querying
			// again.
			if(IsPostBack)
			{
				return;
			}
			// if the database cannot be accessed, see what the error was. User must have proper permissions on the database
			DataSet result=null;
			try
			{
				result=ExecuteQueryAndReturnDataSet("Select count(*) from ComputerSummary where FailedCount != 0");
				// A count(*) query always returns exactly one row and one column, so Rows[0][0] is
				// the count.
				ComputersWithError.Text = result.Tables[0].Rows[0][0].ToString();
				// The test compares the displayed text, so the button is disabled only when the
				// count is exactly zero.
				if(ComputersWithError.Text =="0")
				{
					ComputersWithError.Enabled=false;					
				}

				// DetectionResult -1 is counted here and excluded from the next query, so the two
				// sync counts never include the same computer.
				result=ExecuteQueryAndReturnDataSet("Select count(*) from Computer where DetectionResult = -1");
				ComputersWithUnknownSyncStatus.Text = result.Tables[0].Rows[0][0].ToString();
				if(ComputersWithUnknownSyncStatus.Text =="0")
				{
					ComputersWithUnknownSyncStatus.Enabled=false;					
				}


				result=ExecuteQueryAndReturnDataSet("Select count(*) from Computer where DetectionResult != 0 and DetectionResult != -1");
				ComputerUnableToSync.Text = result.Tables[0].Rows[0][0].ToString();
				if(ComputerUnableToSync.Text =="0")
				{
					ComputerUnableToSync.Enabled=false;					
				}

				result=ExecuteQueryAndReturnDataSet("Select count(*) from ComputerSummary where InstalledPendingRebootCount != 0");
				ComputersPendingReboot.Text = result.Tables[0].Rows[0][0].ToString();
				if(ComputersPendingReboot.Text =="0")
				{
					ComputersPendingReboot.Enabled=false;					
				}


				// A computer with several of these counts non-zero is still one row in
				// ComputerSummary, so it is counted once.
				result=ExecuteQueryAndReturnDataSet("Select count(*) from ComputerSummary where InstalledPendingRebootCount != 0 or DownloadedCount != 0 or NotInstalledCount != 0");
				ComputersNeedingUpdates.Text = result.Tables[0].Rows[0][0].ToString();
				if(ComputersNeedingUpdates.Text =="0")
				{
					ComputersNeedingUpdates.Enabled=false;					
				}

				// Counting distinct UpdateID values counts an update once even when several
				// UpdateSummary rows for it match.
				result=ExecuteQueryAndReturnDataSet("select count(distinct cast(UpdateID as varchar(50))) from UpdateSummary where FailedCount != 0");
				UpdatesWithErrors.Text = result.Tables[0].Rows[0][0].ToString();
				if(UpdatesWithErrors.Text =="0")
				{
					UpdatesWithErrors.Enabled=false;					
				}

				result=ExecuteQueryAndReturnDataSet("select count(distinct cast(UpdateID as varchar(50))) from UpdateSummary where InstalledPendingRebootCount != 0 or NotInstalledCount != 0 or DownloadedCount != 0");
				UpdatesNotInstalled.Text = result.Tables[0].Rows[0][0].ToString();
				if(UpdatesNotInstalled.Text =="0")
				{
					UpdatesNotInstalled.Enabled=false;					
				}

				result=ExecuteQueryAndReturnDataSet("select count(distinct cast(UpdateID as varchar(50))) from UpdateSummary where UnknownCount != 0");
				UpdatesWithNoStatus.Text = result.Tables[0].Rows[0][0].ToString();
				if(UpdatesWithNoStatus.Text =="0")
				{
					UpdatesWithNoStatus.Enabled=false;					
				}

				result=ExecuteQueryAndReturnDataSet("Select count(*) from Computer");
				TotalComputers.Text = result.Tables[0].Rows[0][0].ToString();
				if(TotalComputers.Text == "0")
				{
					TotalComputers.Enabled=false;
				}

				result=ExecuteQueryAndReturnDataSet("Select count(*) from UpdateTitle");
				TotalUpdates.Text = result.Tables[0].Rows[0][0].ToString();
				if(TotalUpdates.Text == "0")
				{
					TotalUpdates.Enabled=false;
				}

				// For each row in ServerSummary, check whether there has failed upstream synchronizations, if yes then mark it
				ArrayList failedUpstreamSyncList =new ArrayList();
				// get any server who has a failed upstream synchronization result (e.g NotReached)
				result=ExecuteQueryAndReturnDataSet("Select ServerID from Server where ServerLastSynchronizationResult != 'Succeeded'");
				if(result.Tables[0].Rows.Count !=0)
				{					
					foreach(DataRow r in result.Tables[0].Rows)
					{
						// The ServerID values are kept boxed, and ArrayList.Contains compares them
						// with Equals, so the Guid read in the next loop matches by value.
						failedUpstreamSyncList.Add(r["ServerID"]);	
					}				
				}
				result=ExecuteQueryAndReturnDataSet("Select ServerID,ServerName, IsRootServer, ServerUrl from Server order by ServerName");
				// With no servers the drop-down is disabled rather than left empty and clickable.
				if(result.Tables[0].Rows.Count == 0)
				{					
					Servers.Disabled=true;
				}
				else
				{
					foreach(DataRow dr in result.Tables[0].Rows)
					{
						Guid sid=(Guid)dr["ServerID"];
						string sName=(string)dr["ServerName"];
						string authority="Autonomous";
						// IsRootServer true gives "Autonomous", false gives "Replica"; for example
						// a server named X that is not a root server is shown as "X (Replica)".
						if(!((bool)dr["IsRootServer"]))
						{
							authority="Replica";
						}
						string url=(string)dr["ServerUrl"];

						// The visible text is the name and role, while the item value is the
						// server URL.
						ListItem item = new ListItem(string.Format("{0} ({1})",sName,authority),url);
						// set color of server if it has a failed upstream sync 
						if(failedUpstreamSyncList.Contains(sid))
						{
							// The colour is set as an inline style attribute on the option
							// element.
							item.Attributes.Add("style","color:red");
						}
										
						Servers.Items.Add(item);
					}					
				}
			}
			// check if it was login failure (cant access database). If so, redirect to login failed page.
			catch(SqlException er)
			{
				// Only this error number transfers. Any other SqlException is thrown on, so the
				// page does not render with the counts filled before the failure.
				if(er.Number == 18456)
				{
					Server.Transfer("LoginFailed.aspx");
				}
				else
				{
					throw;
				}
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent runs before base.OnInit, so the Load and Click handlers are attached
		/// before the page raises those events.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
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
		private void InitializeComponent()
		{    
			this.ComputersNeedingUpdates.Click += new System.EventHandler(this.ComputersNeedingUpdates_Click);
			this.ComputersPendingReboot.Click += new System.EventHandler(this.ComputersPendingReboot_Click);
			this.ComputersWithError.Click += new System.EventHandler(this.ComputersWithError_Click);
			this.ComputerUnableToSync.Click += new System.EventHandler(this.ComputerUnableToSync_Click);
			this.ComputersWithUnknownSyncStatus.Click += new System.EventHandler(this.ComputersWithUnknownSyncStatus_Click);
			this.UpdatesWithErrors.Click += new System.EventHandler(this.UpdatesWithErrors_Click);
			this.UpdatesNotInstalled.Click += new System.EventHandler(this.UpdatesNotInstalled_Click);
			this.UpdatesWithNoStatus.Click += new System.EventHandler(this.UpdatesWithNoStatus_Click);
			this.TotalUpdates.Click += new System.EventHandler(this.TotalUpdates_Click);
			this.TotalComputers.Click += new System.EventHandler(this.TotalComputers_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
		private void UpdatesWithErrors_Click(object sender, System.EventArgs e)
		{
			// Hashtable.Add throws if the key already exists, and a new page object with an empty
			// pageStatus is created for each request. Passing true to Server.Transfer keeps the
			// form and query string for the target page, and the transfer ends this page's
			// processing.
			pageStatus.Add("StatusFilter","Failed");
			Server.Transfer("GlobalUpdateStatus.aspx",true);
		}
		private void UpdatesNotInstalled_Click(object sender, System.EventArgs e)
		{
			pageStatus.Add("StatusFilter","NotInstalled");
			Server.Transfer("GlobalUpdateStatus.aspx",true);
		}
		private void UpdatesWithNoStatus_Click(object sender, System.EventArgs e)
		{
			pageStatus.Add("StatusFilter","NoStatus");
			Server.Transfer("GlobalUpdateStatus.aspx",true);
		}
		private void ComputersNeedingUpdates_Click(object sender, System.EventArgs e)
		{
			// Computer links use the ShowComputers key and go to GlobalComputerStatus.aspx, while
			// update links use StatusFilter and go to GlobalUpdateStatus.aspx.
			pageStatus.Add("ShowComputers","Needed");
			Server.Transfer("GlobalComputerStatus.aspx",true);
		}
		
		private void ComputersPendingReboot_Click(object sender, System.EventArgs e)
		{				
			pageStatus.Add("ShowComputers","RebootRequired");
			Server.Transfer("GlobalComputerStatus.aspx",true);
		}
		
		private void ComputersWithError_Click(object sender, System.EventArgs e)
		{
			pageStatus.Add("ShowComputers","Error");
			Server.Transfer("GlobalComputerStatus.aspx",true);
		}
		
		private void ComputerUnableToSync_Click(object sender, System.EventArgs e)
		{
			pageStatus.Add("ShowComputers","SyncError");
			Server.Transfer("GlobalComputerStatus.aspx",true);
		}

		private void ComputersWithUnknownSyncStatus_Click(object sender, System.EventArgs e)
		{
			pageStatus.Add("ShowComputers","UnknownSyncStatus");
			Server.Transfer("GlobalComputerStatus.aspx",true);
		}

		private void TotalUpdates_Click(object sender, System.EventArgs e)
		{
			pageStatus.Add("StatusFilter","All");
			// Besides the filter, this handler also passes the total computer count, taken from
			// the TotalComputers button text that the postback restored.
			pageStatus.Add("TotalComputers",TotalComputers.Text);
			Server.Transfer("GlobalUpdateStatus.aspx",true);
		}

		private void TotalComputers_Click(object sender, System.EventArgs e)
		{
			pageStatus.Add("ShowComputers","All");
			Server.Transfer("GlobalComputerStatus.aspx",true);
		}
	}
	
}
