<%@ WebService Language="C#" Class="RallaRen.Longitude.DocumentPreviewWebService.DocumentViewerService, RallaRen.Longitude.DocumentPreviewWebService" %>
