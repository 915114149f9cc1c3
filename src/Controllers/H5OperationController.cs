/*
 * Serves the member-facing endpoints of the mobile web (H5) app. Nearly every action first
 * resolves the caller from the WapUserSession cookie through CheckCookie. It then builds an H5
 * business object around that member, passes it the request body, and turns the JSON string it
 * returns into the HTTP response with toJson. CheckCookie is the shared gate: it appends the
 * cookie value to redisKey, loads the cached MemberInfo from Redis, and accepts it only when its
 * CompanyCode matches the request's companyCode header. Most actions answer a failed check with
 * the same ResponseID 1 reply, while OrderPreview, SendVerifyCodeOnly, GetAppId and ReceiveService
 * obtain their member differently. The controller keeps no state between requests besides this
 * fixed key prefix.
 */
using CydeDex.BLL;
using CydeDex.Cache;
using CydeDex.Model;
using CydeDex.utility;
using Newtonsoft.Json;
using System;
using System.Web;
using System.Web.Http;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using CydeDex.WebAPI.App_Start;
using CydeDex.WebAPI.Common;

namespace CydeDex.WebAPI.Controllers
{
    /// <summary>
    /// H5应用交互操作
    /// </summary>
    public class H5OperationController : ApiController
    {
        /// <summary>
        /// Prefix of the Redis keys that cache H5 sessions. CheckCookie and GetAppId append the raw
        /// WapUserSession cookie value to it, so a cookie value of abc is looked up as
        /// WeChat:Wap:User:Session:abc.
        /// </summary>
        private string redisKey = "WeChat:Wap:User:Session:";

        /// <summary>
        /// 获取会员主要信息
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage MemberMainInfo([FromBody] JObject jobjPara)
        {
            try
            {
                string key = "";

                // CheckCookie fills key with the full Redis session key, not the bare cookie
                // value. This action forwards it to H5 only after the null check below has passed.
                MemberInfo h5User = CheckCookie(out key);

                if ( h5User == null )
                {
                    // This reply covers every way a session can fail: no cookie, an empty cookie,
                    // no cached member, or a companyCode header that differs from the cached
                    // member. Each session-checked action below returns this same shape:
                    // ResponseID 1, an empty Message and an empty Data object.
                    ResultMessage result = new ResultMessage
                    {
                        ResponseID = 1,
                        Message = "",
                        Data = new JObject()
                    };
                    return result.toJson();
                }

                H5 h5 = new H5(h5User);
                // Besides the request body, H5.MemberMainInfo receives the Redis session key from
                // CheckCookie. Only a few actions pass it on: this one, BindPhone, ImproveMainInfo
                // and MemberRightsBagPay.
                string jsonStr = h5.MemberMainInfo(jobjPara, key);

                // The JSON string built by H5 becomes the HttpResponseMessage through toJson, so
                // H5 decides the response shape.
                return jsonStr.toJson();
            }
            catch ( Exception err )
            {
                throw err;
            }
        }

        /// <summary>
        /// 积分明细
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage PointsHistory([FromBody] JObject jobjPara)
        {
            // Uses the same session gate as MemberMainInfo, but without the try/catch wrapper, so
            // any exception from CheckCookie or H5 surfaces directly to Web API.
            string key = "";

            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // Only the request body reaches H5.PointsHistory; the member itself arrives through
            // the H5 constructor.
            string jsonStr = h5.PointsHistory(jobjPara);

            return jsonStr.toJson();
        }

        /// <summary>
        /// 积分商城列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage ShopList([FromBody] JObject jobjPara)
        {
            string key = "";

            // Listing the shop still requires a valid session, so an anonymous caller gets the
            // ResponseID 1 reply rather than a list.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5 is built with the validated member, and jobjPara carries the remaining request
            // fields to H5.ShopList.
            string jsonStr = h5.ShopList(jobjPara);

            return jsonStr.toJson();
        }

        /// <summary>
        /// 兑换列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage OrderList([FromBody] JObject jobjPara)
        {
            string key = "";

            // The gate is identical to the other member actions, so a cookie that belongs to
            // another company's member is rejected here as well.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // The member's identity comes from the session, while everything else the order list
            // needs is read by H5.OrderList from jobjPara.
            string jsonStr = h5.OrderList(jobjPara);

            return jsonStr.toJson();
        }

        /// <summary>
        /// 我的专属客服
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage MyPersonalKF([FromBody] JObject jobjPara)
        {
            string key = "";

            // This action also runs the session check before the member's dedicated contact is
            // looked up.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5.MyPersonalKF receives only the body; the session member is already inside h5.
            string jsonStr = h5.MyPersonalKF(jobjPara);

            return jsonStr.toJson();
        }

        /// <summary>
        /// 订单凭证
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage OrderProof([FromBody] JObject jobjPara)
        {
            string key = "";

            // The proof of an order is available only to a caller whose session passes
            // CheckCookie.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5.OrderProof receives the body and relies on the member given to the H5
            // constructor.
            string jsonStr = h5.OrderProof(jobjPara);

            return jsonStr.toJson();
        }

        /// <summary>
        /// 订单预览
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage OrderPreview([FromBody] JObject jobjPara)
        {
            string key = "";

            // OrderPreview is the only session-checked action that never rejects the caller.
            MemberInfo h5User = CheckCookie(out key);
            if ( h5User == null )
            {
                // When no valid session exists, the preview continues with a freshly constructed
                // MemberInfo that carries no session data, so H5.OrderPreview must work without a
                // logged-in member.
                h5User = new MemberInfo();
            }

            H5 h5 = new H5(h5User);
            string jsonStr = h5.OrderPreview(jobjPara);

            return jsonStr.toJson();
        }

        /// <summary>
        /// 获取IM的token
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage GetIMToken([FromBody] JObject jobjPara)
        {
            string key = "";

            // An IM token is issued only to a member whose cookie, cached entry and companyCode
            // header all agree.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5.GetIMToken takes the body; the member identity comes from the constructor.
            string jsonStr = h5.GetIMToken(jobjPara);

            return jsonStr.toJson();
        }
        /// <summary>
        /// 获取IM的token
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage GetIMToken1([FromBody] JObject jobjPara)
        {
            string key = "";

            // Uses the same gate as GetIMToken.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // This calls H5.GetIMToken1, a different method from the one GetIMToken uses, so the
            // two routes can return different results for the same input.
            string jsonStr = h5.GetIMToken1(jobjPara);

            return jsonStr.toJson();
        }
        /// <summary>
        /// 发送验证码
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage SendVerifyCode([FromBody] JObject jobjPara)
        {
            string key = "";

            // Sending a code here requires a logged-in session, unlike SendVerifyCodeOnly below,
            // which needs only a company code.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5.SendVerifyCode works for the session member, with the remaining details read from
            // jobjPara.
            string jsonstr = h5.SendVerifyCode(jobjPara);
            return jsonstr.toJson();
        }

        /// <summary>
        /// 注册发送验证码
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage SendVerifyCodeOnly([FromBody] JObject jobjPara)
        {
            // The company code is read from the request body, not from the companyCode header that
            // CheckCookie compares, because this route looks up no session at all.
            string companyCode = jobjPara.GetValueExt("CompanyCode", "", false, true, "");
            // A missing or empty CompanyCode gets the same ResponseID 1 reply that the other
            // actions give for a failed session.
            if ( string.IsNullOrEmpty(companyCode) )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            // H5 is built with a MemberInfo whose only set field is CompanyCode, so the
            // company-scoped send can run without any logged-in member.
            MemberInfo h5User = new MemberInfo() { CompanyCode = companyCode };

            H5 h5 = new H5(h5User);
            string jsonstr = h5.SendVerifyCodeOnly(jobjPara);
            return jsonstr.toJson();
        }


        /// <summary>
        /// 绑定手机
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage BindPhone([FromBody] JObject jobjPara)
        {
            string key = "";

            // Binding a phone requires an existing valid session.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();

            }

            H5 h5 = new H5(h5User);
            // H5.BindPhone receives the Redis session key first and the body second, giving it the
            // key of the cached session alongside the phone data.
            string jsonstr = h5.BindPhone(key, jobjPara);
            return jsonstr.toJson();
        }

        /// <summary>
        /// 完善会员资料
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage ImproveMainInfo([FromBody] JObject jobjPara)
        {
            string key = "";

            // Completing the profile requires a valid session, obtained through the same gate.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();

            }

            H5 h5 = new H5(h5User);
            // Like BindPhone, this passes the Redis session key together with the body to
            // H5.ImproveMainInfo.
            string jsonstr = h5.ImproveMainInfo(key, jobjPara);
            return jsonstr.toJson();
        }

        /// <summary>
        /// 获取微信签名
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage GetWechatSign([FromBody] JObject jobjPara)
        {
            string key = "";

            // A WeChat signature is produced only for a validated session member.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5.GetWechatSign takes the body and the member that was set in the constructor.
            string jsonstr = h5.GetWechatSign(jobjPara);
            return jsonstr.toJson();
        }

        /// <summary>
        /// 获取H5的IM消息
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage ImMsgRecord4H5([FromBody] JObject jobjPara)
        {
            string key = "";

            // The session check is the same as in the H5-based actions, although this action does
            // not use H5.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            // Messages are read through ImMsgRecord instead of H5, and the validated member is the
            // input that ImMsgRecord4H5 receives.
            ImMsgRecord imMsgRecord = new ImMsgRecord();
            string jsonstr = imMsgRecord.ImMsgRecord4H5(h5User);
            return jsonstr.toJson();
        }

        /// <summary>
        /// 会员权益包
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage MyRightsBag([FromBody] JObject jobjPara)
        {
            string key = "";

            // Viewing the rights bag requires a valid session.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5.MyRightsBag returns the bag for the member held by h5.
            string jsonStr = h5.MyRightsBag(jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 会员权益包
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage MyRightsBag1([FromBody] JObject jobjPara)
        {
            string key = "";

            // Uses the same gate as MyRightsBag.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // This calls the same H5.MyRightsBag that the MyRightsBag action calls, with the same
            // member and body, so both routes answer the same way.
            string jsonStr = h5.MyRightsBag(jobjPara);
            return jsonStr.toJson();
        }


        /// <summary>
        /// 权益包列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage RightsBagList([FromBody] JObject jobjPara)
        {
            string key = "";
            // Even the general rights bag list is served only to a validated session member.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5.RightsBagList receives the body; the member comes through the constructor.
            string jsonStr = h5.RightsBagList(jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 购买会员权益包
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage MemberRightsBagPay([FromBody] JObject jobjPara)
        {
            string key = "";
            // A purchase is started only for a validated session member.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // The purchase call receives the Redis session key along with the body, in the same
            // argument order as BindPhone and ImproveMainInfo.
            string jsonstr = h5.MemberRightsBagPay(key, jobjPara);
            return jsonstr.toJson();
        }

        /// <summary>
        /// 使用权益券
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage RightsBagQRCode([FromBody] JObject jobjPara)
        {
            string key = "";

            // A rights coupon code is produced only for a validated session member.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }
            H5 h5 = new H5(h5User);
            // H5.RightsBagQRCode reads the coupon details from jobjPara.
            string jsonStr = h5.RightsBagQRCode(jobjPara);
            return jsonStr.toJson();
        }


        /// <summary>
        /// 获取AppId
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage GetAppId([FromBody] JObject jobjPara)
        {
            string key = "";
            // GetAppId repeats the first steps of CheckCookie inline and rejects only a missing
            // WapUserSession cookie or an empty one.
            if ( HttpContext.Current.Request.Cookies["WapUserSession"] == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }
            key = HttpContext.Current.Request.Cookies["WapUserSession"].Value.ToString();
            if ( string.IsNullOrEmpty(key) )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }
            // The key is built the same way as in CheckCookie: redisKey followed by the cookie
            // value.
            string h5UserKey = redisKey + key;
            // This action does not compare the cached member against the companyCode header or
            // test it for null; the result of GetH5UserFromRedis is handed to H5 as it comes.
            MemberInfo h5User = RedisForH5User.GetH5UserFromRedis(h5UserKey);

            H5 h5 = new H5(h5User);
            string jsonStr = h5.GetAppId(jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 优惠券列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage MyVouchers([FromBody] JObject jobjPara)
        {
            string key = "";
            // Vouchers are listed only for a validated session member.
            MemberInfo h5User = CheckCookie(out key);

            if ( h5User == null )
            {
                ResultMessage result = new ResultMessage
                {
                    ResponseID = 1,
                    Message = "",
                    Data = new JObject()
                };
                return result.toJson();
            }

            H5 h5 = new H5(h5User);
            // H5.MyVouchers receives the body, and the voucher owner is the member held by h5.
            string jsonStr = h5.MyVouchers(jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 申请服务
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage ReceiveService([FromBody] JObject jobjPara)
        {
            // ReceiveService performs no session check: H5 is built with a new MemberInfo, and
            // everything the request needs comes from the body.
            H5 h5 = new H5(new MemberInfo());
            string jsonStr = h5.ReceiveService(jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 校验是否为匿名登录
        /// </summary>
        /// <param name="key">传值为：H5用户Session</param>
        /// <returns></returns>
        public MemberInfo CheckCookie(out string key)
        {
            // CheckCookie returns a member only when all three conditions hold: the WapUserSession
            // cookie exists and is non-empty, Redis holds a member under redisKey plus that value,
            // and the member's CompanyCode equals the companyCode request header. Any failure
            // returns null.
            string sessionKey = "";
            // As an out parameter, key must be assigned on every path; it stays empty whenever
            // there is no cookie value.
            key = "";

            if ( HttpContext.Current.Request.Cookies["WapUserSession"] == null )
            {
                return null;
            }

            sessionKey = HttpContext.Current.Request.Cookies["WapUserSession"].Value.ToString();
            if ( string.IsNullOrEmpty(sessionKey) )
            {
                return null;
            }

            // Example: a cookie value of abc becomes the key WeChat:Wap:User:Session:abc.
            string h5UserKey = redisKey + sessionKey;

            // key is set before the member is validated, so it is filled even when null is
            // returned for a missing member or a company mismatch.
            key = h5UserKey;

            MemberInfo member = RedisForH5User.GetH5UserFromRedis(h5UserKey);
            // Headers.Get returns null when the header is absent, and string Equals with null is
            // false, so a request without the header is rejected. For example, a cached
            // CompanyCode of A passes with header A but fails with header B or with no header.
            string companyCode = HttpContext.Current.Request.Headers.Get("companyCode");
            if ( member == null || !member.CompanyCode.Equals(companyCode) )
            {
                return null;
            }
            else
            {
                return member;
            }
        }

    }
}
