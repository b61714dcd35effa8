<%@ Page Language="C#" AutoEventWireup="false" Inherits="WsusRollupViewer.ErrorForm" %>
<html>
<head><title>Login failed</title></head>
<body>
<form id="Form1" runat="server">
<h2>Login failed</h2>
<p>The rollup database refused the login. The account that web.config names (AuthenticationMode, SaUser and SaPassword)
needs access to the database that RollupServer and RollupDatabase name.</p>
</form>
</body>
</html>
