/*
 * Receives pushes and queries for member and order data from PSI and for WeChat payment. The
 * endpoints cover member data, store orders and returns, member info, vouchers and discounts by
 * card number, fan binding, pay ordering, the AppId lookup, the payment callback and rights-bag
 * publishing. Most actions pass the JSON body straight to a static SyncTo or SyncFrom method and
 * wrap the result with toJson. PSIGetAppIndexData is the only action without the NoLogin
 * attribute. It is also the only one that resolves a token to a user first; the others read no
 * token at all.
 */
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.Sync;
using CydeDex.utility;
using System.Web.Http;

namespace CydeDex.WebAPI.Controllers
{
    public class SyncController : ApiController
    {
        /// <summary>
        /// 进销存推送会员数据
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage MemberInfoFromPSI([FromBody] JObject jobjPara)
        {
            // The body is forwarded whole, and the second argument is fixed at 0 for this entry
            // point.
            var result = CydeDex.Sync.SyncTo.MemberInfoFromPSI(jobjPara, 0);
            return result.toJson();
        }

        /// <summary>
        /// 悟空推送门店订单数据
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage MemberOrderFromPSI([FromBody] JObject jobjPara)
        {
            var result = CydeDex.Sync.SyncTo.MemberOrderFromPSI(jobjPara);
            return result.toJson();
        }
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage PSIGetMemberInfo([FromBody] JObject jobjPara)
        {
            // The body is handed to SyncTo unchanged, and its result is returned as JSON with no
            // token or user check.
            var result = SyncTo.PSIGetMemberInfo(jobjPara);
            return result.toJson();
        }
        /// <summary>
        /// 获取会员可用优惠券
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage PSIGetVouchersByCardNo([FromBody] JObject jobjPara)
        {
            var result = SyncTo.PSIGetMemberVouchersByCardNo(jobjPara);
            return result.toJson();
        }

        /// <summary>
        /// 绑定会员粉丝和openid
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage BindMemberFans([FromBody] JObject jobjPara)
        {
            var result = SyncTo.BindMemberFans(jobjPara);
            return result.toJson();
        }

        /// <summary>
        /// PSI获取验收宝5.0首页数据
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage PSIGetAppIndexData([FromBody] JObject jobjPara)
        {
            // This action lacks NoLogin and repeats the token check used in the other controllers,
            // then calls SyncTo with the resolved user instead of the body.
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();

            string s = SyncTo.PSIGetAppIndexData(userInfo);
            return s.toJson();
        }
        /// <summary>
        /// 获取会员权益
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage PSIGetDiscountByCardNo([FromBody] JObject jobjPara)
        {
            var result = SyncTo.PSIGetMemberDiscountByCardNo(jobjPara);
            return result.toJson();
        }
        /// <summary>
        /// 微信统一下单
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage WechatPay([FromBody] JObject jobjPara)
        {
            // Text fields that are absent fall back to the empty string before being passed to
            // WechatPay.
            var sCompanyCode = jobjPara.GetValueExt("CompanyCode", "", false, true, "");
            var sOrderCode = jobjPara.GetValueExt("OrderCode", "", false, true, "");
            // Money is read as an integer with default 0, so an absent amount reaches WechatPay as
            // 0.
            var sAmount = jobjPara.GetValueExt("Money", 0, false);
            var sGoodsName = jobjPara.GetValueExt("GoodsName", "", false, true, "");
            var sClientIp = jobjPara.GetValueExt("ClientIp", "", false, true, "");
            var iIsProfitSharing = jobjPara.GetValueExt("IsProfitSharing", 0, false);
            // OpenId has a null default instead of the empty string used for the other text
            // fields, so a missing OpenId reaches WechatPay as null.
            string sOpenId = jobjPara.GetValueExt<string>("OpenId", null, false);

            // A ref argument must be definitely assigned before the call, so sTradeType starts
            // empty; WechatPay can set it, but this action returns only the JObject result.
            string sTradeType = string.Empty;
            JObject result = CydeDex.Sync.SyncFrom.WechatPay(sOpenId, sCompanyCode, sOrderCode, sAmount, sClientIp, sGoodsName, ref sTradeType);

            return result.toJson();
        }

        /// <summary>
        /// 获取会员宝AppId
        /// </summary>
        /// <param name="jobjPara">Company</param>
        /// <returns></returns>
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage GetAppId([FromBody] JObject jobjPara)
        {
            var CompanyCode = jobjPara.GetValueExt("CompanyCode", "", false, true, "");
            // Only CompanyCode is read from the body, and a missing code reaches GetAppId as the
            // empty string.
            var AppId = SyncFrom.GetAppId(CompanyCode);
            return AppId.toJson();
        }

        /// <summary>
        /// 微信支付 回调
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage WechatPayNotify([FromBody] JObject jobjPara)
        {
            // The callback body goes to SyncTo.WechatPayNotify exactly as received, and its result
            // becomes the reply.
            var result = CydeDex.Sync.SyncTo.WechatPayNotify(jobjPara);
            return result.toJson();
        }
        /// <summary>
        /// 门店退单创建接口
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        [App_Start.NoLogin]
        public System.Net.Http.HttpResponseMessage MemberOrderReturnFromPSI([FromBody] JObject jobjPara)
        {
            // The whole body is passed on, and the string that MemberOrderReturnFromPSI builds is
            // returned as the reply.
            string result = Sync.SyncTo.MemberOrderReturnFromPSI(jobjPara);
            return result.toJson();
        }
        [App_Start.NoLogin]
        [HttpPost]
        public System.Net.Http.HttpResponseMessage PublishMemberBags([FromBody] JObject jobjPara)
        {
            var OrderCode = jobjPara.GetValueExt<string>("OrderCode", null, false);
            // The outcome of PaySuccess4RightsBag is not inspected: the same fixed text is
            // returned afterwards, and only an exception thrown from it would change the response.
            SyncTo.PaySuccess4RightsBag(OrderCode);

            return "推送成功".toJson();
        }
    }
}
