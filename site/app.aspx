<%@ Page Language="C#" Inherits="Pelvitix.GARRITRO.RacTool.RacToolPage" AutoEventWireup="false" %>
<script runat="server">
    // Mono can't wire Page_Load when the class has two of them: the page's own is called here.
    protected override void OnLoad(EventArgs e) { Page_Load(this, e); base.OnLoad(e); }
</script>
<!DOCTYPE html>
<html>
<head>
  <title>RacTool</title>
  <script type="text/javascript">
    function restart() { top.location.reload(); }
    function emergencyExit(msg) { document.body.innerHTML = msg; }
  </script>
</head>
<body>
  <p>Control frame: <a id="ifDynCF" href="<%= pDeepLink %>"><%= pDeepLink %></a></p>
  <p>WinId: <span id="WinId"><%= WinId %></span></p>
  <iframe name="f_stat" src="<%= pDeepLink %>" style="width:100%;height:60em"></iframe>
</body>
</html>
