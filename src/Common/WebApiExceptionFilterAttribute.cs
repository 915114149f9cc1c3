/*
 * Exception filter that logs every unhandled action exception and replaces the response with a
 * serialized ResultMessage. The type check is an exact match, so only MyException itself, not a
 * subclass, gets ResponseID 2 with its own message. Every other exception gets ResponseID -1 and
 * the generic systemMaintenance text, so its message stays out of the reply.
 */
using CydeDex.utility;
using System.Net.Http;
using System.Web.Http.Filters;

namespace CydeDex.WebAPI.Common
{
    /// <summary>
    /// 异常处理过滤器
    /// </summary>
    public class WebApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Exception.GetType() == typeof(MyException))
            {
                Log.Error(this.GetType(), actionExecutedContext.Exception);
                ResultMessage result = new ResultMessage();
                result.ResponseID = 2;
                result.Message = actionExecutedContext.Exception.Message;
                actionExecutedContext.Response = result.toJson();
            }
            else
            {
                Log.Error(this.GetType(), actionExecutedContext.Exception);
                ResultMessage result = new ResultMessage();
                result.ResponseID = -1;
                result.Message = StatusEnum.systemMaintenance.GetEnumText();
                actionExecutedContext.Response = result.toJson();
            }
        }
    }
}
