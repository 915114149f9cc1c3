using System;
using Newtonsoft.Json.Linq;

namespace CydeDex.utility
{
    /// <summary>
    /// 请求参数读取
    /// </summary>
    public static class JObjectExtension
    {
        /// <summary>
        /// 取字符串值，不存在时返回""
        /// </summary>
        public static string GetValueExt(this JObject jobj, string key)
        {
            return jobj.GetValueExt(key, "", false, true, "");
        }

        /// <summary>
        /// 取指定类型的值，必填且为空时抛出MyException
        /// </summary>
        public static T GetValueExt<T>(this JObject jobj, string key, T defaultValue, bool required, string errMsg = "")
        {
            JToken token = jobj?[key];
            if (token == null || token.Type == JTokenType.Null || (token.Type == JTokenType.String && token.ToString().Trim() == "")
                || (token is JContainer container && container.Count == 0))
            {
                if (required) throw new MyException(string.IsNullOrEmpty(errMsg) ? key + "不能为空" : errMsg);
                return defaultValue;
            }
            try
            {
                return token.ToObject<T>();
            }
            catch (Exception)
            {
                throw new MyException(key + "格式不正确");
            }
        }

        /// <summary>
        /// 取字符串值，可去除首尾空格
        /// </summary>
        public static string GetValueExt(this JObject jobj, string key, string defaultValue, bool required, bool trim, string errMsg)
        {
            string value = jobj.GetValueExt<string>(key, defaultValue, required, errMsg);
            return trim && value != null ? value.Trim() : value;
        }
    }
}
