<%@ Page Language="C#" AutoEventWireup="false" Inherits="WsusRollupViewer.ServerUpdateStatus" %>
<html>
<head><title>Update status</title></head>
<body>
<form id="Form1" runat="server">
<a href="WebForm1.aspx">Dashboard</a>
<h2><asp:Label id="PageCaption" runat="server">All updates report</asp:Label></h2>
<asp:Label id="Label1" runat="server">Click a title for its status on each server.</asp:Label>
<asp:DataGrid id="UpdateSummaryDataGrid_All" runat="server" AutoGenerateColumns="false" PageSize="10" CellPadding="3">
<PagerStyle Mode="NextPrev" NextPageText="Next" PrevPageText="Previous" />
<Columns>
<asp:BoundColumn DataField="UpdateID" HeaderText="Update ID" SortExpression="UpdateID" />
<asp:ButtonColumn ButtonType="LinkButton" DataTextField="Title" HeaderText="Title" SortExpression="Title" />
<asp:BoundColumn DataField="Failed" HeaderText="Failed" SortExpression="Failed" />
<asp:BoundColumn DataField="Unknown" HeaderText="Unknown" SortExpression="Unknown" />
<asp:BoundColumn DataField="NotInstalled" HeaderText="Not installed" SortExpression="NotInstalled" />
<asp:BoundColumn DataField="InstalledPendingReboot" HeaderText="Pending reboot" SortExpression="InstalledPendingReboot" />
<asp:BoundColumn DataField="Downloaded" HeaderText="Downloaded" SortExpression="Downloaded" />
</Columns>
</asp:DataGrid>
</form>
</body>
</html>
