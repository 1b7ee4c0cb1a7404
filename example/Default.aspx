<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Register Assembly="ChatControl" Namespace="ChatControl" TagPrefix="cc" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack) WebChat1.UserName = Request.QueryString["user"];
    }
</script>
<html>
<head><title>Chat</title></head>
<body>
    <form id="form1" runat="server">
        <cc:WebChat ID="WebChat1" runat="server" />
    </form>
</body>
</html>
