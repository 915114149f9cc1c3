using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.Sync
{
    /// <summary>
    /// 向外部系统读取或请求：分支机构、AppId、微信接口、微信支付、融云、ERP
    /// </summary>
    public static class SyncFrom
    {
        private static readonly ConcurrentDictionary<string, Tuple<string, DateTime>> accessTokens = new ConcurrentDictionary<string, Tuple<string, DateTime>>();

        /// <summary>
        /// 企业的分支机构
        /// </summary>
        public static JArray GetBranchs(string companyCode)
        {
            return (JArray)Db.ToJson(Db.Query("SELECT Id, BranchName FROM Branch WHERE CompanyCode=@companyCode ORDER BY Id", new { companyCode }));
        }

        /// <summary>
        /// 企业公众号AppId
        /// </summary>
        public static string GetAppId(string companyCode)
        {
            string appId = Db.Scalar<string>("SELECT AppId FROM Company WHERE CompanyCode=@companyCode", new { companyCode });
            return appId == null ? Result.Fail("企业不存在") : Result.Ok(appId);
        }

        /// <summary>
        /// 企业公众号的access_token，缓存到过期前
        /// </summary>
        public static string GetAccessToken(string companyCode)
        {
            var company = Db.First("SELECT AppId, AppSecret FROM Company WHERE CompanyCode=@companyCode", new { companyCode });
            if (company == null || string.IsNullOrEmpty((string)company.AppId)) throw new MyException("企业未配置公众号");
            string appId = company.AppId;
            Tuple<string, DateTime> cached;
            if (accessTokens.TryGetValue(appId, out cached) && cached.Item2 > DateTime.Now) return cached.Item1;
            JObject result = WxGet("/cgi-bin/token?grant_type=client_credential&appid=" + appId + "&secret=" + (string)company.AppSecret);
            string token = result.GetValueExt("access_token");
            accessTokens[appId] = Tuple.Create(token, DateTime.Now.AddSeconds(result.GetValueExt("expires_in", 7200, false) - 300));
            return token;
        }

        /// <summary>
        /// 调用微信接口（GET），errcode非0时抛出MyException
        /// </summary>
        public static JObject WxGet(string path)
        {
            return WxCheck(HttpHelper.Get(HttpHelper.Url("WeChatApi", path)));
        }

        /// <summary>
        /// 调用微信接口（POST JSON），errcode非0时抛出MyException
        /// </summary>
        public static JObject WxPost(string path, object body)
        {
            return WxCheck(HttpHelper.Post(HttpHelper.Url("WeChatApi", path), JsonConvert.SerializeObject(body)));
        }

        /// <summary>
        /// 上传文件到微信接口
        /// </summary>
        public static JObject WxPostFile(string path, string filePath)
        {
            return WxCheck(HttpHelper.PostFile(HttpHelper.Url("WeChatApi", path), filePath));
        }

        private static JObject WxCheck(string text)
        {
            var result = JObject.Parse(text);
            if (result.GetValueExt("errcode", 0, false) != 0) throw new MyException("微信接口错误：" + result.GetValueExt("errmsg"));
            return result;
        }

        /// <summary>
        /// 从融云获取用户token（签名：sha1(AppSecret+Nonce+Timestamp)）
        /// </summary>
        public static string GetImToken(string userId, string name, string portraitUri)
        {
            string nonce = new Random().Next(100000, 999999).ToString();
            string timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            string signature = Sha1(ConfigurationManager.AppSettings["ImAppSecret"] + nonce + timestamp);
            var headers = new Dictionary<string, string> { { "App-Key", ConfigurationManager.AppSettings["ImAppKey"] }, { "Nonce", nonce }, { "Timestamp", timestamp }, { "Signature", signature } };
            string body = "userId=" + Uri.EscapeDataString(userId) + "&name=" + Uri.EscapeDataString(name ?? "") + "&portraitUri=" + Uri.EscapeDataString(portraitUri ?? "");
            var result = JObject.Parse(HttpHelper.Post(HttpHelper.Url("ImApi", "/user/getToken.json"), body, "application/x-www-form-urlencoded", headers));
            if (result.GetValueExt("code", 0, false) != 200) throw new MyException("获取IM token失败：" + result.GetValueExt("errorMessage"));
            return result.GetValueExt("token");
        }

        /// <summary>
        /// 推送积分兑换单到ERP，成功时记下ERP单号；失败时ErpState仍为0
        /// </summary>
        public static bool PushErpOrder(int presentOrderId)
        {
            var order = Db.First(@"SELECT o.*, p.PresentName, m.CardNo FROM PresentOrder o JOIN Present p ON p.Id=o.PresentId
                JOIN Member m ON m.Id=o.MemberId WHERE o.Id=@presentOrderId", new { presentOrderId });
            try
            {
                var result = JObject.Parse(HttpHelper.Post(HttpHelper.Url("ErpApi", "/order"), JsonConvert.SerializeObject(new
                {
                    order.CompanyCode, order.OrderCode, order.CardNo,
                    Goods = new[] { new { Name = (string)order.PresentName, order.Quantity, order.Points } }
                })));
                if (result.GetValueExt("code", -1, false) != 0) throw new Exception(result.GetValueExt("msg"));
                Db.Execute("UPDATE PresentOrder SET ErpState=1, ErpOrderCode=@code WHERE Id=@presentOrderId", new { code = result.GetValueExt("OrderCode"), presentOrderId });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(typeof(SyncFrom), "推送ERP订单失败 " + (string)order.OrderCode + "：" + ex.Message);
                return false;
            }
        }

        public static string Sha1(string text)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        public static string GetWxCards(string token)
        {
            throw new NotImplementedException();
        }

        public static JObject WechatPay(string openId, string companyCode, string orderCode, int amount, string clientIp, string goodsName, ref string tradeType)
        {
            throw new NotImplementedException();
        }
    }
}
