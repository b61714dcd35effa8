namespace WsusRollupViewer
{
    using WsusRollupViewer;
    using System;
    using System.ComponentModel;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    /// <summary>
    ///		Summary description for ErrorForm.
    /// </summary>
    public class ErrorForm : DataTransferHelper
    {
        private void Page_Load(object sender, System.EventArgs e)
        {
            // If this is a postback, then the state will have been read from the session object.
            // Because we are using the Server.Transfer call, the viewstate object will not have been
            // persisted across the Server.Transfer call.
            if (IsPostBack == true)
		    {
			    return;
            }
        }

        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent runs before base.OnInit, so any handlers it attaches are in place
        /// before Init is raised and for the later events of the same request.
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
        }
        #endregion
    }

}
