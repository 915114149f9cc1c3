/*
 * Lets Web API bind a text/xml or application/xml request body to a JObject parameter by turning
 * each child of the root element into a string property. It only reads and never writes responses.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace CydeDex.WebAPI.App_Start
{
    /// <summary>
    /// 读取微信支付结果通知的XML正文：根节点下每个子节点为一个字符串属性（CDATA取其内容），只读不写
    /// </summary>
    public class WxPayXmlFormatter : MediaTypeFormatter
    {
        public WxPayXmlFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/xml"));
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/xml"));
        }

        public override bool CanReadType(Type type) => type == typeof(JObject);

        public override bool CanWriteType(Type type) => false;

        public override Task<object> ReadFromStreamAsync(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger)
        {
            var root = XElement.Load(readStream);
            // XElement.Value joins all descendant text, so nested elements become one flat string.
            // Two children with the same name make the JObject constructor throw, because JObject
            // rejects duplicate property names.
            return Task.FromResult<object>(new JObject(root.Elements().Select(e => new JProperty(e.Name.LocalName, e.Value))));
        }
    }
}
