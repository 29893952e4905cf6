/*
 * Registers MVC routes, telling routing only to skip .axd resource handler requests.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace MessageSendApiServices
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

        }
    }
}
