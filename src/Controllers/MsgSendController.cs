/*
 * Serves the mini-program endpoints for condition groups, member crowd search and its results,
 * news articles, message sending by open IDs, card vouchers, send history and image material. Each
 * action pulls token from the JSON body and forwards to BLL.MsgSend or Sync.SyncFrom, then wraps
 * the returned string or JObject with toJson. Two kinds of token check are used. SearchCondition,
 * MemberSearch, MemberSearchResult, SendWxMsg, WxMsgSendHistory and ArticleMaterialAdd resolve the
 * token to a user and pass the user or its CompanyCode on. AddMpNews, GetWxCards and AddMpCard
 * only reject an empty token and pass the raw token string down.
 */
using Newtonsoft.Json.Linq;
using CydeDex.BLL;
using CydeDex.Model;
using CydeDex.utility;
using System.Web.Http;

namespace CydeDex.WebAPI.Controllers
{
    public class MsgSendController : ApiController
    {
        //============================================================小程序Webapi========================================================

        /// <summary>
        /// 搜索条件组
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage SearchCondition([FromBody] JObject jobjPara)
        {
            // An unresolved token returns the Failed status with its enum text, the same reply
            // used by the other user-gated actions.
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();

            BLL.MsgSend msgSend = new BLL.MsgSend();
            // Only the resolved user is passed; the rest of the request body is not used when
            // building the condition groups.
            string jsonStr = msgSend.SearchCondition(userInfo);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 获取搜索会员人群
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        public System.Net.Http.HttpResponseMessage MemberSearch([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();

            BLL.MsgSend msgSend = new BLL.MsgSend();
            // The search is scoped by the user's CompanyCode rather than the whole user object,
            // and the full body is passed along with it.
            string jsonStr = msgSend.MemberSearch(userInfo.CompanyCode, jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 获取搜索会员人群结果
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        public System.Net.Http.HttpResponseMessage MemberSearchResult([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
            {
                // Same check as MemberSearch, written with explicit branches; the two actions
                // differ only in which MsgSend method is called.
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();
            }
            else
            {
                BLL.MsgSend msgSend = new BLL.MsgSend();
                string jsonStr = msgSend.MemberSearchResult(userInfo.CompanyCode, jobjPara);
                return jsonStr.toJson();
            }
        }

        /// <summary>
        /// 新增图文
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage AddMpNews([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            // The token is only tested for emptiness here, and the failure reply carries empty
            // text rather than the Failed enum text used where a user lookup fails.
            if (string.IsNullOrEmpty(token))
            {
                return Commons.ShowMessage(StatusEnum.Failed, "").toJson();
            }
            else
            {
                BLL.MsgSend msgSend = new BLL.MsgSend();
                // AddMpNews returns a JObject instead of a string and receives the raw token, not
                // a resolved user; toJson is applied to its result just as to the string results
                // elsewhere.
                JObject joResult = msgSend.AddMpNews(token, jobjPara);
                return joResult.toJson();
            }
        }

        /// <summary>
        /// 发送 群发图文消息
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage SendWxMsg([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            // There are two gates, checked in order: an empty token fails with empty text before
            // GetUser is ever called, and then a null user fails with the enum text.
            if (string.IsNullOrEmpty(token))
            {
                return Commons.ShowMessage(StatusEnum.Failed, "").toJson();
            }
            else
            {
                var userInfo = CydeDex.Model.TokenManage.GetUser(token);
                if (userInfo == null)
                {
                    return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();
                }
                else
                {
                    BLL.MsgSend msgSend = new BLL.MsgSend();
                    // Both the caller's company code and the raw token are passed, so the send is
                    // scoped to that company while the token itself also travels further down.
                    string s = msgSend.SendMsgByOpenIds(userInfo.CompanyCode, token, jobjPara);
                    return s.toJson();
                }
            }
        }

        /// <summary>
        /// 获取企业卡包卡券
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage GetWxCards([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            if (string.IsNullOrEmpty(token))
            {
                return Commons.ShowMessage(StatusEnum.Failed, "").toJson();
            }
            else
            {
                // Goes straight to the sync layer with the raw token; no MsgSend instance and no
                // user lookup are involved.
                string s = Sync.SyncFrom.GetWxCards(token);
                return s.toJson();
            }
        }

        /// <summary>
        /// 微信卡包卡券新增
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage AddMpCard([FromBody] JObject jobjPara)
        {
            // Same empty-token gate as AddMpNews, but here the MsgSend result comes back as a
            // string rather than a JObject.
            var token = jobjPara.GetValueExt("token", "", false);
            if (string.IsNullOrEmpty(token))
            {
                return Commons.ShowMessage(StatusEnum.Failed, "").toJson();
            }
            else
            {
                BLL.MsgSend msgSend = new BLL.MsgSend();
                string s = msgSend.AddMpCard(token, jobjPara);
                return s.toJson();
            }
        }

        /// <summary>
        /// 获取微信消息发送状态
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage WxMsgSendHistory([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            if (string.IsNullOrEmpty(token))
            {
                return Commons.ShowMessage(StatusEnum.Failed, "").toJson();
            }
            else
            {
                var userInfo = CydeDex.Model.TokenManage.GetUser(token);
                if (userInfo == null)
                {
                    // Unlike SendWxMsg, a null user here also returns empty message text, so both
                    // failure cases give an identical reply.
                    return Commons.ShowMessage(StatusEnum.Failed, "").toJson();
                }
                else
                {
                    BLL.MsgSend msgSend = new BLL.MsgSend();
                    string msgSendStatus = msgSend.MsgSendHistory(userInfo.CompanyCode, jobjPara);
                    return msgSendStatus.toJson();
                }
            }
        }

        /// <summary>
        /// 微信素材库新增图片
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage ArticleMaterialAdd([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            if (string.IsNullOrEmpty(token))
            {
                return Commons.ShowMessage(StatusEnum.Failed, "").toJson();
            }
            else
            {
                var userInfo = CydeDex.Model.TokenManage.GetUser(token);
                if (userInfo == null)
                {
                    return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();
                }
                else
                {
                    BLL.MsgSend msgSend = new BLL.MsgSend();
                   // The whole resolved user is passed, not just CompanyCode as in the send and
                   // history actions.
                   string result = msgSend.ArticleMaterialAdd(userInfo, jobjPara);
                    return result.toJson();
                }
            }
        }
    }
}
