/*
 * Exposes the member-rights operations as POST actions, each a thin wrapper over the MemberRights
 * business class. Every action reads the token field from the JSON body and resolves it to a
 * UserInfo through TokenManage.GetUser. If that yields null, the action stops with the
 * login-invalid status message. Otherwise it creates a fresh MemberRights, passes it the user and
 * the whole body, and wraps the returned string as an application/json response through
 * HttpResponseExtension.toJson. The controller keeps no state between calls, and every input other
 * than the token is read inside MemberRights from the same JObject.
 */
using System.Net.Http;
using System.Web.Http;
using CydeDex.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CydeDex.utility;
using CydeDex.BLL;
using System.Net.Http.Headers;
using System.Drawing.Imaging;
using System.Transactions;
using System.Web.Script.Serialization;
using System.Net.Http.Formatting;
using System.Web.SessionState;

namespace CydeDex.WebAPI.Controllers
{
    /// <summary>
    /// Reached through the DefaultApi route as api/MemberRights/{action}. For example, POST
    /// api/MemberRights/RightsBagAdd lands on RightsBagAdd, because Web API drops the Controller
    /// suffix when it matches the controller segment.
    /// </summary>
    public class MemberRightsController : ApiController
    {
        /// <summary>
        /// 新增权益
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightsBagAdd([FromBody] JObject jobjPara)
        {
            // The token travels inside the JSON body rather than in a header, so the whole request
            // object is bound before the login check. The same body, token field included, is
            // later passed on unchanged to the business call.
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            // The resolved UserInfo is the only result of the token check that later steps use; it
            // is passed along as the caller's identity.
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            // A null user means the token did not resolve to a user. The response still carries
            // HTTP 200, because toJson builds an HttpResponseMessage without setting a status
            // code, so clients must read the status from the JSON body.
            if (oUserToken == null)
            {
                // StatusEnum.error_user_login_valid supplies both the status and, through
                // GetEnumText, its message text. Which toJson overload runs depends on the type
                // ShowMessage returns.
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            // A new MemberRights is created for each request, so nothing it computes is shared
            // with other requests or actions.
            MemberRights ob = new MemberRights();
            // MemberRights picks out the rights-bag fields it needs from the body and returns its
            // result already serialized as a JSON string.
            string jsonStr = ob.RightsBagAdd(oUserToken, jobjPara);
            // Because the result is a string, toJson takes its string branch and writes the text
            // out verbatim with no re-serialization, so MemberRights must return valid JSON.
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 修改权益
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightsBagUpdate([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            // Same token gate as RightsBagAdd; the actions differ only in which MemberRights
            // method they call.
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Which rights bag changes, and which fields, is decided by MemberRights from the
            // body; the controller checks nothing beyond the token.
            string jsonStr = ob.RightsBagUpdate(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 删除权益
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightsBagDelete([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The resolved user goes in with the body, so the business layer has the caller's
            // identity together with the delete request.
            string jsonStr = ob.RightsBagDelete(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 权益列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightsBagList([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // This read action is also a POST, because its inputs, the token included, arrive in
            // the JSON body bound through [FromBody].
            string jsonStr = ob.RightsBagList(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 权益详情
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightsBagView([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The detail lookup follows the same path as the list. The body is forwarded whole,
            // and whatever identifies the rights bag is read inside RightsBagView.
            string jsonStr = ob.RightsBagView(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 获取所有的权益包（未一级筛选，供权益选择使用）
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetAllServices([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Any narrowing of the returned set is left to MemberRights.GetAllServices; the
            // controller passes the body through untouched.
            string jsonStr = ob.GetAllServices(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 获取我的权益
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MyRightsBag([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // oUserToken is the user resolved from this request's token, and it is the identity
            // MemberRights.MyRightsBag receives.
            string jsonStr = ob.MyRightsBag(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 获取优惠券的详细使用记录
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage VoucherUseRecord([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Record lookup for a voucher is done entirely by MemberRights; the controller does
            // not inspect the result before wrapping it.
            string jsonStr = ob.VoucherUseRecord(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 会员权益兑换
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightExchange([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The exchange is delegated entirely to MemberRights, and the controller adds no
            // transaction or retry. A failure reported in the returned JSON therefore reaches the
            // client as is.
            string jsonStr = ob.RightExchange(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 权益兑换记录
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightExchangeRecord([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Reads exchange records through the same token gate and string pass-through as the
            // exchange itself.
            string jsonStr = ob.RightExchangeRecord(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 打印兑换小票
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage PrintRightExchangeRecord([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The receipt data comes back as the JSON string produced by MemberRights, not as
            // printer output, since it goes through toJson like every other action.
            string jsonStr = ob.PrintRightExchangeRecord(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 商品兑换明细查看
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetRetailOrderDetail([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                // The login gate still applies here, even though the user is not needed for the
                // lookup call below.
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Unlike the other actions, only the body is passed here. The resolved user serves
            // solely as the login gate and does not reach GetRetailOrderDetail.
            string jsonStr = ob.GetRetailOrderDetail(jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 积分扣减
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage PointsAdjust([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The business layer receives the caller's UserInfo along with the adjustment request
            // read from the body.
            string jsonStr = ob.PointsAdjust(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 获取会员的权益包信息（根据会员）
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage UserRightsBagList([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Per-member rights-bag data is read by MemberRights from the body; the controller
            // only supplies the authenticated caller.
            string jsonStr = ob.UserRightsBagList(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        /// <summary>
        /// 获取会员的权益包信息 导出excel
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage UserRightsBagListExcel([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The Excel action also answers with the JSON string from MemberRights rather than a
            // file stream, because it uses the same toJson string branch.
            string jsonStr = ob.UserRightsBagListExcel(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        #region 若点权益

        #region 自助积分兑换二维码
        /// <summary>
        /// 自助积分兑换二维码
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage CreateQRCode([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The QR content is produced entirely inside MemberRights.CreateQRCode and returned as
            // JSON text like every other action.
            string jsonStr = ob.CreateQRCode(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        #endregion

        #region 微信支付券二维码
        /// <summary>
        /// 微信支付券二维码
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage CreateWechatPayCouponQRCode([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Same flow as CreateQRCode, but it goes to the coupon-specific MemberRights method.
            string jsonStr = ob.CreateWechatPayCouponQRCode(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        #endregion

        #region 兑换明细列表
        /// <summary>
        /// 兑换明细列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage ExchangeDetailList([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The detail list is built by MemberRights from the body's parameters and returned as
            // JSON text.
            string jsonStr = ob.ExchangeDetailList(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        #endregion

        /// <summary>
        /// 兑换明细导出
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage ExchangeDetailListExport([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Like UserRightsBagListExcel, the export answers with JSON text from MemberRights,
            // not with file content.
            string jsonStr = ob.ExchangeDetailListExport(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }

        /// <summary>
        /// 推送ERP单据
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightExchangePushAgainErpOrder([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // Each call reaches MemberRights again, because the controller keeps no record of
            // earlier pushes and does not block repeats.
            string jsonStr = ob.RightExchangePushAgainErpOrder(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        #endregion
        #region 权益购买
        /// <summary>
        /// 权益购买
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage RightsBagBuy([FromBody] JObject jobjPara)
        {
            string strtoken = jobjPara.GetValueExt<string>("token", "", false, "");
            UserInfo oUserToken = TokenManage.GetUser(strtoken);
            if (oUserToken == null)
            {
                return HttpResponseExtension.toJson(Commons.ShowMessage(StatusEnum.error_user_login_valid, StatusEnum.error_user_login_valid.GetEnumText()));
            }

            MemberRights ob = new MemberRights();
            // The purchase is handled entirely by MemberRights with the caller's UserInfo; the
            // controller wraps only its returned JSON.
            string jsonStr = ob.RightsBagBuy(oUserToken, jobjPara);
            return HttpResponseExtension.toJson(jsonStr);
        }
        #endregion
    }
}
