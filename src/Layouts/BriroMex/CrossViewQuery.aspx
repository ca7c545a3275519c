<%@ Page Language="C#" Inherits="Lorlevo.SPS2010.WebParts.Layouts.BriroMex.CrossViewQuery" %>
<%@ Register Assembly="BriroMex" Namespace="Lorlevo.SPS2010.WebParts.BriroMex" TagPrefix="cv" %>
<!DOCTYPE html>
<html>
<head runat="server">
<title>Build Query</title>
<script type="text/javascript" src="/_wpresources/BriroMex/1.0.0.0__b53260305f33423e/BriroMex.js"></script>
</head>
<body>
<form id="form1" runat="server"><cv:QueryBuilder ID="QueryBuilder1" runat="server" /></form>
</body>
</html>
