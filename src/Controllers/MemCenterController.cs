/*
 * Exposes member-center operations as POST actions of an ASP.NET Web API controller, each taking
 * one JSON body as a JObject. Every action follows the same path: read the "token" field, resolve
 * it to a user through TokenManage, and stop with a TokenInvalid message when no user comes back.
 * Otherwise a fresh Member business object is built, and the Member method of the same name
 * receives the company code, the full user object, the body, or a mix of these. The controller
 * keeps no state between calls, so its actions need no particular order.
 */
using Newtonsoft.Json.Linq;
using System.Web.Http;
using System.Net.Http;
using CydeDex.BLL;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.WebAPI.Controllers
{
    /// <summary>
    /// Actions are grouped by region: member levels, point rules, the member center, gifts and
    /// point exchange, member archives, and tag upkeep. Each action calls the Member method that
    /// shares its name, so a new endpoint is added by pairing a new action with a matching Member
    /// method.
    /// </summary>
    public class MemCenterController : ApiController
    {
        #region   会员等级设置
        /// <summary>
        /// 添加会员等级
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberLevelAdd([FromBody] JObject jobjPara)
        {
            // The token travels inside the same body as the business fields, with an empty string
            // given as the fallback value. The body is later forwarded whole, so the token field
            // is still in it when Member reads it.
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            // Resolving the token is the only gate in this controller. The user it yields carries
            // the CompanyCode that scopes the level write below.
            var userinfo = TokenManage.GetUser(sToken);
            // Returning early here means a rejected caller never causes a Member object to be
            // built, and the body is never forwarded.
            if (userinfo == null)
            {
                // The message text is taken from the enum itself through GetEnumText, so the
                // status and its wording stay in step.
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            // A new Member is created per request, so nothing built here is shared between calls
            // or threads.
            Member bll = new Member();
            // The company code comes from the resolved user, not from the body. A client therefore
            // cannot add a level under another company by sending a company field, while the
            // level's own fields still come from the body.
            var strRet = bll.MemberLevelAdd(userinfo.CompanyCode, jobjPara);
            // Whatever Member returns is turned into the HTTP response by toJson, with no further
            // checks in the controller. Success and business errors are both shaped inside Member.
            return strRet.toJson();
        }
        /// <summary>
        /// 修改会员等级
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberLevelUpdate([FromBody] JObject jobjPara)
        {
            // Same gate as the add action. Token handling is repeated in every action rather than
            // shared through a filter or helper, so a change to it must be made in each action
            // separately.
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Only the company code and the raw body reach Member, so whatever identifies the
            // level to change can only be in the body.
            var strRet = bll.MemberLevelUpdate(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }
        /// <summary>
        /// 删除会员等级
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberLevelDelete([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Deletion gets the same two inputs. The level to remove is named in the body, and the
            // company code limits the delete to the caller's company.
            var strRet = bll.MemberLevelDelete(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

        #endregion   会员等级设置
        #region    会员积分规则设置

        /// <summary>
        /// 添加会员积分规则
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberPointRuleInsert([FromBody] JObject jobjPara)
        {
            // Point-rule actions repeat the level actions' gate unchanged. A body without a valid
            // token stops here before any rule data is looked at.
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // The new rule is scoped by the caller's company code, and its settings are read by
            // Member from the body.
            var strRet = bll.MemberPointRuleInsert(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }
        /// <summary>
        /// 修改会员积分规则
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberPointRuleUpdate([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Update mirrors insert: company scope comes from the token, and both the rule to
            // change and its new values come from the body.
            var strRet = bll.MemberPointRuleUpdate(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }
        /// <summary>
        /// 删除会员积分规则
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberPointRuleDelete([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // The rule to delete is picked from the body, within the company taken from the token.
            var strRet = bll.MemberPointRuleDelete(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

        #endregion   会员积分规则设置
        #region 会员中心
        /// <summary>
        /// 会员中心用户列表 头部数据
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberIndexData([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Unlike the settings actions, this one passes the whole user object rather than just
            // its company code, so Member can use any user field when building the header data.
            var strRet = bll.MemberIndexData(userinfo, jobjPara);
            return strRet.toJson();
        }
          /// <summary>
        /// 会员中心用户列表 头部数据（新增用户，活跃用户，回访用户）
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberIndexChartData([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // The chart data also receives the full user object plus the body. Any date range or
            // filter the chart needs can only come from the body.
            var strRet = bll.MemberIndexChartData(userinfo, jobjPara);
            return strRet.toJson();
        }
        /// <summary>
        /// 会员基本资料所有一级分类
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage AllRootCates([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // The body is not forwarded here. Only the company code reaches Member, so fields
            // other than the token are ignored for this lookup.
            var strRet = bll.AllRootCates(userinfo.CompanyCode);
            return strRet.toJson();
        }
        /// <summary>
        /// 会员中心设置
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberCenterSet([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Settings are written under the caller's company code, with the values taken from the
            // body.
            var strRet = bll.MemberCenterSet(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();

        }
        /// <summary>
        /// 会员中心设置查询
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberCenterView([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // The query uses the same company scope as the write above, so a client reads back the
            // settings stored for its own company.
            var strRet = bll.MemberCenterView(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// This action has no summary. It keeps the same gate and call shape as MemberCenterSet and
        /// MemberCenterView: the company code from the token's user plus the raw body.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage MemberCenterUpdate([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            var strRet = bll.MemberCenterUpdate(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }
        
        /// <summary>
        /// 会员列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberList([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Any paging and filter values for the list are read by Member from the body, while
            // the company code from the token bounds the result set.
            var strRet = bll.MemberList(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 会员等级列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberLevelList([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Level listing is scoped by company code. It is the read side of the level add,
            // update and delete actions at the top of this controller.
            var strRet = bll.MemberLevelList(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 新增会员
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberAdd([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Adding a member passes the full user object, not just the company code, so Member
            // has the acting user's details as well as the company.
            var strRet = bll.MemberAdd(userinfo,jobjPara);
            return strRet.toJson();
        }


        /// <summary>
        /// 修改会员
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberUpdate([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Update mirrors add: the full user and the body. The member being changed is
            // identified only through body fields.
            var strRet = bll.MemberUpdate(userinfo,jobjPara);
            return strRet.toJson();
        }


        /// <summary>
        /// 会员标签填充
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberAllTags([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Tag fill-in needs only the company code and the body, so the tags offered are the
            // caller's company's tags.
            var strRet = bll.MemberAllTags(userinfo.CompanyCode,jobjPara);
            return strRet.toJson();
        }
        /// <summary>
        /// 会员标签填充
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberSetTags([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Setting tags passes the full user object, so the acting user is available to Member
            // alongside the member and tag choices in the body.
            var strRet = bll.MemberSetTags(userinfo, jobjPara);
            return strRet.toJson();
        }
        /// <summary>
        /// 会员导入
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberImport([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Import receives the full user and the body. The imported rows can only reach Member
            // through this JSON body, since no other request data is read.
            var strRet = bll.MemberImport(userinfo, jobjPara);
            return strRet.toJson();
        }
        /// <summary>
        /// 会员导出
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberExport([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Export is scoped by company code alone plus the body. Its result goes through toJson
            // like every other action, so whatever Member returns is sent back as a JSON response.
            var strRet = bll.MemberExport(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

         /// <summary>
        /// 业务员下拉列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage GetSalerList([FromBody] JObject jobjPara)
        {
            // The name starts with Get, but the explicit [HttpPost] attribute decides the verb.
            // Web API routes only POST here, so the token must still arrive in a JSON body.
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Only the user object is passed. The body plays no part beyond carrying the token, so
            // the list depends solely on who is calling.
            var strRet = bll.GetSalerList(userinfo);
            return strRet.toJson();
        }

        /// <summary>
        /// 设置会员跟踪客服
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberSetKF([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Assigning a follow-up service agent passes the full user and the body. The member
            // and the agent to link can only come from body fields.
            var strRet = bll.MemberSetKF(userinfo, jobjPara);
            return strRet.toJson();
        }
        #endregion 会员中心


        /// <summary>
        /// 赠品列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage PresentList([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // The gift list is scoped by the caller's company code, with any filters read from the
            // body.
            var strRet = bll.PresentList(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 会员积分兑换
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberPointExchange([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // The exchange passes the full user object, so the acting user is known to Member when
            // points are exchanged for the item named in the body.
            var strRet = bll.MemberPointExchange(userinfo, jobjPara);
            return strRet.toJson();
        }

        #region 会员档案

        /// <summary>
        /// 会员档案-档案详情
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberInfo([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Each archive action passes the full user and the body. The member whose archive is
            // shown is selected through the body.
            var strRet = bll.MemberInfo(userinfo, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 会员档案-消费记录
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberInfo_ConsumeHistory([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Consumption history uses the same inputs as the archive detail, so one member key in
            // the body can drive each archive tab.
            var strRet = bll.MemberInfo_ConsumeHistory(userinfo, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 会员档案-积分明细
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberInfo_PointsDetail([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Point details follow the same pattern: the user for scope, and the body for the
            // member and any paging.
            var strRet = bll.MemberInfo_PointsDetail(userinfo, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 会员档案-有收藏的聊天记录
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberInfo_ChatHistory([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Chat history gets the same user-plus-body pair, and the member is chosen in the
            // body.
            var strRet = bll.MemberInfo_ChatHistory(userinfo, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// This action has no summary. Unlike its archive neighbours it forwards neither the user
        /// nor the company code.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage MemberInfo_UpdateHistory([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Only the body reaches Member, so the records involved are chosen from body fields
            // alone. The token check above is this call's only tie to the caller.
            var strRet = bll.MemberInfo_UpdateHistory(jobjPara);
            return strRet.toJson();
        }

        #endregion

        #region  会员标签维护
        /// <summary>
        /// 会员标签列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberTagList([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Tag listing passes the full user object, while tag add and update below pass only
            // the company code.
            var strRet = bll.MemberTagList(userinfo, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 会员标签添加
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberTagAdd([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // A new tag is created under the caller's company code, and its name and settings come
            // from the body.
            var strRet = bll.MemberTagAdd(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 会员标签修改
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberTagUpdate([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // The tag to change and its new values come from the body, scoped by the company code
            // from the token.
            var strRet = bll.MemberTagUpdate(userinfo.CompanyCode, jobjPara);
            return strRet.toJson();
        }

        /// <summary>
        /// 会员标签删除
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberTagDelete([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Delete forwards only the body, with no user or company code. The tag is picked
            // solely by body fields, and the token check is the only tie to the caller.
            var strRet = bll.MemberTagDelete(jobjPara);
            return strRet.toJson();
        }


        /// <summary>
        /// 标签查看人员列表
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage MemberTagUsers([FromBody] JObject jobjPara)
        {
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // Listing the people who carry a tag passes the full user and the body. The tag whose
            // members are listed is named in the body.
            var strRet = bll.MemberTagUsers(userinfo, jobjPara);
            return strRet.toJson();
        }

         /// <summary>
        /// 会员标签填充
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        public HttpResponseMessage MemberSetTagsById([FromBody] JObject jobjPara)
        {
            // Unlike its neighbours, this action has no [HttpPost]. Under Web API's naming
            // convention, an action whose name starts with no HTTP verb accepts POST by default,
            // so clients reach it the same way as the others.
            string sToken = jobjPara.GetValueExt<string>("token", "", false);
            var userinfo = TokenManage.GetUser(sToken);
            if (userinfo == null)
            {
                return Commons.ShowMessage(StatusEnum.TokenInvalid, StatusEnum.TokenInvalid.GetEnumText()).toJson();
            }
            Member bll = new Member();
            // It shares its summary with MemberSetTags, but it calls a separate Member method. Per
            // its name, that method is keyed by id, and it is given the full user and the body.
            var strRet = bll.MemberSetTagsById(userinfo, jobjPara);
            return strRet.toJson();
        }
        #endregion  会员标签维护





    }
}
