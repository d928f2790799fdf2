<%@ Page Language="C#" Inherits="RallaRen.Longitude.ZaltatecRank.Default" %>
