<%@ Page Language="C#" AutoEventWireup="false" Inherits="WsusRollupViewer.UpdateStatusByServer" %>
<html>
<head><title>Update status by server</title></head>
<body>
<form id="Form1" runat="server">
<a href="WebForm1.aspx">Dashboard</a>
<h2><asp:Label id="PageCaption" runat="server">Update status by server</asp:Label></h2>
<asp:Label id="Label1" runat="server">Update:</asp:Label>
<asp:HyperLink id="UpdateName" runat="server" /> (<asp:Label id="UpdateId" runat="server" />)
<asp:DataGrid id="UpdateStatusForServersGrid" runat="server" AutoGenerateColumns="false" PageSize="10" CellPadding="3">
<PagerStyle Mode="NextPrev" NextPageText="Next" PrevPageText="Previous" />
<Columns>
<asp:HyperLinkColumn DataTextField="ServerName" HeaderText="Server" SortExpression="ServerName" />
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
