<%@ Control Language="C#" Inherits="WebAdmin.Controls.ManageOCRFormats" %>
<asp:CheckBox ID="chkPdfEnabled" runat="server" Text="PDF" />
<asp:CheckBox ID="chkTiffEnabled" runat="server" Text="TIFF" />
