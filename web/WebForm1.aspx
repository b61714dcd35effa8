<%@ Page Language="C#" AutoEventWireup="false" Inherits="WsusRollupViewer.WebForm1" %>
<html>
<head><title>Update rollup dashboard</title></head>
<body>
<form id="Form1" runat="server">
<h2>Update rollup dashboard</h2>
<table>
<tr><td><asp:Label id="Label1" runat="server">Computers with update errors</asp:Label></td><td><asp:LinkButton id="ComputersWithError" runat="server" /></td></tr>
<tr><td><asp:Label id="Label2" runat="server">Computers with detection errors</asp:Label></td><td><asp:LinkButton id="ComputerUnableToSync" runat="server" /></td></tr>
<tr><td><asp:Label id="Label3" runat="server">Computers with unknown detection status</asp:Label></td><td><asp:LinkButton id="ComputersWithUnknownSyncStatus" runat="server" /></td></tr>
<tr><td><asp:Label id="Label4" runat="server">Computers needing updates</asp:Label></td><td><asp:LinkButton id="ComputersNeedingUpdates" runat="server" /></td></tr>
<tr><td><asp:Label id="Label5" runat="server">Computers needing a reboot</asp:Label></td><td><asp:LinkButton id="ComputersPendingReboot" runat="server" /></td></tr>
<tr><td>Total computers</td><td><asp:LinkButton id="TotalComputers" runat="server" /></td></tr>
<tr><td><asp:Label id="Label6" runat="server">Updates with computer errors</asp:Label></td><td><asp:LinkButton id="UpdatesWithErrors" runat="server" /></td></tr>
<tr><td><asp:Label id="Label7" runat="server">Updates needed by computers</asp:Label></td><td><asp:LinkButton id="UpdatesNotInstalled" runat="server" /></td></tr>
<tr><td><asp:Label id="Label8" runat="server">Updates with unknown status</asp:Label></td><td><asp:LinkButton id="UpdatesWithNoStatus" runat="server" /></td></tr>
<tr><td>Total updates</td><td><asp:LinkButton id="TotalUpdates" runat="server" /></td></tr>
</table>
<h3>Servers</h3>
<select id="Servers" size="5" runat="server"></select>
</form>
</body>
</html>
