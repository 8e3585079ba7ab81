<%@ Page Language="C#" Inherits="DynCF" ContentType="text/plain" %><%
    // The request's result as text: the server event, then every object of the list.
    var result = GetDataObjects();
    Response.Write("ServerEvent=" + ServerEvent + ";\r\n");
    foreach (var wds in result)
        Response.Write(wds.ToString(0));
%>
