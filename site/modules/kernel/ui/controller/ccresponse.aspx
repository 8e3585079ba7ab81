<%@ Page Language="C#" Inherits="CCResponseWebPage" %>
