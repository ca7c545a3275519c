<%@ Page Language="C#" Inherits="Lorlevo.SPS2010.WebParts.Layouts.BriroMex.CrossViewConfig" %>
<%@ Register Assembly="BriroMex" Namespace="Lorlevo.SPS2010.WebParts.BriroMex" TagPrefix="cv" %>
<!DOCTYPE html>
<html>
<head runat="server">
<title>Select Fields</title>
<script type="text/javascript" src="/_wpresources/BriroMex/1.0.0.0__b53260305f33423e/BriroMex.js"></script>
</head>
<body>
<form id="form1" runat="server"><cv:FieldsConfig ID="FieldsConfig1" runat="server" /></form>
</body>
</html>
