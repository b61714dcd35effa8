using System.Collections;
using System.Web.UI;

namespace WsusRollupViewer
{
	/// <summary>
	/// Retains state as a collection object across page transfers.
	/// </summary>
	public class DataTransferHelper : DataGridPaginationHelper
	{
		/// <summary>
		/// Handlers fill this just before Server.Transfer; it is created anew with each page
		/// instance.
		/// </summary>
		protected Hashtable pageStatus=new Hashtable();
		public DataTransferHelper()
		{
		}

		public Hashtable PageStatus
		{
			get
			{
				return pageStatus;
			}
		}
	}
}
