<%@ Control Language="C#" Inherits="WebAdmin.ServiceManagerControl" %>
<asp:UpdatePanel ID="serviceControllerUpdatePanel" runat="server"><ContentTemplate>
<asp:Label ID="labelError" runat="server" />
<asp:Label ID="serviceStatusLabel" runat="server" />
<asp:Label ID="labelTotalFilesCountServer" runat="server" />
<asp:Label ID="labelTotalFilesCountFarm" runat="server" />
<asp:Label ID="labelSucceededServer" runat="server" />
<asp:Label ID="labelSucceededFarm" runat="server" />
<asp:Label ID="labelFailedServer" runat="server" />
<asp:Label ID="labelFailedFarm" runat="server" />
<asp:Label ID="labelDocsPerHrServer" runat="server" />
<asp:Label ID="labelMbPerHrServer" runat="server" />
<asp:Label ID="labelDocsPerHrFarm" runat="server" />
<asp:Label ID="labelMbPerHrFarm" runat="server" />
<asp:UpdatePanel ID="updatePanelPendingFilesServer" runat="server"><ContentTemplate>
<asp:MultiView ID="multiViewPendingFilesServer" runat="server" ActiveViewIndex="0"><asp:View ID="viewProgressServer" runat="server"><asp:Image ID="imageLoadingServer" runat="server" /><asp:Timer ID="timerLoadingServer" runat="server" Interval="2000" OnTick="TimerProgressTickServer" /></asp:View><asp:View ID="viewCompleteServer" runat="server"><asp:Label ID="labelPendingFilesServer" runat="server" /></asp:View></asp:MultiView>
</ContentTemplate></asp:UpdatePanel>
<asp:UpdatePanel ID="updatePanelPendingFilesFarm" runat="server"><ContentTemplate>
<asp:MultiView ID="multiViewPendingFilesFarm" runat="server" ActiveViewIndex="0"><asp:View ID="viewProgressFarm" runat="server"><asp:Image ID="imageLoadingFarm" runat="server" /><asp:Timer ID="timerLoadingFarm" runat="server" Interval="2000" OnTick="TimerProgressTickFarm" /></asp:View><asp:View ID="viewCompleteFarm" runat="server"><asp:Label ID="labelPendingFilesFarm" runat="server" /></asp:View></asp:MultiView>
</ContentTemplate></asp:UpdatePanel>
<div id="startServiceSection" runat="server"><asp:LinkButton ID="startServiceLinkButton" runat="server" Text="Start" OnClick="startServiceLinkButton_Click" /></div>
<div id="stopServiceSection" runat="server"><asp:LinkButton ID="stopServiceLinkButton" runat="server" Text="Stop" OnClick="stopServiceLinkButton_Click" /><asp:CheckBox ID="removePendingDocumentsCheckBox" runat="server" /></div>
<asp:UpdateProgress ID="statusChangeUpdateProgress" runat="server"><ProgressTemplate>Please wait...</ProgressTemplate></asp:UpdateProgress>
</ContentTemplate></asp:UpdatePanel>
