/*
 * Turns a result into an HttpResponseMessage whose body is UTF-8 application/json text, choosing
 * the serializer by the value's type.
 */
using System;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Text;
using CydeDex.utility;
using CydeDex.Model;
using CydeDex.WebAPI.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CydeDex.WebAPI
{
    public static class HttpResponseExtension
    {
        public static HttpResponseMessage toJson(this object obj)
        {
            String str;
            // JToken values are written compactly with Formatting.None. Strings and chars are
            // treated as ready-made JSON and copied verbatim, so a string such as {"code":0} goes
            // out unchanged.
            if (obj is JToken)
            {
                str = ((JToken)obj).ToString(Formatting.None);
            }
            else if (obj is String || obj is Char)
            {
                str = obj.ToString();
            }
            else
            {
                JavaScriptSerializer Serializer = new JavaScriptSerializer();
                str = Serializer.Serialize(obj);
            }

            HttpResponseMessage result = new HttpResponseMessage { Content = new StringContent(str, Encoding.GetEncoding("UTF-8"), "application/json") };

            return result;
        }

        /// <summary>
        /// This overload is chosen at compile time over the object one whenever the static type is
        /// ResultMessage. JToken data goes through Newtonsoft, and any other data goes through
        /// JavaScriptSerializer.
        /// </summary>
        public static HttpResponseMessage toJson(this ResultMessage res)
        {
            JavaScriptSerializer Serializer = new JavaScriptSerializer();
            String str = res.Data is JToken ? JsonConvert.SerializeObject(res) : Serializer.Serialize(res);
            HttpResponseMessage result = new HttpResponseMessage { Content = new StringContent(str, Encoding.GetEncoding("UTF-8"), "application/json") };
            return result;
        }
    }
}
