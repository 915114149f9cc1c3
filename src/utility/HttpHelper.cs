using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;

namespace CydeDex.utility
{
    /// <summary>
    /// 访问外部服务（地址取自Web.config appSettings）
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// appSettings中配置的外部服务地址
        /// </summary>
        public static string Url(string setting, string path)
        {
            return ConfigurationManager.AppSettings[setting].TrimEnd('/') + path;
        }

        private static WebClient Client(IDictionary<string, string> headers)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            if (headers != null)
                foreach (var h in headers) client.Headers[h.Key] = h.Value;
            return client;
        }

        public static string Get(string url)
        {
            using (var client = Client(null)) return client.DownloadString(url);
        }

        public static string Post(string url, string body, string contentType = "application/json", IDictionary<string, string> headers = null)
        {
            using (var client = Client(headers))
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType + "; charset=utf-8";
                return client.UploadString(url, body);
            }
        }

        /// <summary>
        /// multipart上传文件
        /// </summary>
        public static string PostFile(string url, string filePath)
        {
            using (var client = Client(null)) return Encoding.UTF8.GetString(client.UploadFile(url, filePath));
        }
    }
}
