<%@ Page Language="C#" AutoEventWireup="false" Inherits="WsusRollupViewer.ServerComputerStatus" %>
<html>
<head><title>Computer status</title></head>
<body>
<form id="Form1" runat="server">
<a href="WebForm1.aspx">Dashboard</a>
<h2><asp:Label id="PageCaption" runat="server">All computers report</asp:Label></h2>
<asp:Label id="Label3" runat="server">Click a header to sort by it, again to reverse.</asp:Label>
<asp:DataGrid id="ServerComputerStatusGrid" runat="server" AutoGenerateColumns="false" PageSize="10" CellPadding="3">
<PagerStyle Mode="NextPrev" NextPageText="Next" PrevPageText="Previous" />
<Columns>
<asp:BoundColumn DataField="ServerName" HeaderText="Server" SortExpression="s.ServerName" />
<asp:HyperLinkColumn DataTextField="FullDomainName" HeaderText="Computer" SortExpression="c.FullDomainName" />
<asp:BoundColumn DataField="FailedCount" HeaderText="Failed updates" SortExpression="cs.FailedCount" />
<asp:BoundColumn DataField="DetectionResult" HeaderText="Detection result" SortExpression="c.DetectionResult" />
<asp:BoundColumn DataField="ComputerID" HeaderText="Computer ID" SortExpression="c.ComputerID" />
<asp:BoundColumn DataField="LastSyncTime" HeaderText="Last sync" SortExpression="c.LastSyncTime" />
<asp:BoundColumn DataField="LastReportedStatusTime" HeaderText="Last status report" SortExpression="c.LastReportedStatusTime" />
</Columns>
</asp:DataGrid>
</form>
</body>
</html>
