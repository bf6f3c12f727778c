<%@ Application Language="C#" %>
<%@ Import Namespace="System.Web.Http" %>
<script runat="server">
    // The test host's start: the same configuration as obviLor.WebApiApplication.Application_Start,
    // begun behind the licence check (LicenseChecker.Check() is the one call it leaves out).
    void Application_Start(object sender, EventArgs e)
    {
        log4net.Config.XmlConfigurator.Configure();
        GlobalConfiguration.Configure(obviLor.WebApiConfig.Register);
        obviLor.Controllers.Managers.SchedulerMgr.Instance.StartScheduler();
    }

    void Application_End(object sender, EventArgs e)
    {
        obviLor.Controllers.Managers.SchedulerMgr.Instance.ShutDownScheduler();
    }
</script>
