/*
 * Web API action filter that, after each action, gathers the raw request body, the token field of
 * a jobjPara argument and the response text, and writes them as a SysLogInfo row on a background
 * task. OnActionExecuting parses jobjPara only on non-GET calls and then defers to the base class.
 * OnActionExecuted does the logging once the action has produced a response, and clears the body
 * for URLs naming an upload action. RequestInfo is a plain holder of token, URL and request time
 * strings.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using CydeDex.utility;
using System.Threading.Tasks;

namespace CydeDex.WebAPI.Common
{
    /// <summary>
    /// api接口过滤器
    /// </summary>
    public class ApiActionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var request = actionContext.Request;

            if (actionContext.ActionArguments.Count > 0)//c#奇怪现象，有参函数情况下参数为0，也不会抛异常参数为0，怎么扯都可以
            {
                // Only non-GET requests with a non-null jobjPara argument are parsed; text that is
                // not a JSON object makes JObject.Parse throw here, before the action runs.
                if (request.Method != HttpMethod.Get)
                {
                    if (actionContext.ActionArguments.ContainsKey("jobjPara"))
                    {
                        var para = actionContext.ActionArguments["jobjPara"];
                        if (para != null)
                        {
                            var jobject = JObject.Parse(para.ToString());
                            var token = jobject.GetValueExt("token");
                        }
                    }
                }
            }

            base.OnActionExecuting(actionContext);
        }



        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            base.OnActionExecuted(actionExecutedContext);

            // The content stream may already have been consumed, so it is rewound to position 0
            // before reading; a null or zero-length stream leaves the logged body empty.
            Stream stream = actionExecutedContext.Request.Content.ReadAsStreamAsync().Result;
            string requestDataStr = "";
            if (stream != null && stream.Length > 0)
            {
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    requestDataStr = streamReader.ReadToEnd();
                }
            }

            var ActionArguments = actionExecutedContext.ActionContext.ActionArguments;
            string parentJson = string.Empty;


            string token = string.Empty;
            // The token comes from the jobjPara argument, not from the raw body; without that
            // argument it stays empty in the log row.
            if (ActionArguments.ContainsKey("jobjPara") && ActionArguments["jobjPara"] != null)
            {
                parentJson = ActionArguments["jobjPara"].ToString();
                var jobj = JObject.Parse(parentJson);
                token = jobj.GetValueExt("token");
                parentJson = JsonConvert.SerializeObject(jobj);
            }

            //Response.Result回复的结果
            string responseDataStr = "";
            var response = actionExecutedContext.Response;
            // Nothing is logged when there is no response, for example when the action threw.
            if (response != null)
            {
                responseDataStr = response.Content.ReadAsStringAsync().Result;

                var apiurl = actionExecutedContext.Request.RequestUri;
                // Plain substring match on the whole URL, so any URL containing one of these
                // names, UploadMpImage4NetFile included, also has its body cleared.
                if (apiurl.ToString().Contains("UploadImage") || apiurl.ToString().Contains("UploadExcel") || apiurl.ToString().Contains("UploadMpImage") || apiurl.ToString().Contains("UploadMpMaterial"))
                {
                    //上传图片上传文件不需写记录
                    parentJson = requestDataStr = "";
                }
                // The IP and the strings above are captured before Task.Run, and the insert then
                // runs without the request waiting for it.
                var ip = Commons.GetIp;
                Task.Run(() =>
                {
                    try
                    {

                        var sysLog = new Model.SysLogInfo()
                        {
                            DateAdded = DateTime.Now,
                            IP = ip,
                            Para = requestDataStr,
                            ApiUrl = apiurl.ToString(),
                            Result = responseDataStr,
                            Type = 1,
                            Token = token
                        };
                        BLL.BLLFactory<BLL.SysLog>.Instance.Insert(sysLog);
                    }
                    catch (Exception ex)
                    {
                        // An insert failure is logged and rethrown inside the background task,
                        // where no caller awaits it.
                        Log.Error(typeof(ApiActionFilter), ex);
                        throw ex;
                    }
                });
            }
        }
    }

    public class RequestInfo
    {
        public string Token { get; set; }
        public string ApiUrl { get; set; }
        public string RequestDateTime { get; set; }
    }
}
