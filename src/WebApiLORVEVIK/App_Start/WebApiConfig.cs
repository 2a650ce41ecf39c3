/*
 * Registers attribute routes and a conventional route that takes controller and action from the
 * URL with an optional id, then loads the log4net configuration.
 */
using System.Web.Http;
using log4net.Config;

namespace WebApiLORVEVIK
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API-Routen
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            XmlConfigurator.Configure();
        }
    }
}
