using System;
using System.Web;
using CydeDex.WebAPI.Common;

namespace CydeDex.utility
{
    public static class Commons
    {
        /// <summary>
        /// 生成返回消息，msg为空时取枚举文字
        /// </summary>
        public static ResultMessage ShowMessage(StatusEnum status, string msg = null)
        {
            return new ResultMessage { ResponseID = (int)status, Message = string.IsNullOrEmpty(msg) ? status.GetEnumText() : msg };
        }

        /// <summary>
        /// 当前请求的客户端IP
        /// </summary>
        public static string GetIp
        {
            get
            {
                var request = HttpContext.Current?.Request;
                if (request == null) return "";
                var forwarded = request.Headers["X-Forwarded-For"];
                return string.IsNullOrEmpty(forwarded) ? request.UserHostAddress : forwarded.Split(',')[0].Trim();
            }
        }
    }

    /// <summary>
    /// 业务异常，由异常过滤器返回ResponseID 2
    /// </summary>
    public class MyException : Exception
    {
        public MyException(string message) : base(message) { }
    }

    /// <summary>
    /// log4net日志
    /// </summary>
    public static class Log
    {
        public static void Error(Type type, Exception ex)
        {
            log4net.LogManager.GetLogger(type).Error(ex.Message, ex);
        }

        public static void Error(Type type, string msg)
        {
            log4net.LogManager.GetLogger(type).Error(msg);
        }
    }
}
