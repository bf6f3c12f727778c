/*
 * Runs LicenseChecker.Check, configures log4net, registers Web API and then starts the scheduler,
 * which Application_End shuts down.
 */
using System.Web.Http;
using log4net.Config;
using obviLor.BusinessLogic;
using obviLor.Controllers.Managers;

namespace obviLor
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            LicenseChecker.Check();

            // Logging is set up before Web API registration, so loggers work from the first
            // request.
            XmlConfigurator.Configure();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            SchedulerMgr.Instance.StartScheduler();
        }

        protected void Application_End()
        {
            SchedulerMgr.Instance.ShutDownScheduler();
        }
    }
}
