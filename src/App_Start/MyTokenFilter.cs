/*
 * Blocks API calls that lack a valid login token, unless the action or its controller carries
 * NoLoginAttribute. The token is read from the action argument named jobjPara and resolved through
 * TokenManage.GetUser. A failed lookup sets the response to the TokenInvalid message, which stops
 * the action from running.
 */
using System;
using System.Linq;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.WebAPI.App_Start
{
    /// <summary>
    /// 标记无需登录的接口
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class NoLoginAttribute : Attribute
    {
    }

    /// <summary>
    /// 全局token验证：未标记NoLogin的接口，body中的token必须有效
    /// </summary>
    public class MyTokenFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // A NoLogin mark on the controller exempts every action in it, and a mark on a single
            // action exempts only that action.
            if (actionContext.ActionDescriptor.GetCustomAttributes<NoLoginAttribute>().Any()
                || actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<NoLoginAttribute>().Any())
                return;
            object para;
            // Only the argument named jobjPara is checked, so a protected action must use that
            // name for its JSON body parameter.
            actionContext.ActionArguments.TryGetValue("jobjPara", out para);
            if (TokenManage.GetUser((para as JObject).GetValueExt("token")) == null)
                actionContext.Response = Commons.ShowMessage(StatusEnum.TokenInvalid).toJson();
        }
    }
}
