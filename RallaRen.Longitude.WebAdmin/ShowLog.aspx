<%@ Page Language="C#" Inherits="ShowLog" %>
<html><body><form id="ShowLogForm" runat="server"><asp:PlaceHolder ID="logContentPlaceHolder" runat="server" /></form></body></html>
