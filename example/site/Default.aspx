<%@ Page Language="C#" %>
<html><body>
<p>Value: <%= 6 * 7 %></p>
<p>PathInfo: <%= Request.PathInfo %></p>
<p>Field length: <%= (Request.Form["field"] ?? "").Length %></p>
</body></html>
