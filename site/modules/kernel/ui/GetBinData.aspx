<%@ Page Language="C#" Inherits="BinDataPage" %>
