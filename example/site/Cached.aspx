<%@ Page Language="C#" %>
<% Response.AppendHeader("PageCache-Time", "60"); %>
<html><body><p>Cached at <%= DateTime.UtcNow.ToString("o") %></p></body></html>
