<%@ Page Language="C#" ValidateRequest="false" %>
<%@ Register Assembly="ChatControl" Namespace="ChatControl" TagPrefix="cc" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            Chat2.UserName = Request.QueryString["user"];
            Chat2.ChatTopic = Request.QueryString["topic"];
        }
        Chat2.HistoryCapacity = int.Parse(Request.QueryString["keep"] ?? "2");
    }

    protected void Censor(ref string text)
    {
        text = text.Replace("darn", "****");
    }
</script>
<form runat="server">
    <cc:WebChat ID="Chat2" runat="server" CallBackInterval="5" InitialFocus="false" OnChatter="Censor" />
</form>
