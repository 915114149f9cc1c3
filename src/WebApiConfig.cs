/*
 * Configures Web API at startup: attribute routes, cross-origin access, three global filters, an
 * extra formatter and the conventional route.
 */
using System.Configuration;
using System.Web.Http;
using System.Web.Http.Cors;
using CydeDex.WebAPI.Common;
using CydeDex.WebAPI.App_Start;
using System.Web.Http.WebHost;

namespace CydeDex.WebAPI
{
    public static class WebApiConfig
    {
        /// <summary>
        /// CORS origins come from the CorsOrigins app setting, any header and method are allowed,
        /// and credentials are permitted. The formatter is inserted at index 0 so it is tried
        /// before the default JSON and XML formatters.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Web API 路由
            config.MapHttpAttributeRoutes();

            //针对跨域全局配置，带凭据只允许配置中的来源
            config.EnableCors(new EnableCorsAttribute(ConfigurationManager.AppSettings["CorsOrigins"], "*", "*") { SupportsCredentials = true });

            //注册全局token验证
            config.Filters.Add(new MyTokenFilter());

            //注册全局异常处理过滤器
            config.Filters.Add(new WebApiExceptionFilterAttribute());

            //注册action过滤器
            config.Filters.Add(new ApiActionFilter());

            //微信支付通知的XML正文读为JObject
            config.Formatters.Insert(0, new WxPayXmlFormatter());

            // A path such as api/MemberRights/RightsBagAdd maps to that controller and action, and
            // the trailing id may be omitted.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{Action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
