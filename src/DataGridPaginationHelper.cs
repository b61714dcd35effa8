using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Web.UI;

namespace WsusRollupViewer
{
	/// <summary>
	/// Provides helper methods to deal with pagination of pagination DataGrid controls
	/// </summary>
	public class DataGridPaginationHelper:Page 
	{
		private const string ascendingSortIconPath="/UpArrow.gif";
		private const string descendingSortIconPath="/DownArrow.gif";

		/// <summary>
		/// Grid state lives in Session under the grid ID followed by one of these names, so grids
		/// with different IDs keep separate state.
		/// </summary>
		private const string IdentityColumns="IdentityColumns";
		private const string CurrentQuery="CurrentQuery";
		private const string LastPageCookie="LastPageCookie";
		private const string VirtualItemCount="VirtualItemCount";
		private const string SortColumn="SortColumn";
		private const string UiSortOrder="UiSortOrder";

		/// <summary>
		/// Page cookie keys are this prefix, then page index, grid ID and state key, e.g.
		/// "__DgPageCookie__2dgALastPageCookie" for page 2 of grid dgA.
		/// </summary>
		private const string DgCookiePrefix="__DgPageCookie__";
		
		/// <summary>
		/// Resets everything for a new query. Afterwards set the query, identity columns and sort
		/// column before ExecuteQueryAndBindToGrid, which reads all three without null checks.
		/// </summary>
		public void InitializeStateForDataGrid(DataGrid dg)
		{
			Session[dg.ID + DataGridPaginationHelper.IdentityColumns]=null;
			Session[dg.ID + DataGridPaginationHelper.CurrentQuery]=null;
			Session[dg.ID + DataGridPaginationHelper.SortColumn]=null;
			Session[dg.ID + DataGridPaginationHelper.UiSortOrder]="ASC";
			Session[dg.ID + "DataSet"]=null;
			InitializePaginationState(dg);
		}

		public void InitializePaginationState(DataGrid dg)
		{
			// Seeded with 1, not 0, because each newly seen page adds rows - 1, or PageSize when a
			// next page exists. With PageSize 10 and fetches of 11, 11 and 4 rows the total is
			// 1+10+10+3 = 24 = 10+10+4.
			Session[dg.ID + DataGridPaginationHelper.VirtualItemCount]=1;
			dg.CurrentPageIndex=0;			
			dg.SelectedIndex =-1;
			// With custom paging the pager is driven by VirtualItemCount, not by the number of
			// bound rows.
			dg.AllowCustomPaging=true;
			dg.AllowPaging=true;
			dg.AllowSorting=true;
			// Keys are collected first because removing from Session while enumerating its keys
			// breaks the enumeration. Only dg's page cookies are cleared: after the prefix and the
			// page index the key must be dg's ID and state key.
			ArrayList sessionKeys = new ArrayList();	
			foreach(string k in Session.Keys)
			{
				if(k.StartsWith(DataGridPaginationHelper.DgCookiePrefix) && k.Substring(DataGridPaginationHelper.DgCookiePrefix.Length).TrimStart("0123456789".ToCharArray()) == dg.ID + DataGridPaginationHelper.LastPageCookie)
					sessionKeys.Add(k);
			}
			foreach(string s in sessionKeys)
			{
				Session.Remove(s);		
			}
		}

		private void CacheLastPageCookie(DataGrid dg,DataRow dr,string stateKey)
		{
			string[] identityColumns = (string[])Session[dg.ID + DataGridPaginationHelper.IdentityColumns];
			string sortColumn = (string)Session[dg.ID + DataGridPaginationHelper.SortColumn];
			ArrayList cookieValues =new ArrayList();
			string identityColumn = sortColumn;
			// A qualified name like "t.Col" is looked up as "Col", since DataRow columns carry no
			// table prefix.
			if(sortColumn.IndexOf('.') != -1)
			{
				string[] columnComponents = sortColumn.Split('.');
				identityColumn = columnComponents[1];
			}
			cookieValues.Add(dr[identityColumn].ToString());
			foreach(string c in identityColumns)
			{
				if(c != sortColumn)
				{
					identityColumn = c;
					if(c.IndexOf('.') != -1)
					{
						string[] columnComponents = c.Split('.');
						identityColumn = columnComponents[1];
					}
					cookieValues.Add(dr[identityColumn].ToString());
				}
			}				
			Session[DataGridPaginationHelper.DgCookiePrefix + dg.CurrentPageIndex + dg.ID + stateKey]=cookieValues.ToArray(typeof(string));
		}

		public void SetCurrentQueryForDataGrid(DataGrid dg,string query)
		{
			Session[dg.ID + DataGridPaginationHelper.CurrentQuery]=query;
		}

		public void SetIdentityColumnsForDataGrid(DataGrid dg,string [] identityColumns)
		{
			Session[dg.ID + DataGridPaginationHelper.IdentityColumns]=identityColumns;
		}

		// Called by a control to set the sortcolumn. Note that this affects the sort order.
		public void SetSortColumnForGrid(DataGrid dg,string sortColumn,string sortOrder)
		{
			string direction=null;
			string existingSortColumn = (string)Session[dg.ID + DataGridPaginationHelper.SortColumn];
			string existingUiOrder = (string)Session[dg.ID + DataGridPaginationHelper.UiSortOrder];

			if(existingSortColumn==null)
			{
				Session[dg.ID + DataGridPaginationHelper.SortColumn]=sortColumn;
				direction=sortOrder;
			}
			else if(existingSortColumn == sortColumn)
			{
				if(existingUiOrder == "ASC")
				{
					direction="DESC";
				}
				else if (existingUiOrder == "DESC")
				{
					direction="ASC";
				}
				else
				{
					direction="ASC";
				}
			}
			else if(existingSortColumn != sortColumn)
			{
				Session[dg.ID + DataGridPaginationHelper.SortColumn]=sortColumn;
				direction="ASC";
			}
			
			Session[dg.ID + DataGridPaginationHelper.UiSortOrder]=direction;

			// for fun, set an icon on the column that's the current sort column.
			SetColumnSortIcon(sortColumn,direction,dg);
		}

		/// <summary>
		/// Keyset paging: fetches at most PageSize + 1 rows that sort after the previous page's
		/// last row. Returns false and leaves the grid unbound when nothing matches.
		/// </summary>
		public bool ExecuteQueryAndBindToGrid(DataGrid dg)
		{
			bool isDataBound=false;
			SqlConnection cn = new SqlConnection();
			DataSet ds=null;
			try
			{
				// ui order != the order we use in query
				string uiSortOrder=(string)Session[dg.ID + DataGridPaginationHelper.UiSortOrder];
				
				// On page 0 this key uses index -1, which is never stored, so the first page runs
				// unfiltered.
				string[] lastPageCookie=(string[])Session[DgCookiePrefix + (dg.CurrentPageIndex -1) + dg.ID + LastPageCookie];
				string[] identityColumns=(string [])Session[dg.ID + DataGridPaginationHelper.IdentityColumns];
				int virtualItems=(int)Session[dg.ID + DataGridPaginationHelper.VirtualItemCount];
				string query=(string)Session[dg.ID + DataGridPaginationHelper.CurrentQuery];
				string sortColumn = (string)Session[dg.ID + DataGridPaginationHelper.SortColumn];
				// Determine if we know the last page's last visible cookie value
				bool pageCookieOfActivePageIsFound=false;
			
				// A page already seen must not add to VirtualItemCount again.
				if(Session[DgCookiePrefix + dg.CurrentPageIndex + dg.ID + LastPageCookie] != null)
				{
					pageCookieOfActivePageIsFound=true;
				}

				string q=null;
				// we add 1 to indicate what the last visible row is
				q=string.Format("set rowcount {0};",dg.PageSize + 1);
				
				q+=query;
				bool unknownCookie=false;
				// determine in which direction we're going from the current page, set sort order to obtain the records
				string direction=null;
				string secondarySortOrder=null;
				if(uiSortOrder=="ASC")
				{
					direction=">";
					secondarySortOrder="ASC";
				}
				else if(uiSortOrder=="DESC")
				{
					direction="<";
					secondarySortOrder="DESC";
					// If we don't have a cached last page cookie, we're looking at the last page
					if(lastPageCookie == null)
					{
						unknownCookie=true;
					}
				}

				// Identity columns break ties in the sort column; the order holds across requests
				// only if these columns together are unique.
				ArrayList orderedColumns =new ArrayList();			
				orderedColumns.Add(sortColumn);
				foreach(string c in identityColumns)
				{
					if(c != sortColumn)
					{
						orderedColumns.Add(c);
					}
				}

				string orderBy=" Order By ";
				for(int i=0;i< orderedColumns.Count;i++)
				{
					orderBy+= string.Format(" {0} {1}",orderedColumns[i],secondarySortOrder);
					if(i < orderedColumns.Count -1 )
					{
						orderBy += ",";
					}
				}

				// note that we need a query that has a where clause like
				// if only one id column, :
				// where (id > 103) or (id = 103 and statusid >5) or (id = 103 and statusid =5 and installable_updateid >2)				

				// if we don't know the last page cookie, we can't do a ">" or "<" query
				// current page could be last page.
				if(unknownCookie || lastPageCookie == null)
				{
					q+=orderBy;
				}
				else
				{
					
					// build up the where clause
					string whereClause =" Where ";
					// next section in query starts to filter out rows by last known cookie to load the correct page
					// see if the query already contains a where clause (e.g joins), so we can use:
					// and (information_U_ > 403) or (information_U_ = 403 and information_S_ < 3) or (information_U_ = 403 and...)
					int whereLocation=query.ToLower().IndexOf("where");
					// Any "where" in the query text, in any case, makes the filter start with
					// "and", so such a query must end inside its where clause.
					if(whereLocation != -1)
					{
						whereClause=" and ";
					}

					// For columns A, B, C and ">" this builds (A > @cookie0 or (A = @cookie0 and
					// (B > @cookie1 or (B = @cookie1 and (C > @cookie2))))).
					for(int i=0;i< orderedColumns.Count;i++)
					{
						whereClause+=string.Format("({0} {1} @cookie{2}",orderedColumns[i],direction,i);
						if(i < orderedColumns.Count - 1 )
						{
							whereClause+=string.Format(" or ({0} = @cookie{1} and ",orderedColumns[i],i);
						}
					}
					// One closer for each of the n column groups and each of the n-1 "or" groups.
					for(int i=0;i<orderedColumns.Count*2-1;i++)
					{
						whereClause+=")";
					}
					q= q + whereClause+ orderBy;
				}
				cn.ConnectionString=Global.ConnectionString;
				cn.Open();
				SqlDataAdapter da=new SqlDataAdapter(q,cn);
				if(!unknownCookie && lastPageCookie != null)
				{
					for(int i=0;i< orderedColumns.Count;i++)
					{
						da.SelectCommand.Parameters.Add(new SqlParameter("@cookie" + i,lastPageCookie[i]));
					}
				}
				ds=new DataSet();
				da.Fill(ds);

				if(ds.Tables[0].Rows.Count == 0)
				{
					return isDataBound;
				}
				else if(!pageCookieOfActivePageIsFound)
				{
					// we're on the last page,cache the cookie,and adjust virtual items 
					DataRow lastRow=null;
					int count=0;
					// see if there is a result that impies a next page
					if(ds.Tables[0].Rows.Count == (dg.PageSize + 1))
					{
						// we know theres another page,so we set current last cookie = 2nd last row of dataset
						lastRow=ds.Tables[0].Rows[ds.Tables[0].Rows.Count-2];
						// The extra row only signals a next page, so exactly PageSize rows belong
						// to this page.
						count=dg.PageSize;
					}
					else
					{
						// there is no next page, this is the last page. Dataset size is the count in total
						count=ds.Tables[0].Rows.Count -1;
						lastRow=ds.Tables[0].Rows[ds.Tables[0].Rows.Count-1];						
					}

					// The non-full branch adds rows - 1 because the total was seeded with 1.
					dg.VirtualItemCount=virtualItems + count;	
					// set cookie for this page from the last row in the result set
					CacheLastPageCookie(dg,lastRow,DataGridPaginationHelper.LastPageCookie);
					Session[dg.ID + DataGridPaginationHelper.VirtualItemCount]=dg.VirtualItemCount;
				}
				// databind the grid refreshing it
				dg.DataSource=ds.Tables[0];
				dg.DataBind();				
				isDataBound=true;
			}
			finally
			{
				cn.Close();
			}
			return isDataBound;
		}
		
		public void PageIndexChangedHandler(object source, DataGridPageChangedEventArgs e)
		{
			DataGrid grid=(DataGrid)source;
			grid.CurrentPageIndex= e.NewPageIndex;
			ExecuteQueryAndBindToGrid(grid);
		}

		public void SortHandler(object source,DataGridSortCommandEventArgs e)
		{
			DataGrid grid=(DataGrid)source;
			// The sort column is stored before the pagination reset, because the cached page
			// cookies hold values from the old sort order.
			SetSortColumnForGrid(grid,e.SortExpression,null);
			// initialize pagination state
			InitializePaginationState(grid);
			// repaginate data
			ExecuteQueryAndBindToGrid(grid);
		}

		// puts an icon next to the header name, e.g Title to Title(^)			
		private void SetColumnSortIcon(string sortExpression,string sortOrder,DataGrid dg)
		{
			// Everything from the first "&nbsp;" in a header is treated as the icon and cut off,
			// so header text must not contain "&nbsp;" itself.
			string up= "&nbsp;<img border=0 src=" + this.Request.ApplicationPath.TrimEnd('/') + DataGridPaginationHelper.ascendingSortIconPath + ">";
			string down= "&nbsp;<img border=0 src=" + this.Request.ApplicationPath.TrimEnd('/') + DataGridPaginationHelper.descendingSortIconPath + ">";
			foreach(DataGridColumn c in dg.Columns)
			{
				if(c.SortExpression==sortExpression)
				{
					string header=c.HeaderText;
					int length=c.HeaderText.IndexOf("&nbsp;");
					if(length>-1)
					{						
						header=c.HeaderText.Substring(0,length);
					}
					if(sortOrder=="ASC")
					{
						c.HeaderText=header+up;
					}
					else
					{
						c.HeaderText=header+down;
					}
				}
				else
				{
					// remove icon for non-current column
					int length2=c.HeaderText.IndexOf("&nbsp;");
					if(length2 > -1)
					{
						c.HeaderText=c.HeaderText.Substring(0,length2);
					}
				}
			}
		}

		public DataSet ExecuteQueryAndReturnDataSet(string query)
		{
			DataSet ds=new DataSet();
			SqlConnection cn = new SqlConnection();
			try
			{
				cn.ConnectionString=Global.ConnectionString;
				cn.Open();
				SqlDataAdapter da=new SqlDataAdapter(query,cn);
				da.Fill(ds);
				return ds;
			}
			finally
			{
				cn.Close();
			}
		}

	}
}
