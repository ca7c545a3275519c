<%@ Page Language="C#" %>
<%@ Register Assembly="BriroMex" Namespace="Lorlevo.SPS2010.WebParts.BriroMex" TagPrefix="cv" %>
<%@ Register Assembly="Microsoft.SharePoint" Namespace="Microsoft.SharePoint.WebPartPages" TagPrefix="sp" %>
<script runat="server">
    // The tool pane edits the web part beside it, as SharePoint's does in edit mode.
    void Page_PreInit(object sender, EventArgs e)
    {
        ToolPane1.SelectedWebPart = BriroMex1;
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>BriroMex example</title></head>
<body>
<form id="form1" runat="server">
<table><tr>
<td valign="top" style="width:60%"><cv:BriroMex ID="BriroMex1" runat="server" /></td>
<td valign="top"><sp:ToolPane ID="ToolPane1" runat="server" /></td>
</tr></table>
</form>
</body>
</html>
