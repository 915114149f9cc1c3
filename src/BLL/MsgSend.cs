/*
 * Wraps WeChat official-account calls for card coupons, article images, permanent materials and
 * mass sends, and builds member audiences from the local database. Most methods resolve an access
 * token, either through the private AccessToken helper from a login token or directly from a
 * company code. They then pass a request to SyncFrom.WxPost or WxPostFile and wrap fields of the
 * WeChat reply with Result.Ok. MemberSearch and MemberSearchResult share CrowdWhere, so the count
 * and the paged list apply identical filters. SendMsgByOpenIds inserts SENDING rows into
 * MsgSendHistory, and MsgSendHistory later asks WeChat for their status and writes it back.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.Sync;
using CydeDex.utility;

namespace CydeDex.BLL
{
    /// <summary>
    /// 微信群发、卡券、素材
    /// </summary>
    public class MsgSend
    {
        /// <summary>
        /// 新增微信卡券，返回card_id
        /// </summary>
        public string AddMpCard(string token, JObject jobjPara)
        {
            // The card object is sent as given, wrapped as {card: ...}. A missing Card fails with
            // the supplied message, and a WeChat error reaches the caller as the MyException
            // thrown by WxPost.
            var card = jobjPara.GetValueExt<JObject>("Card", null, true, "卡券信息不能为空");
            return Result.Ok(SyncFrom.WxPost("/card/create?access_token=" + AccessToken(token), new { card }).GetValueExt("card_id"));
        }

        /// <summary>
        /// 上传图文内图片到公众号，Data含url
        /// </summary>
        public string AddMpImage(string token, string filePath, string url)
        {
            // This endpoint yields only a url, no media_id. The caller's url is echoed back as
            // LocalUrl so the WeChat address and the local address can be matched.
            var result = SyncFrom.WxPostFile("/cgi-bin/media/uploadimg?access_token=" + AccessToken(token), filePath);
            return Result.Ok(new { url = result.GetValueExt("url"), LocalUrl = url });
        }

        /// <summary>
        /// 上传图片到公众号永久素材，Data为{media_id, url}
        /// </summary>
        public string AddMpMaterial(string token, string filePath, string url)
        {
            // The type=image query marks the upload as an image material; the reply supplies both
            // media_id and url.
            var result = SyncFrom.WxPostFile("/cgi-bin/material/add_material?type=image&access_token=" + AccessToken(token), filePath);
            return Result.Ok(new { media_id = result.GetValueExt("media_id"), url = result.GetValueExt("url"), LocalUrl = url });
        }

        /// <summary>
        /// 新增永久图文素材，Data为{media_id}；微信返回的错误作为业务错误
        /// </summary>
        public JObject AddMpNews(string token, JObject jobjPara)
        {
            var articles = jobjPara.GetValueExt<JArray>("Articles", null, true, "图文不能为空");
            // AccessToken runs before the try block, so a bad login token still throws instead of
            // becoming a Fail result. Only MyException from the add_news call is turned into Fail.
            string accessToken = AccessToken(token);
            try
            {
                var result = SyncFrom.WxPost("/cgi-bin/material/add_news?access_token=" + accessToken, new { articles });
                return JObject.Parse(Result.Ok(new { media_id = result.GetValueExt("media_id") }));
            }
            catch (MyException ex)
            {
                return JObject.Parse(Result.Fail(ex.Message));
            }
        }

        /// <summary>
        /// 本站/u/下的图片上传为公众号永久素材
        /// </summary>
        public string ArticleMaterialAdd(UserInfo u, JObject jobjPara)
        {
            string imageUrl = jobjPara.GetValueExt("ImageUrl", "", true, true, "图片地址不能为空");
            // Only the part after the first /u/ is used. Example: ImageUrl /u/img/a.jpg gives i =
            // 0. Path.GetFileName keeps a.jpg, which is looked up as u/a.jpg under the application
            // base directory, and /u/img/a.jpg is passed on as LocalUrl.
            int i = imageUrl.IndexOf("/u/", StringComparison.Ordinal);
            // When /u/ is absent the path stays empty, so File.Exists returns false and the call
            // fails with the not-found message before Substring(i) could run with i = -1.
            string file = i < 0 ? "" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "u", Path.GetFileName(imageUrl.Substring(i + 3)));
            if (!File.Exists(file)) return Result.Fail("图片不存在");
            return AddMpMaterial(u.Token, file, imageUrl.Substring(i));
        }

        /// <summary>
        /// 按条件统计有OpenId的会员人数
        /// </summary>
        public string MemberSearch(string companyCode, JObject jobjPara)
        {
            object param;
            string fromWhere = CrowdWhere(companyCode, jobjPara, out param);
            // The count uses exactly the clause and parameters that MemberSearchResult pages over.
            return Result.Ok(Db.Scalar<int>("SELECT COUNT(*) " + fromWhere, param));
        }

        /// <summary>
        /// 按条件分页列出有OpenId的会员
        /// </summary>
        public string MemberSearchResult(string companyCode, JObject jobjPara)
        {
            object param;
            string fromWhere = CrowdWhere(companyCode, jobjPara, out param);
            // Rows are ordered by m.Id, and jobjPara is handed to Db.Page as well as to
            // CrowdWhere.
            return Result.Ok(Db.Page("m.Id, m.CardNo, m.Name, m.NickName, m.Phone, m.Sex, m.OpenId, m.HeadImg, m.LevelId, m.Points",
                fromWhere, "m.Id", param, jobjPara));
        }

        /// <summary>
        /// 群发记录分页，发送中的记录向微信刷新状态
        /// </summary>
        public string MsgSendHistory(string companyCode, JObject jobjPara)
        {
            // Records are listed newest first, scoped to the company.
            var page = Db.Page("Id, MediaId, MsgId, Total, Status, DateAdded", "FROM MsgSendHistory WHERE CompanyCode=@companyCode",
                "Id DESC", new { companyCode }, jobjPara);
            // The access token is fetched lazily on the first SENDING row. A page with no pending
            // sends makes no WeChat call, and one token serves every row on the page.
            string accessToken = null;
            foreach (JObject row in page["List"])
            {
                if ((string)row["Status"] != "SENDING") continue;
                accessToken = accessToken ?? SyncFrom.GetAccessToken(companyCode);
                string status;
                // A failed status query is logged and that row is skipped. The row stays SENDING
                // in both the table and the response, so a later call queries it again.
                try
                {
                    status = SyncFrom.WxPost("/cgi-bin/message/mass/get?access_token=" + accessToken, new { msg_id = (string)row["MsgId"] }).GetValueExt("msg_status");
                }
                catch (Exception ex)
                {
                    Log.Error(typeof(MsgSend), "刷新群发状态失败 " + row["MsgId"] + "：" + ex.Message);
                    continue;
                }
                // Both the table and the row in the returned page are updated, so the caller sees
                // the fresh status without a second query.
                Db.Execute("UPDATE MsgSendHistory SET Status=@status WHERE Id=@id", new { status, id = (int)row["Id"] });
                row["Status"] = status;
            }
            return Result.Ok(page);
        }

        /// <summary>
        /// 建立人群的条件：等级、标签、员工、分支机构
        /// </summary>
        public string SearchCondition(UserInfo u)
        {
            // own is true when BranchScope returns a positive value. The (NOT @own OR ...) clauses
            // then limit the user and branch lists to the caller's own branch, while levels and
            // tags stay company-wide.
            bool own = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) > 0;
            var param = new { u.CompanyCode, u.BranchId, own };
            return Result.Ok(new
            {
                Levels = Db.Query("SELECT Id, LevelName FROM MemberLevel WHERE CompanyCode=@CompanyCode ORDER BY MinAmount", param),
                Tags = Db.Query("SELECT Id, TagName FROM Tag WHERE CompanyCode=@CompanyCode ORDER BY Id", param),
                Users = Db.Query("SELECT Id, NickName FROM SysUser WHERE CompanyCode=@CompanyCode AND (NOT @own OR BranchId=@BranchId) ORDER BY Id", param),
                Branchs = Db.Query("SELECT Id, BranchName FROM Branch WHERE CompanyCode=@CompanyCode AND (NOT @own OR Id=@BranchId) ORDER BY Id", param)
            });
        }

        /// <summary>
        /// 向指定OpenId群发图文，记录群发历史，Data为msg_id
        /// </summary>
        public string SendMsgByOpenIds(string companyCode, string token, JObject jobjPara)
        {
            string mediaId = jobjPara.GetValueExt("MediaId", "", true, true, "请选择图文");
            var openIds = jobjPara.GetValueExt<string[]>("OpenIds", null, true, "请选择发送对象");
            // The access token is resolved from companyCode. The article is sent as mpnews to the
            // listed OpenIds.
            var result = SyncFrom.WxPost("/cgi-bin/message/mass/send?access_token=" + SyncFrom.GetAccessToken(companyCode),
                new { touser = openIds, mpnews = new { media_id = mediaId }, msgtype = "mpnews", send_ignore_reprint = 0 });
            string msgId = result.GetValueExt("msg_id");
            // The history row starts as SENDING with Total set to the number of OpenIds; for
            // example, 3 recipients give Total 3. MsgSendHistory later replaces the status with
            // what WeChat reports.
            Db.Execute("INSERT INTO MsgSendHistory(CompanyCode,MediaId,MsgId,Total,Status) VALUES(@companyCode,@mediaId,@msgId,@total,'SENDING')",
                new { companyCode, mediaId, msgId, total = openIds.Length });
            return Result.Ok(msgId);
        }

        /// <summary>
        /// Resolves the backend user from the login token and returns that user's company access
        /// token. An empty or unknown token throws MyException with the login-error text.
        /// </summary>
        private static string AccessToken(string token)
        {
            var u = TokenManage.GetUser(token);
            if (u == null) throw new MyException(StatusEnum.登录信息错误.GetEnumText());
            return SyncFrom.GetAccessToken(u.CompanyCode);
        }

        /// <summary>
        /// Builds the shared FROM/WHERE clause and its parameter object. Only members of the
        /// company with a non-empty OpenId can match.
        /// </summary>
        private static string CrowdWhere(string companyCode, JObject jobjPara, out object param)
        {
            // Each filter list defaults to empty, and an empty list adds no IN clause. For
            // example, leaving out LevelIds matches every level.
            var levelIds = jobjPara.GetValueExt("LevelIds", new int[0], false);
            var tagIds = jobjPara.GetValueExt("TagIds", new int[0], false);
            var salerIds = jobjPara.GetValueExt("SalerIds", new int[0], false);
            var branchIds = jobjPara.GetValueExt("BranchIds", new int[0], false);
            int sex = jobjPara.GetValueExt("Sex", 0, false);
            // Missing point bounds default to int.MinValue and int.MaxValue, so BETWEEN then
            // accepts any point value. A Sex of 0, or none given, adds no sex filter.
            int minPoints = jobjPara.GetValueExt("MinPoints", int.MinValue, false), maxPoints = jobjPara.GetValueExt("MaxPoints", int.MaxValue, false);
            param = new { companyCode, levelIds, tagIds, salerIds, branchIds, sex, minPoints, maxPoints };
            // Tag filtering goes through MemberTag, so a member matches when it carries any one of
            // the given tags.
            return "FROM Member m WHERE m.CompanyCode=@companyCode AND IFNULL(m.OpenId,'')<>'' AND m.Points BETWEEN @minPoints AND @maxPoints"
                + (levelIds.Length > 0 ? " AND m.LevelId IN @levelIds" : "")
                + (tagIds.Length > 0 ? " AND m.Id IN (SELECT MemberId FROM MemberTag WHERE TagId IN @tagIds)" : "")
                + (salerIds.Length > 0 ? " AND m.SalerId IN @salerIds" : "")
                + (branchIds.Length > 0 ? " AND m.BranchId IN @branchIds" : "")
                + (sex > 0 ? " AND m.Sex=@sex" : "");
        }
    }
}
