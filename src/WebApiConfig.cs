/*
 * Configures Web API by enabling cross-origin calls, mapping routes, and making JSON the only
 * response format.
 */
using System.Web.Http;
using System.Web.Http.Cors;

namespace MessageSendApiServices
{
    public class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API 配置和服务

            //跨域
            var cors = new EnableCorsAttribute("*", "*", "*");
            // The "*" arguments allow any origin, any header and any method.
            config.EnableCors(cors);
            // Web API 路由
            config.MapHttpAttributeRoutes();

            // Attribute routes are mapped first, and this route then maps paths like api/x/5,
            // where the id may be omitted.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            config.Formatters.Remove(config.Formatters.XmlFormatter);//json与xml数据格式转换（移除xml）
            // Reference loops in serialized objects are skipped instead of raising an error.
            config.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling =
                Newtonsoft.Json.ReferenceLoopHandling.Ignore;
        }
    }
}
