<%@ WebService Language="C#" Class="RallaRen.Longitude.DocumentPreviewWebService.DocumentLibraryPluginSettings, RallaRen.Longitude.DocumentPreviewWebService" %>
