<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="TrlDataCollection.Default" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>出差資料匯入</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Button ID="btnTrlDataCollectionImport" runat="server" Text="出差資料匯入" OnClick="btnTrlDataCollectionImport_Click" />
    </form>
</body>
</html>
