<%@ Page Language="C#" %>
<%-- Stands in for OWA's forms-logon page, customised as the OTP module needs: it also posts "otp". --%>
<!DOCTYPE html>
<html>
<head><title>Outlook Web App</title></head>
<body>
<% if (Request.QueryString["reason"] == "2") { %><p>The user name, password or one-time password isn't correct.</p><% } %>
<form method="post" action="/owa/auth.owa">
<input type="hidden" name="destination" value="<%= HttpUtility.HtmlAttributeEncode(Request.QueryString["url"] ?? Request.Url.GetLeftPart(UriPartial.Authority) + "/owa/") %>" />
<p>User name <input name="username" /></p>
<p>Password <input type="password" name="password" /></p>
<p>One-time password <input name="otp" autocomplete="off" /></p>
<p><input type="submit" value="Sign in" /></p>
</form>
</body>
</html>
