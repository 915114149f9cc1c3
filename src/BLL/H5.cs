/*
 * Backs the member-facing H5 pages. Each instance wraps the logged-in MemberInfo from the session,
 * and most queries are limited to that member's Id and CompanyCode. Methods that change the
 * member, such as binding a phone or editing the profile, re-read the row through Reload and write
 * it back to Redis under the caller's session key, so the session copy stays current. Verification
 * codes live in Redis under a company-and-phone key: SendCode stores and rate-limits them, and
 * BindPhone consumes them. Buying a rights bag inserts an unpaid MemberRightsBag row, then hands
 * the order code and price to the WeChat payment call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CydeDex.Cache;
using CydeDex.Model;
using CydeDex.Sync;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class H5
    {
        /// <summary>
        /// The session member. GetAppId checks it for null, and OrderPreview falls back to a
        /// request value when its CompanyCode is null.
        /// </summary>
        private readonly MemberInfo member;

        public H5(MemberInfo member)
        {
            this.member = member;
        }

        /// <summary>
        /// 重新读取会员并写回会话
        /// </summary>
        private MemberInfo Reload(string key)
        {
            // The company condition keeps the lookup within the session's company. When no row
            // matches, null is returned and the Redis session is left unchanged.
            var m = Db.First<MemberInfo>("SELECT * FROM Member WHERE Id=@Id AND CompanyCode=@CompanyCode", new { member.Id, member.CompanyCode });
            if (m != null) RedisForH5User.SetH5UserToRedis(key, m);
            return m;
        }

        private int MyPoints()
        {
            // The balance is read from the database on each call, not from the session copy, so
            // points changed elsewhere are reflected.
            return Db.Scalar<int>("SELECT Points FROM Member WHERE Id=@Id AND CompanyCode=@CompanyCode", new { member.Id, member.CompanyCode });
        }

        /// <summary>
        /// 会员主要信息（等级、积分、卡号），并写回会话
        /// </summary>
        public string MemberMainInfo(JObject jobjPara, string key)
        {
            // Reload also refreshes the Redis session, so this read doubles as a session update.
            var m = Reload(key);
            if (m == null) return Result.Fail("会员不存在");
            var data = (JObject)Db.ToJson(m);
            // LevelName is null when the member's LevelId matches no level in the company.
            data["LevelName"] = Db.Scalar<string>("SELECT LevelName FROM MemberLevel WHERE Id=@LevelId AND CompanyCode=@CompanyCode", new { m.LevelId, m.CompanyCode });
            return Result.Ok(data);
        }

        /// <summary>
        /// 积分明细（分页）
        /// </summary>
        public string PointsHistory(JObject jobjPara)
        {
            return Result.Ok(Db.Page("*", "FROM PointsHistory WHERE CompanyCode=@CompanyCode AND MemberId=@Id", "Id DESC",
                new { member.CompanyCode, member.Id }, jobjPara));
        }

        /// <summary>
        /// 积分商城：有库存的礼品，标明积分是否足够
        /// </summary>
        public string ShopList(JObject jobjPara)
        {
            // The balance is read once, and SQL then compares each gift's Points with it to set
            // Affordable. Gifts are ordered cheapest first, with Id breaking ties.
            return Result.Ok(Db.Page("*, Points<=@points AS Affordable", "FROM Present WHERE CompanyCode=@CompanyCode AND Stock>0", "Points, Id",
                new { member.CompanyCode, points = MyPoints() }, jobjPara));
        }

        /// <summary>
        /// 我的兑换单（分页）
        /// </summary>
        public string OrderList(JObject jobjPara)
        {
            return Result.Ok(Db.Page("o.*, p.PresentName, p.ImgUrl", "FROM PresentOrder o LEFT JOIN Present p ON p.Id=o.PresentId WHERE o.CompanyCode=@CompanyCode AND o.MemberId=@Id",
                "o.Id DESC", new { member.CompanyCode, member.Id }, jobjPara));
        }

        /// <summary>
        /// 我的专属客服
        /// </summary>
        public string MyPersonalKF(JObject jobjPara)
        {
            // The CompanyCode condition on the join returns a staff user only when they belong to
            // the member's company.
            var kf = Db.First(@"SELECT u.Id, u.UserName, u.NickName, u.Phone FROM Member m JOIN SysUser u ON u.Id=m.KFId AND u.CompanyCode=m.CompanyCode
                WHERE m.Id=@Id AND m.CompanyCode=@CompanyCode", new { member.Id, member.CompanyCode });
            return kf == null ? Result.Fail("暂无专属客服") : Result.Ok(kf);
        }

        /// <summary>
        /// 兑换凭证：本人兑换单及单号二维码
        /// </summary>
        public string OrderProof(JObject jobjPara)
        {
            string orderCode = jobjPara.GetValueExt("OrderCode", "", true, true, "单号不能为空");
            // Filtering on MemberId means a member can fetch only their own redemption orders.
            var order = Db.First(@"SELECT o.*, p.PresentName FROM PresentOrder o LEFT JOIN Present p ON p.Id=o.PresentId
                WHERE o.OrderCode=@orderCode AND o.CompanyCode=@CompanyCode AND o.MemberId=@Id", new { orderCode, member.CompanyCode, member.Id });
            if (order == null) return Result.Fail("兑换单不存在");
            var data = (JObject)Db.ToJson(order);
            // The QR code encodes the order code exactly as supplied.
            data["QRCode"] = FileHelper.QRCode(orderCode);
            return Result.Ok(data);
        }

        /// <summary>
        /// 兑换预览：所需积分、我的积分、是否足够（未登录积分为0，企业取参数CompanyCode）
        /// </summary>
        public string OrderPreview(JObject jobjPara)
        {
            int presentId = jobjPara.GetValueExt("PresentId", 0, true, "请选择礼品");
            int quantity = jobjPara.GetValueExt("Quantity", 1, false);
            // When the session has no CompanyCode, the request's CompanyCode picks which company's
            // gift catalogue is searched.
            string companyCode = member.CompanyCode ?? jobjPara.GetValueExt("CompanyCode");
            var present = Db.First("SELECT Id, PresentName, Points, Stock, ImgUrl FROM Present WHERE Id=@presentId AND CompanyCode=@companyCode", new { presentId, companyCode });
            if (present == null) return Result.Fail("礼品不存在");
            // Cost is the gift's points times the quantity, e.g. 200 × 3 = 600. Enough compares
            // this cost with the live balance. Stock is returned but not checked here.
            int cost = (int)present.Points * quantity, points = MyPoints();
            return Result.Ok(new { Present = present, Quantity = quantity, Cost = cost, MyPoints = points, Enough = points >= cost });
        }

        /// <summary>
        /// 获取会员的IM token
        /// </summary>
        public string GetIMToken(JObject jobjPara)
        {
            return Result.Ok(ImToken());
        }

        /// <summary>
        /// The member IM id is "M" plus Id. The display name prefers Name and falls back to
        /// NickName when Name is null or empty, and HeadImg is sent as the avatar.
        /// </summary>
        private JObject ImToken()
        {
            string imUserId = "M" + member.Id;
            string token = SyncFrom.GetImToken(imUserId, string.IsNullOrEmpty(member.Name) ? member.NickName : member.Name, member.HeadImg);
            return new JObject { ["ImUserId"] = imUserId, ["Token"] = token };
        }

        /// <summary>
        /// 获取会员的IM token及专属客服（无客服时为导购）的IM账号
        /// </summary>
        public string GetIMToken1(JObject jobjPara)
        {
            var data = ImToken();
            // IF takes KFId when it is positive and SalerId otherwise. The staff IM id is then "U"
            // plus that user's Id, matching the id App.GetIMToken issues to staff.
            var kf = Db.First(@"SELECT u.Id, u.NickName FROM Member m JOIN SysUser u ON u.Id=IF(m.KFId>0, m.KFId, m.SalerId) AND u.CompanyCode=m.CompanyCode
                WHERE m.Id=@Id AND m.CompanyCode=@CompanyCode", new { member.Id, member.CompanyCode });
            // When no staff user matches, both keys are set to empty strings, so the client always
            // receives the fields.
            data["KFImUserId"] = kf == null ? "" : "U" + kf.Id;
            data["KFName"] = kf == null ? "" : (string)kf.NickName;
            return Result.Ok(data);
        }

        /// <summary>
        /// 发送验证码
        /// </summary>
        public string SendVerifyCode(JObject jobjPara)
        {
            // This path sends to any well-formed phone, with no check on whether it already
            // belongs to a member.
            return SendCode(jobjPara.GetValueExt("Phone", "", true, true, "手机号不能为空"));
        }

        /// <summary>
        /// 注册发送验证码（手机号不能已是会员）
        /// </summary>
        public string SendVerifyCodeOnly(JObject jobjPara)
        {
            string phone = jobjPara.GetValueExt("Phone", "", true, true, "手机号不能为空");
            // Used for registration: a phone already held by a member of this company is refused
            // before any SMS is sent.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM Member WHERE CompanyCode=@CompanyCode AND Phone=@phone", new { member.CompanyCode, phone }) > 0)
                return Result.Fail("该手机号已是会员");
            return SendCode(phone);
        }

        private string CodeKey(string phone)
        {
            // The company code is part of the key, so the same phone in two companies has separate
            // codes and separate rate limits.
            return "VerifyCode:" + member.CompanyCode + ":" + phone;
        }

        /// <summary>
        /// 验证码存Redis 5分钟，一分钟内只发一次，经短信网关发送
        /// </summary>
        private string SendCode(string phone)
        {
            // Only 11-digit numbers beginning with 1 are accepted. No Redis or SMS call is made
            // for anything else.
            if (!Regex.IsMatch(phone, @"^1\d{10}$")) return Result.Fail("手机号格式不正确");
            string key = CodeKey(phone);
            // The rate limit comes from the 5-minute expiry: more than 4 minutes left means the
            // code was set less than a minute ago. A missing key gives a null TTL, the lifted
            // comparison with null is false, and sending goes ahead.
            TimeSpan? ttl = RedisForH5User.Db.KeyTimeToLive(key);
            if (ttl > TimeSpan.FromMinutes(4)) return Result.Fail("验证码已发送，请一分钟后再试");
            // The generator is seeded from a new GUID's hash. Next(0, 1000000) gives 0 to 999999,
            // and "D6" left-pads with zeros, e.g. 4821 becomes "004821".
            string code = new Random(Guid.NewGuid().GetHashCode()).Next(0, 1000000).ToString("D6");
            var result = JObject.Parse(HttpHelper.Post(HttpHelper.Url("SmsApi", "/send"),
                JsonConvert.SerializeObject(new { Phone = phone, Content = "您的验证码是" + code + "，5分钟内有效。" })));
            // The gateway must answer with code 0. A missing code defaults to -1 and counts as
            // failure, and in that case no code is stored.
            if (result.GetValueExt("code", -1, false) != 0) return Result.Fail("短信发送失败：" + result.GetValueExt("msg"));
            // The code is stored only after a successful send. Writing the key again replaces the
            // old code and restarts the 5-minute window.
            RedisForH5User.Db.StringSet(key, code, TimeSpan.FromMinutes(5));
            return Result.Ok();
        }

        /// <summary>
        /// 绑定手机，并写回会话
        /// </summary>
        public string BindPhone(string key, JObject jobjPara)
        {
            string phone = jobjPara.GetValueExt("Phone", "", true, true, "手机号不能为空");
            string code = jobjPara.GetValueExt("Code", "", true, true, "验证码不能为空");
            string codeKey = CodeKey(phone);
            // An expired or never-sent code reads as null from Redis and fails the comparison.
            if (RedisForH5User.Db.StringGet(codeKey) != code) return Result.Fail("验证码错误或已过期");
            // Id<>@Id lets the member rebind their own current phone.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM Member WHERE CompanyCode=@CompanyCode AND Phone=@phone AND Id<>@Id", new { member.CompanyCode, phone, member.Id }) > 0)
                return Result.Fail("该手机号已绑定其他会员");
            Db.Execute("UPDATE Member SET Phone=@phone WHERE Id=@Id AND CompanyCode=@CompanyCode", new { phone, member.Id, member.CompanyCode });
            // The code is deleted only after the update succeeds, so one code binds once, while a
            // failed attempt can be retried with the same code.
            RedisForH5User.Db.KeyDelete(codeKey);
            return Result.Ok(Reload(key));
        }

        /// <summary>
        /// 完善会员资料，记录修改历史，并写回会话
        /// </summary>
        public string ImproveMainInfo(string key, JObject jobjPara)
        {
            // The current row is read so that fields not sent keep their old values and the change
            // log can show before and after.
            var old = Db.First<MemberInfo>("SELECT * FROM Member WHERE Id=@Id AND CompanyCode=@CompanyCode", new { member.Id, member.CompanyCode });
            if (old == null) return Result.Fail("会员不存在");
            string name = jobjPara.GetValueExt("Name", old.Name, false, true, "");
            int sex = jobjPara.GetValueExt("Sex", old.Sex, false);
            DateTime? birthday = jobjPara.GetValueExt("Birthday", old.Birthday, false);
            JToken infoToken = jobjPara.GetValueExt<JToken>("Info", null, false);
            // Info may arrive as a plain value or as a JSON object or array. A JValue is stored as
            // its text, anything else as compact JSON, and when Info is absent the old text is
            // kept.
            string info = infoToken == null ? old.Info : infoToken is JValue ? infoToken.ToString() : infoToken.ToString(Formatting.None);
            var changes = new List<string>();
            if (name != old.Name) changes.Add("姓名：" + old.Name + "→" + name);
            if (sex != old.Sex) changes.Add("性别：" + old.Sex + "→" + sex);
            if (birthday != old.Birthday) changes.Add("生日：" + old.Birthday?.ToString("yyyy-MM-dd") + "→" + birthday?.ToString("yyyy-MM-dd"));
            if (info != old.Info) changes.Add("资料：" + old.Info + "→" + info);
            // When nothing differs, nothing is written, but the session is still reloaded and
            // returned.
            if (changes.Count > 0)
                Db.Tran((conn, tran) =>
                {
                    conn.Execute("UPDATE Member SET Name=@name, Sex=@sex, Birthday=@birthday, Info=@info WHERE Id=@Id",
                        new { name, sex, birthday, info, old.Id }, tran);
                    // UserId 0 records the member as the editor. Both statements run in one
                    // transaction, so the update and its history row are saved together.
                    return conn.Execute("INSERT INTO MemberUpdateHistory(MemberId,UserId,Content) VALUES(@Id,0,@content)",
                        new { old.Id, content = "会员本人修改 " + string.Join("；", changes) }, tran);
                });
            return Result.Ok(Reload(key));
        }

        /// <summary>
        /// 微信JS-SDK签名
        /// </summary>
        public string GetWechatSign(JObject jobjPara)
        {
            string url = jobjPara.GetValueExt("Url", "", true, true, "Url不能为空");
            string appId = Db.Scalar<string>("SELECT AppId FROM Company WHERE CompanyCode=@CompanyCode", new { member.CompanyCode });
            // A jsapi ticket is fetched on each call, using the company's access token from
            // SyncFrom.
            string ticket = SyncFrom.WxGet("/cgi-bin/ticket/getticket?access_token=" + SyncFrom.GetAccessToken(member.CompanyCode) + "&type=jsapi").GetValueExt("ticket");
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // The nonce is the first 16 hex characters of a GUID with no dashes.
            string nonceStr = Guid.NewGuid().ToString("N").Substring(0, 16);
            // Following the JS-SDK rule, the four fields are joined in alphabetical key order with
            // & and hashed with SHA-1. The url must be the page URL exactly as the client sent it.
            string signature = SyncFrom.Sha1("jsapi_ticket=" + ticket + "&noncestr=" + nonceStr + "&timestamp=" + timestamp + "&url=" + url);
            return Result.Ok(new { appId, timestamp, nonceStr, signature });
        }

        /// <summary>
        /// 本企业公众号AppId
        /// </summary>
        public string GetAppId(JObject jobjPara)
        {
            // SyncFrom.GetAppId's string is returned directly, without the Result.Ok wrapper the
            // other methods use.
            return member == null ? Result.Fail("登录已失效，请重新进入") : SyncFrom.GetAppId(member.CompanyCode);
        }

        /// <summary>
        /// 我的已购权益包及其权益券
        /// </summary>
        public string MyRightsBag(JObject jobjPara)
        {
            return Result.Ok(MemberRights.PaidBags(member.CompanyCode, member.Id));
        }

        /// <summary>
        /// 本企业在售的权益包及其权益
        /// </summary>
        public string RightsBagList(JObject jobjPara)
        {
            return Result.Ok(MemberRights.BagsOnSale(member.CompanyCode));
        }

        /// <summary>
        /// 购买权益包：生成未支付的会员权益包并发起微信支付，返回支付参数
        /// </summary>
        public string MemberRightsBagPay(string key, JObject jobjPara)
        {
            int bagId = jobjPara.GetValueExt("BagId", 0, true, "请选择权益包");
            // Only bags with State=1 in the member's company can be bought.
            var bag = Db.First("SELECT * FROM RightsBag WHERE Id=@bagId AND CompanyCode=@CompanyCode AND State=1", new { bagId, member.CompanyCode });
            if (bag == null) return Result.Fail("权益包未在售");
            // The order code, prefixed "RB", ties the unpaid MemberRightsBag row (State 0) to the
            // payment request.
            string orderCode = FileHelper.NewCode("RB");
            decimal price = bag.Price;
            Db.Execute("INSERT INTO MemberRightsBag(CompanyCode,MemberId,BagId,OrderCode,Amount,State) VALUES(@CompanyCode,@Id,@bagId,@orderCode,@price,0)",
                new { member.CompanyCode, member.Id, bagId, orderCode, price });
            string tradeType = "JSAPI";
            // The price is converted to an integer count of hundredths, e.g. 19.90 becomes 1990.
            // Math.Round on a decimal rounds halves to even, so 0.125 × 100 = 12.5 becomes 12. The
            // payment result is serialized directly rather than wrapped in Result.Ok.
            return SyncFrom.WechatPay(member.OpenId, member.CompanyCode, orderCode, (int)Math.Round(price * 100), Commons.GetIp, (string)bag.BagName, ref tradeType).ToString(Formatting.None);
        }

        /// <summary>
        /// 权益券二维码（本人未使用的券）
        /// </summary>
        public string RightsBagQRCode(JObject jobjPara)
        {
            int voucherId = jobjPara.GetValueExt("VoucherId", 0, true, "请选择权益券");
            var voucher = Db.First("SELECT VoucherCode, State FROM MemberVoucher WHERE Id=@voucherId AND CompanyCode=@CompanyCode AND MemberId=@Id",
                new { voucherId, member.CompanyCode, member.Id });
            if (voucher == null) return Result.Fail("权益券不存在");
            // State 1 means used. A voucher in any other state gets its code and QR image.
            if (voucher.State == 1) return Result.Fail("权益券已使用");
            return Result.Ok(new { VoucherCode = (string)voucher.VoucherCode, QRCode = FileHelper.QRCode((string)voucher.VoucherCode) });
        }

        /// <summary>
        /// 我的权益券（分页），State筛选
        /// </summary>
        public string MyVouchers(JObject jobjPara)
        {
            // State is optional. When it is absent the clause is left out, although @state is
            // still passed as null.
            int? state = jobjPara.GetValueExt<int?>("State", null, false);
            return Result.Ok(Db.Page("v.*, i.ItemName, i.ItemType, i.Value, b.BagName",
                @"FROM MemberVoucher v JOIN RightsBagItem i ON i.Id=v.ItemId JOIN RightsBag b ON b.Id=i.BagId
                WHERE v.CompanyCode=@CompanyCode AND v.MemberId=@Id" + (state.HasValue ? " AND v.State=@state" : ""),
                "v.Id DESC", new { member.CompanyCode, member.Id, state }, jobjPara));
        }

        /// <summary>
        /// 申请服务
        /// </summary>
        public string ReceiveService(JObject jobjPara)
        {
            // Only request values are used, not the session member, so anyone who supplies company
            // code, name and phone can file a request. Content has no required check. The result
            // is the new row's insert result.
            return Result.Ok(Db.Insert("INSERT INTO ServiceApply(CompanyCode,Name,Phone,Content) VALUES(@companyCode,@name,@phone,@content)", new
            {
                companyCode = jobjPara.GetValueExt("CompanyCode", "", true, true, "企业编码不能为空"),
                name = jobjPara.GetValueExt("Name", "", true, true, "姓名不能为空"),
                phone = jobjPara.GetValueExt("Phone", "", true, true, "手机号不能为空"),
                content = jobjPara.GetValueExt("Content")
            }));
        }
    }
}
