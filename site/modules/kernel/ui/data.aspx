<%@ Page Language="C#" Inherits="modules_kernel_ui_data" ContentType="text/plain" %><%= result %>
