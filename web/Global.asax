<%@ Application Language="C#" %>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		Garvoro.AutoAPI.Initialize();
		Garvoro.AutoAPI.ProtectEndPoints.Add("tbl_secrets");
		Garvoro.AutoAPI.EndPointAliases.Add("tbl_customers => customers");
		Garvoro.AutoAPI.EndPointAliases.Add("tbl_secrets => secrets");
	}

	void Application_BeginRequest(object sender, EventArgs e)
	{
		Garvoro.AutoAPI.StartAPI();
	}
</script>
