<%@ Application Language="C#" Inherits="RallaRen.Longitude.ZaltatecRank.Global" %>
