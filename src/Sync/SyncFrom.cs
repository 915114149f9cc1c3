/*
 * Talks to outside systems: WeChat official-account and pay APIs, the IM service and the ERP, plus
 * branch and AppId lookups. WxGet, WxPost and WxPostFile all pass replies through WxCheck, so any
 * WeChat errcode other than 0 becomes a MyException. GetAccessToken keeps a per-AppId in-memory
 * cache that most WeChat callers rely on. WechatPay records a PayOrder before calling WeChat,
 * signs requests with PaySign and updates the row with the prepay id. PushErpOrder marks a present
 * order as pushed only after the ERP answers code 0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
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
        /// <summary>
        /// Cache keyed by AppId, holding the token and its local expiry time, shared process-wide
        /// by all requests.
        /// </summary>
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
            // Returns a serialized Result string, not the raw AppId.
            return appId == null ? Result.Fail("企业不存在") : Result.Ok(appId);
        }

        /// <summary>
        /// 企业公众号的access_token，缓存到过期前
        /// </summary>
        public static string GetAccessToken(string companyCode)
        {
            var company = Db.First("SELECT AppId, AppSecret FROM Company WHERE CompanyCode=@companyCode", new { companyCode });
            // A missing company or empty AppId throws before any cache lookup or WeChat call.
            if (company == null || string.IsNullOrEmpty((string)company.AppId)) throw new MyException("企业未配置公众号");
            string appId = company.AppId;
            Tuple<string, DateTime> cached;
            // Only an entry whose expiry is still in the future is reused; otherwise a new token
            // is requested and overwrites it.
            if (accessTokens.TryGetValue(appId, out cached) && cached.Item2 > DateTime.Now) return cached.Item1;
            JObject result = WxGet("/cgi-bin/token?grant_type=client_credential&appid=" + appId + "&secret=" + (string)company.AppSecret);
            string token = result.GetValueExt("access_token");
            // The entry expires 300 seconds early. Example: expires_in 7200, which is also the
            // default when absent, caches the token for 6900 seconds.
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
            // A reply without errcode counts as 0 and passes; otherwise errmsg goes into the
            // exception text.
            if (result.GetValueExt("errcode", 0, false) != 0) throw new MyException("微信接口错误：" + result.GetValueExt("errmsg"));
            return result;
        }

        /// <summary>
        /// 从融云获取用户token（签名：sha1(AppSecret+Nonce+Timestamp)）
        /// </summary>
        public static string GetImToken(string userId, string name, string portraitUri)
        {
            // Random.Next excludes its upper bound, so the nonce is a six-digit number from 100000
            // to 999998.
            string nonce = new Random().Next(100000, 999999).ToString();
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // The signature is the lower-case hex SHA-1 of AppSecret, nonce and timestamp
            // concatenated in that order.
            string signature = Sha1(ConfigurationManager.AppSettings["ImAppSecret"] + nonce + timestamp);
            var headers = new Dictionary<string, string> { { "App-Key", ConfigurationManager.AppSettings["ImAppKey"] }, { "Nonce", nonce }, { "Timestamp", timestamp }, { "Signature", signature } };
            // Fields are URL-escaped, and a null name or portrait is sent as an empty value.
            string body = "userId=" + Uri.EscapeDataString(userId) + "&name=" + Uri.EscapeDataString(name ?? "") + "&portraitUri=" + Uri.EscapeDataString(portraitUri ?? "");
            var result = JObject.Parse(HttpHelper.Post(HttpHelper.Url("ImApi", "/user/getToken.json"), body, "application/x-www-form-urlencoded", headers));
            // The IM service signals success with code 200; any other code, or none, throws.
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
                // A missing code defaults to -1, so only an explicit code 0 counts as success. Any
                // failure lands in the catch, which logs it and returns false.
                if (result.GetValueExt("code", -1, false) != 0) throw new Exception(result.GetValueExt("msg"));
                // ErpState and ErpOrderCode are written only on success.
                Db.Execute("UPDATE PresentOrder SET ErpState=1, ErpOrderCode=@code WHERE Id=@presentOrderId", new { code = result.GetValueExt("OrderCode"), presentOrderId });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(typeof(SyncFrom), "推送ERP订单失败 " + (string)order.OrderCode + "：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the lower-case hex SHA-1 of the UTF-8 bytes, 40 characters long.
        /// </summary>
        public static string Sha1(string text)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// 企业公众号的卡券列表，含每张卡券详情
        /// </summary>
        public static string GetWxCards(string token)
        {
            var u = TokenManage.GetUser(token);
            if (u == null) return Result.Fail(StatusEnum.登录信息错误.GetEnumText());
            string accessToken = GetAccessToken(u.CompanyCode);
            var cards = new JArray();
            // total starts at 1 to force the first request and is then replaced by total_num.
            // Example: total_num 120 gives batch calls at offsets 0, 50 and 100. total_num 0 stops
            // after one call.
            for (int offset = 0, total = 1; offset < total; offset += 50)
            {
                var page = WxPost("/card/batchget?access_token=" + accessToken, new { offset, count = 50 });
                total = page.GetValueExt("total_num", 0, false);
                // A missing card_id_list is treated as empty. Each card costs one more /card/get
                // call.
                foreach (var cardId in page["card_id_list"] ?? new JArray())
                    cards.Add(WxPost("/card/get?access_token=" + accessToken, new { card_id = (string)cardId })["card"]);
            }
            return Result.Ok(cards);
        }

        /// <summary>
        /// 微信支付统一下单（金额单位：分）：有OpenId时JSAPI返回支付参数，否则NATIVE返回code_url
        /// </summary>
        public static JObject WechatPay(string openId, string companyCode, string orderCode, int amount, string clientIp, string goodsName, ref string tradeType)
        {
            var company = Db.First("SELECT AppId, MchId, PayKey FROM Company WHERE CompanyCode=@companyCode", new { companyCode });
            if (company == null) return JObject.Parse(Result.Fail("企业不存在"));
            string appId = company.AppId, payKey = company.PayKey, mchId = company.MchId, nonce = Guid.NewGuid().ToString("N");
            // The trade type is written back through the ref parameter before anything can fail,
            // so the caller sees it even on a Fail result.
            tradeType = string.IsNullOrEmpty(openId) ? "NATIVE" : "JSAPI";
            // The PayOrder row is inserted before WeChat is called; PrepayId is filled in only
            // when the order succeeds.
            Db.Execute("INSERT INTO PayOrder(OrderCode, CompanyCode, OpenId, Amount, GoodsName, TradeType) VALUES(@orderCode, @companyCode, @openId, @amount, @goodsName, @tradeType)",
                new { orderCode, companyCode, openId, amount, goodsName, tradeType });
            var fields = new Dictionary<string, string>
            {
                { "appid", appId }, { "mch_id", mchId }, { "nonce_str", nonce }, { "body", goodsName }, { "out_trade_no", orderCode },
                { "total_fee", amount.ToString() }, { "spbill_create_ip", clientIp }, { "notify_url", ConfigurationManager.AppSettings["PayNotifyUrl"] },
                { "trade_type", tradeType }, { "openid", openId }
            };
            // PaySign skips empty values, and the XML below drops them too, so a NATIVE order
            // without openid is signed and sent without that field.
            fields["sign"] = PaySign(fields, payKey);
            var xml = new XElement("xml", fields.Where(f => !string.IsNullOrEmpty(f.Value)).Select(f => new XElement(f.Key, f.Value)));
            var reply = XElement.Parse(HttpHelper.Post(HttpHelper.Url("WeChatPayApi", "/unifiedorder"), xml.ToString(SaveOptions.DisableFormatting), "text/xml"));
            string prepayId = (string)reply.Element("prepay_id");
            // Both return_code and result_code must be SUCCESS. The error text prefers
            // err_code_des and falls back to return_msg.
            if ((string)reply.Element("return_code") != "SUCCESS" || (string)reply.Element("result_code") != "SUCCESS")
                return JObject.Parse(Result.Fail("微信统一下单失败：" + ((string)reply.Element("err_code_des") ?? (string)reply.Element("return_msg"))));
            Db.Execute("UPDATE PayOrder SET PrepayId=@prepayId WHERE OrderCode=@orderCode", new { prepayId, orderCode });
            if (tradeType == "NATIVE") return JObject.Parse(Result.Ok(new { code_url = (string)reply.Element("code_url") }));
            // The JSAPI parameters reuse the order nonce and are signed with the same key. Sorted,
            // the keys give appId, nonceStr, package, signType, timeStamp.
            var pay = new Dictionary<string, string>
            {
                { "appId", appId }, { "timeStamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() }, { "nonceStr", nonce },
                { "package", "prepay_id=" + prepayId }, { "signType", "MD5" }
            };
            pay["paySign"] = PaySign(pay, payKey);
            return JObject.Parse(Result.Ok(pay));
        }

        /// <summary>
        /// 微信支付签名：非空字段按名排序key=value&amp;...&amp;key=PayKey，MD5大写
        /// </summary>
        internal static string PaySign(IDictionary<string, string> fields, string payKey)
        {
            // The sign key itself is excluded, so a signature can be recomputed over a dictionary
            // that already holds one. Example: {b=2, a=1, c=empty} with key K signs a=1&b=2&key=K,
            // giving upper-case hex MD5.
            string text = string.Join("&", fields.Where(f => f.Key != "sign" && !string.IsNullOrEmpty(f.Value)).OrderBy(f => f.Key, StringComparer.Ordinal)
                .Select(f => f.Key + "=" + f.Value)) + "&key=" + payKey;
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
        }
    }
}
