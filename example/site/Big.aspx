<%@ Page Language="C#" %>
<% for (int i = 0; i < 65536; i++) Response.Write("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde\n"); %>
