/*
 * Web API endpoints that take image, spreadsheet and remote-URL uploads, store them under the
 * site's /u/ or /excel/ folders and hand them on to FileToZol or MsgSend. Multipart uploads go
 * through MultipartFormDataStreamProvider, which writes each part to a temporary file; the actions
 * then read or copy that file under a generated name and delete the temporary one. Remote images
 * are fetched by GetImageStreamAsync, which follows redirects by hand and relies on
 * GetPublicAddressAsync and IsPublicAddress to reach only hosts whose every resolved address lies
 * outside loopback, private, link-local and multicast ranges. Results are wrapped in ResultMessage
 * and serialized with toJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CydeDex.BLL;
using CydeDex.Sync;
using CydeDex.utility;
using CydeDex.WebAPI.App_Start;
using CydeDex.WebAPI.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

using System.Drawing;

namespace CydeDex.WebAPI.Controllers
{
    /// <summary>
    /// 文件上传
    /// </summary>
    public class UploadFileController : ApiController
    {
        #region 上传图片
        /// <summary>
        /// 上传图片 
        /// </summary>
        /// <returns></returns>
        [NoLogin]
        [HttpPost, AcceptVerbs("Post")]
        public async Task<HttpResponseMessage> UploadImage()
        {

            // A non-multipart body throws MyException, which WebApiExceptionFilterAttribute turns
            // into ResponseID 2 with this message when that filter applies.
            if (!Request.Content.IsMimeMultipartContent("form-data"))
            {
                throw new MyException("格式不正确");
            }

            var path = HttpContext.Current.Server.MapPath("/u/");
            JArray imgArr = new JArray();
            List<string> imgList = new List<string>();


            // The provider saves every file part to a temporary file inside path before the loop
            // starts.
            var provider = new MultipartFormDataStreamProvider(path);
            var bodyparts = await Request.Content.ReadAsMultipartAsync(provider);

            foreach (MultipartFileData file in bodyparts.FileData)
            {
                var fileheadname = file.Headers.ContentDisposition.FileName;
                string localfilename = file.LocalFileName;
                Random rd = new Random();
                StringBuilder serial = new StringBuilder();
                // Name is a 12-digit minute timestamp plus a random 100 to 998 (Next excludes its
                // upper bound), 15 digits in all with no extension.
                serial.Append(DateTime.Now.ToString("yyyyMMddHHmm"));
                serial.Append(rd.Next(100, 999).ToString());
                var fname = serial.ToString();
                #region 保存图片
                path += fname;

                // The whole temporary file is read into memory and then deleted, so this action
                // leaves nothing of it on disk.
                FileStream fs = new FileStream(localfilename, FileMode.Open, FileAccess.Read);
                byte[] byteArr = new byte[fs.Length];

                fs.Read(byteArr, 0, byteArr.Length);
                fs.Close();
                File.Delete(localfilename);
                #endregion

                //上传到zol图片空间上 返回上传后的url
                string errmsg = null;
                // Upload errors are only logged; the returned URL is still added to the list,
                // whatever it holds.
                string zolImgUrl = FileToZol.UploadFileToZol(byteArr, fname, ref errmsg);

                if (errmsg != null && errmsg != "")
                {
                    Log.Error(typeof(UploadFileController), "上传图片到zol 出现错误:" + errmsg);
                }

                imgArr.Add(zolImgUrl);
                imgList.Add(zolImgUrl);
            }

            // ResponseID stays at its default 0, and Data lists the returned URLs in file-part
            // order.
            ResultMessage resultMsg = new ResultMessage();
            resultMsg.Data = imgList;

            return resultMsg.toJson();

        }

        #endregion


        #region 上传Excel
        /// <summary>
        /// 上传Excell
        /// </summary>
        /// <returns></returns>
        [NoLogin]
        [HttpPost, AcceptVerbs("Post")]
        public async Task<HttpResponseMessage> UploadExcel()
        {
            // Every exception in this block, including the UnsupportedMediaType thrown below and
            // the one from FileData[0] when no file part is sent, is caught and returned as a
            // systemMaintenance message.
            try
            {
                if (!Request.Content.IsMimeMultipartContent("form-data"))
                {
                    throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
                }
                var path = HttpContext.Current.Request.MapPath("/excel/");
                var provider = new MultipartFormDataStreamProvider(path);
                //保存部分
                var bodyparts = await Request.Content.ReadAsMultipartAsync(provider);
                var file = bodyparts.FileData[0];
                Random rd = new Random();
                StringBuilder serial = new StringBuilder();
                serial.Append(DateTime.Now.ToString("yyyyMMddHHmm"));
                serial.Append(rd.Next(100, 999).ToString());
                var fname = serial.ToString();

                // Quotes around the client file name are stripped, the extension is taken from the
                // last dot with the dot, and it is checked case-insensitively: Report.XLSX gives
                // .XLSX, then xlsx, which is accepted, while a name with no dot gives an empty
                // extension and is rejected.
                string orfilename = file.Headers.ContentDisposition.FileName.TrimStart('\"').TrimEnd('\"');
                var dotIndex = orfilename.LastIndexOf('.');
                var fileExt = dotIndex >= 0 ? orfilename.Substring(dotIndex) : "";
                var fileTypes = "xls,xlsx";
                if (String.IsNullOrEmpty(fileExt) || Array.IndexOf(fileTypes.Split(','), fileExt.Substring(1).ToLower()) == -1)
                {
                    return Commons.ShowMessage(StatusEnum.parameterIllegal, "上传格式不正确").toJson();
                }

                FileInfo fileinfo = new FileInfo(file.LocalFileName);
                // The temporary file is copied under the generated name plus the original
                // extension, overwriting any file of that name, and then deleted.
                fileinfo.CopyTo(Path.Combine(path, fname + fileExt), true);
                fileinfo.Delete();

                // Returns the site-relative path, not the physical one.
                string excellFile = "/excel/" + fname + fileExt;
                ResultMessage resultMsg = new ResultMessage();
                resultMsg.Data = excellFile;
                return resultMsg.toJson();
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "上传文件异常 errmsg=" + ex.Message);
                return Commons.ShowMessage(StatusEnum.systemMaintenance, "").toJson();
            }

        }
        #endregion



        /// <summary>
        /// 上传互联网图片 到 公众号图片库
        /// 只支持jpg格式 公众号上传格式为jpg
        /// </summary>
        /// <returns></returns>
        [NoLogin]
        [HttpPost, AcceptVerbs("Post")]
        public async Task<HttpResponseMessage> UploadMpImage4NetFile()
        {
            string token = string.Empty;

            var path = HttpContext.Current.Server.MapPath("/u/");

            string netImageStr = "";

            try
            {
                // A failure while reading the request parameters returns needToken; a missing
                // parameter is just null and falls through.
                token = HttpContext.Current.Request.Params["token"];
                netImageStr = HttpContext.Current.Request.Params["netImages"];

            }
            catch (Exception e)
            {
                return Commons.ShowMessage(StatusEnum.needToken).toJson();
            }


            // netImages is a comma-separated list; empty entries, such as one left by a trailing
            // comma, are skipped.
            var imagesList = (netImageStr ?? "").Split(',').Where(i => !string.IsNullOrEmpty(i));
            var resultList = new List<object>();

            // Automatic redirects are off so GetImageStreamAsync can check every redirect target
            // itself; one client serves all images in the batch.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                MsgSend msg = new MsgSend();
                foreach (var imageSrc in imagesList)
                {
                    try
                    {
                        // A fresh GUID name per image keeps file names unique within the batch.
                        var fname = Guid.NewGuid().ToString("N") + ".jpg";
                        //当你拿到一个图片stream时读取图像
                        using (var stream = await GetImageStreamAsync(client, imageSrc))
                        using (Image image = Image.FromStream(stream))
                        {
                            // Image.FromStream fails on data that is not an image, which lands in
                            // the catch below and drops that entry.
                            image.Save(Path.Combine(path, fname));
                        }

                        // MsgSend gets both the physical path and the site-relative one; its JSON
                        // reply is read back as a ResultMessage, and the url field of its Data
                        // object is paired with the source URL.
                        var resJson = msg.AddMpImage(token, path + fname, "/u/" + fname);
                        var resJsonData = JsonConvert.DeserializeObject<ResultMessage>(resJson).Data;
                        var res = new { netUrl = imageSrc, imageUrl = JObject.Parse(resJsonData.ToString()).GetValueExt("url") };
                        resultList.Add(res);
                    }
                    catch (Exception e)
                    {
                        // A failing image is logged and left out, so the result list can be
                        // shorter than the input list.
                        Log.Error(typeof(UploadFileController), e);
                    }
                }
            }


            ResultMessage resultMsg = new ResultMessage
            {
                Data = resultList
            };

            return resultMsg.toJson();
        }


        #region 上传到公众号图片库
        /// <summary>
        /// Stores the first uploaded file part under a timestamped .jpg name in /u/ and passes it
        /// to MsgSend.AddMpImage, returning that reply string through toJson.
        /// </summary>
        [NoLogin]
        [HttpPost, AcceptVerbs("Post")]
        public async Task<HttpResponseMessage> UploadMpImage()
        {
            string token = string.Empty;
            if (!Request.Content.IsMimeMultipartContent("form-data"))
            {
                throw new MyException("格式不正确");
            }

            var path = HttpContext.Current.Server.MapPath("/u/");
            var provider = new MultipartFormDataStreamProvider(path);


            try
            {
                // ToString on a missing token throws, which is caught and returned as needToken;
                // this check runs before the body is read.
                token = HttpContext.Current.Request.Params["token"].ToString();
            }
            catch (Exception e)
            {
                return Commons.ShowMessage(StatusEnum.needToken).toJson();
            }

            var bodyparts = await Request.Content.ReadAsMultipartAsync(provider);
            // Only the first file part is used; with no file part this index throws.
            var file = bodyparts.FileData[0];

            var fileheadname = file.Headers.ContentDisposition.FileName;
            string localfilename = file.LocalFileName;
            Random rd = new Random();
            StringBuilder serial = new StringBuilder();
            serial.Append(DateTime.Now.ToString("yyyyMMddHHmm"));
            serial.Append(rd.Next(100, 999).ToString());
            var fname = serial.ToString() + ".jpg";

            FileInfo fileinfo = new FileInfo(file.LocalFileName);
            fileinfo.CopyTo(Path.Combine(path, fname), true);
            fileinfo.Delete();
            MsgSend msg = new MsgSend();

            string re = msg.AddMpImage(token, path + fname, "/u/" + fname);


            return re.toJson();
        }

        #endregion



        #region 上传到公众号素材库
        /// <summary>
        /// Takes its image either from the netImage URL parameter or, when that is empty, from the
        /// first multipart file part, saves it under a timestamped .jpg name in /u/ and passes it
        /// to MsgSend.AddMpMaterial.
        /// </summary>
        [NoLogin]
        [HttpPost, AcceptVerbs("Post")]
        public async Task<HttpResponseMessage> UploadMpMaterial()
        {
            string token = string.Empty;
            var path = HttpContext.Current.Server.MapPath("/u/");
            string netImage = "";
            try
            {
                token = HttpContext.Current.Request.Params["token"].ToString();
                netImage = HttpContext.Current.Request.Params["netImage"];

            }
            catch (Exception e)
            {
                return Commons.ShowMessage(StatusEnum.needToken).toJson();
            }

            var fileheadname = "";
            string localfilename = "";
            Random rd = new Random();
            StringBuilder serial = new StringBuilder();
            serial.Append(DateTime.Now.ToString("yyyyMMddHHmm"));
            serial.Append(rd.Next(100, 999).ToString());
            var fname = serial.ToString() + ".jpg";


            MsgSend msg = new MsgSend();
            // The multipart check runs only in the upload branch, so a request carrying netImage
            // needs no multipart body.
            if (!string.IsNullOrEmpty(netImage))
            {
                //来源互联网图片
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    //当你拿到一个图片stream时读取图像
                    using (var stream = await GetImageStreamAsync(client, netImage))
                    using (Image image = Image.FromStream(stream))
                    {
                        image.Save(Path.Combine(path, fname));
                    }
                }

            }
            else
            {

                if (!Request.Content.IsMimeMultipartContent("form-data"))
                {
                    throw new MyException("格式不正确");
                }
                var provider = new MultipartFormDataStreamProvider(path);

                var bodyparts = await Request.Content.ReadAsMultipartAsync(provider);
                var file = bodyparts.FileData[0];

                fileheadname = file.Headers.ContentDisposition.FileName;
                localfilename = file.LocalFileName;


                FileInfo fileinfo = new FileInfo(file.LocalFileName);
                fileinfo.CopyTo(Path.Combine(path, fname), true);
                fileinfo.Delete();

            }


            string re = msg.AddMpMaterial(token, path + fname, "/u/" + fname);


            return re.toJson();
        }

        #endregion

        /// <summary>
        /// Fetches an image URL one hop at a time and returns the body stream of the first
        /// successful non-redirect response.
        /// </summary>
        private static async Task<Stream> GetImageStreamAsync(HttpClient client, string imageUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out uri))
            {
                throw new HttpRequestException("图片地址不正确");
            }
            // i runs from 0 to 50, so at most 51 requests are sent, that is 50 redirects followed;
            // after that it throws.
            for (int i = 0; i <= 50; i++)
            {
                IPAddress address = null;
                // Each hop, every redirect target included, must be HTTP or HTTPS and resolve only
                // to public addresses, or the whole fetch fails.
                if ((uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || (address = await GetPublicAddressAsync(uri.DnsSafeHost)) == null)
                {
                    throw new HttpRequestException("图片地址不正确");
                }
                //连接检查过的地址，Host 仍为原域名
                var request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(uri) { Host = address.ToString() }.Uri);
                // The request goes to the checked IP with the Host header set to the original host
                // and port, so the server still sees the requested name and no second DNS lookup
                // can yield another address.
                request.Headers.Host = uri.Authority;
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // the caller rather than buffered first.
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                int status = (int)response.StatusCode;
                // A 3xx with Location is resolved against the current URI, so a relative Location
                // keeps the current scheme and host, and the loop checks it again; a 3xx without
                // Location falls to EnsureSuccessStatusCode and throws.
                if (status >= 300 && status < 400 && response.Headers.Location != null)
                {
                    uri = new Uri(uri, response.Headers.Location);
                    response.Dispose();
                    continue;
                }
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync();
            }
            throw new HttpRequestException("图片地址重定向次数过多");
        }

        /// <summary>
        /// Resolves host and returns its first address only when there is at least one and every
        /// address is public; a DNS SocketException or any non-public address yields null, and an
        /// IP literal host resolves to itself.
        /// </summary>
        private static async Task<IPAddress> GetPublicAddressAsync(string host)
        {
            IPAddress[] addresses;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(host);
            }
            catch (SocketException)
            {
                return null;
            }
            return addresses.Length > 0 && addresses.All(IsPublicAddress) ? addresses[0] : null;
        }

        private static bool IsPublicAddress(IPAddress address)
        {
            // IPv4-mapped IPv6 addresses are unwrapped first so they go through the IPv4 checks
            // below.
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            if (IPAddress.IsLoopback(address))
            {
                return false;
            }
            // IPv6 rejects link-local, site-local, multicast, the unspecified address and
            // unique-local fc00::/7; masking the first byte with 0xFE matches both 0xFC and 0xFD.
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                byte[] b6 = address.GetAddressBytes();
                return !(address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast
                    || address.Equals(IPAddress.IPv6Any) || (b6[0] & 0xFE) == 0xFC);
            }
            byte[] b = address.GetAddressBytes();
            // IPv4 rejects 0/8, 10/8, 127/8, 169.254/16, 172.16/12, 192.168/16, 100.64/10 and
            // everything from 224 up. For 172, masking with 0xF0 gives 16 only for 16 to 31:
            // 172.31 is rejected, 172.32 gives 32 and passes; for 100, masking with 0xC0 gives 64
            // only for 64 to 127.
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && (b[1] & 0xF0) == 16)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 100 && (b[1] & 0xC0) == 64)
                || b[0] >= 224);
        }
    }
}
