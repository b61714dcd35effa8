using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Configuration;

namespace WsusRollupViewer
{
	public class Global : System.Web.HttpApplication
	{
		static string dbConnStringForSa="Application Name=WsusRollupViewer;Data Source={0};Initial Catalog={1};User ID={2};Password={3};Pooling='true';";
		static string dbConnStringForIntegrated="Application Name=WsusRollupViewer;Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Pooling='true';";
		static string connectionString=null;

		public static string ConnectionString 
		{
			get
			{
				return connectionString;
			}
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Global()
		{
			InitializeComponent();
		}	
		
		protected void Application_Start(Object sender, EventArgs e)
		{
			// read appsettings, determine authentication type, either integrated or SA
			string server=ConfigurationSettings.AppSettings["RollupServer"];
			string catalog=ConfigurationSettings.AppSettings["RollupDatabase"];
			string authenticationMode=ConfigurationSettings.AppSettings["AuthenticationMode"];
			
			if(authenticationMode == "integrated")
			{
				connectionString=string.Format(Global.dbConnStringForIntegrated,server,catalog);
			}
			else if(authenticationMode == "sa")
			{
				string user=ConfigurationSettings.AppSettings["SaUser"];
				string password=ConfigurationSettings.AppSettings["SaPassword"];
				connectionString=string.Format(Global.dbConnStringForSa,server,catalog,user,password);
			}
			else // invalid config
			{
				throw new ArgumentException(string.Format("invalid authentication mode in web.config '{0}'",authenticationMode),"AuthenticationMode");
			}
		}
 
		protected void Session_Start(Object sender, EventArgs e)
		{

		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_Error(Object sender, EventArgs e)
		{

		}

		protected void Session_End(Object sender, EventArgs e)
		{

		}
 
		protected void Application_End(Object sender, EventArgs e)
		{

		}
			
		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
