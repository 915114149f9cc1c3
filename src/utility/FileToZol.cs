using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace CydeDex.utility
{
    /// <summary>
    /// 上传文件到图片空间
    /// </summary>
    public static class FileToZol
    {
        /// <summary>
        /// 上传文件，返回图片空间的地址，错误写入errmsg
        /// </summary>
        public static string UploadFileToZol(byte[] bytes, string fileName, ref string errmsg)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                    var result = JObject.Parse(System.Text.Encoding.UTF8.GetString(client.UploadData(HttpHelper.Url("ZolApi", "/upload?name=" + Uri.EscapeDataString(fileName)), bytes)));
                    errmsg = result.GetValueExt("error");
                    return result.GetValueExt("url");
                }
            }
            catch (Exception ex)
            {
                errmsg = ex.Message;
                return "";
            }
        }
    }
}
