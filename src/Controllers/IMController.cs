/*
 * Exposes instant-messaging and sales-team queries, plus a callback that stores incoming messages.
 * Every action except ReceiveMsg resolves the caller with TokenManage.GetUser from the token field
 * of the body and answers an unknown token with the 登录信息错误 status. The resolved UserInfo, or only
 * its CompanyCode, then scopes the query run by ImMsgRecord or SyncFrom. GetBranchs is the one
 * action that shapes data itself, narrowing the branch list to the user's own branch when both the
 * account and the company settings require it.
 */
using CydeDex.BLL;
using CydeDex.Model;
using CydeDex.Sync;
using CydeDex.utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Script.Serialization;
using CydeDex.WebAPI.App_Start;
using CydeDex.WebAPI.Common;

namespace CydeDex.WebAPI.Controllers
{
    /// <summary>
    /// The controller has no fields; each action creates its own ImMsgRecord, so nothing is shared
    /// between requests.
    /// </summary>
    public class IMController : ApiController
    {

        /// <summary>
        /// 接收会话回调接口
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        [NoLogin]
        [HttpPost]
        public HttpResponseMessage ReceiveMsg([FromBody] ImMsgRecordInfo msg)
        {
            // ReceiveMsg has no token check: whatever ImMsgRecordInfo the body binds to is stored.
            // Once the insert returns, the caller gets HTTP 200 with an empty application/json
            // body, with no result of the insert reported back.
            ImMsgRecord imMsgRecord = new ImMsgRecord();
            imMsgRecord.ImMsgRecordInsert(msg);
            return new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.OK,
                Content = new StringContent("", System.Text.Encoding.GetEncoding("UTF-8"), "application/json"),
            };

        }


        /// <summary>
        /// 获取销售报表(根据账号权限：全部销售、分支机构下属销售、个人（header 销售列表需要呈现自己称呼 如果无称呼显示账号））
        /// 过滤列表逻辑：业务数据>0 或 (会员数>0）
        /// 全部销售：所有销售统计（如果权限有分支机构的 显示分支机构下所有销售 如果无分支机构 显示所有销售）
        /// 分支机构：只显示该分支机构下所有销售统计 （业务权限为分支的）
        /// 个人：只显示该销售下业务统计 （业务权限为分销）
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        [Obsolete]
        public HttpResponseMessage GetSalers([FromBody] JObject jobjPara)
        {
            // An unknown or missing token ends the request with the 登录信息错误 status before any data
            // is read.
            UserInfo userInfo = TokenManage.GetUser(jobjPara.GetValueExt<string>("token", "", false, ""));
            if ( userInfo == null )
            {
                return utility.Commons.ShowMessage(utility.StatusEnum.登录信息错误, utility.StatusEnum.登录信息错误.GetEnumText()).toJson();
            }

            ImMsgRecord imMsgRecord = new ImMsgRecord();
            // GetSalers receives only the user's CompanyCode, whereas GetSalersMemberCount below
            // receives the whole UserInfo.
            string jsonStr = imMsgRecord.GetSalers(userInfo.CompanyCode, jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 根据登录账号的分销商账号，获取名下会员数量，会员列表最近会话信息
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetSalersMemberCount([FromBody] JObject jobjPara)
        {
            UserInfo userInfo = TokenManage.GetUser(jobjPara.GetValueExt<string>("token", "", false, ""));
            if ( userInfo == null )
            {
                return utility.Commons.ShowMessage(utility.StatusEnum.登录信息错误, utility.StatusEnum.登录信息错误.GetEnumText()).toJson();
            }

            ImMsgRecord imMsgRecord = new ImMsgRecord();
            // The full UserInfo lets ImMsgRecord scope the counts by the account's own distributor
            // and rights, not just by company.
            string jsonStr = imMsgRecord.GetSalersMemberCount(userInfo, jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 获取分支机构信息
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetBranchs([FromBody] JObject jobjPara)
        {
          var userInfo = TokenManage.GetUser(jobjPara.GetValueExt<string>("token", "", false, ""));
            if ( userInfo == null )
            {
                return utility.Commons.ShowMessage(utility.StatusEnum.登录信息错误, utility.StatusEnum.登录信息错误.GetEnumText()).toJson();
            }
            // SyncFrom.GetBranchs supplies every branch of the company; the filter below can only
            // narrow this list.
            JArray array = SyncFrom.GetBranchs(userInfo.CompanyCode);

            //根据账号分支权限过滤
            if ( userInfo.IsBranch == 1 )
            {
                // Narrowing happens only when both the account flag IsBranch equals 1 and the
                // company's AccessControl setting equals 1; otherwise the full list is returned.
                if ( BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(userInfo.CompanyCode) == 1 )
                {
                    // Example: branches with Id 3, 5 and 7 and a user BranchId of 5 leave a
                    // one-element array. If no Id matches, Data becomes an empty array.
                    array = JArray.FromObject(array.Where(a => a.Value<int>("Id") == userInfo.BranchId));
                }
            }

            // Only Data is set, so the other ResultMessage fields keep their defaults. The object
            // is serialized here because no BLL method produces the JSON string for this action.
            var result = new ResultMessage
            {
                Data = array
            };
            return JsonConvert.SerializeObject(result).toJson();

        }


        /// <summary>
        /// 获取销售下属会员信息列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetMembersBySalerId([FromBody] JObject jobjPara)
        {
            UserInfo userInfo = TokenManage.GetUser(jobjPara.GetValueExt<string>("token", "", false, ""));
            if ( userInfo == null )
            {
                return utility.Commons.ShowMessage(utility.StatusEnum.登录信息错误, utility.StatusEnum.登录信息错误.GetEnumText()).toJson();
            }

            ImMsgRecord imMsgRecord = new ImMsgRecord();
            // The salesperson and any further filters come from jobjPara, and the query is scoped
            // by the caller's CompanyCode.
            string jsonStr = imMsgRecord.GetMembersBySalerId(userInfo.CompanyCode, jobjPara);
            return jsonStr.toJson();
        }

        /// <summary>
        /// 根据会员id获取会员聊天记录
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetChatRecord([FromBody] JObject jobjPara)
        {
          
          UserInfo userInfo = TokenManage.GetUser(jobjPara.GetValueExt<string>("token", "", false, ""));
            if ( userInfo == null )
            {
                return utility.Commons.ShowMessage(utility.StatusEnum.登录信息错误, utility.StatusEnum.登录信息错误.GetEnumText()).toJson();
            }
            ImMsgRecord imMsgRecord = new ImMsgRecord();
            // The member whose chat history is returned is named in jobjPara, and the query is
            // scoped to the caller's company.
            string jsonStr = imMsgRecord.GetChatRecord(userInfo.CompanyCode, jobjPara);
            return jsonStr.toJson();
        }


    }
}
