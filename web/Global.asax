<%@ Application Inherits="WsusRollupViewer.Global" %>
