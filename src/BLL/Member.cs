/*
 * Implements back-office member management: point rules, levels, member centre settings, tags,
 * member create and update with a change log, Excel import and export, dashboards and gift
 * redemption. Most member queries append the Scope text, which limits rows to the caller's company
 * and, when BranchScope returns a branch Id, to that branch. AddPoints is the shared step that
 * changes a balance inside a caller's transaction, logs a history row and may raise the member's
 * level. MemberPointExchange calls it under row locks and then pushes the order to ERP. New
 * members go through AddMember, which generates a card number unique within the company.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using CydeDex.Model;
using CydeDex.Sync;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class Member
    {
        private const string Scope = "m.CompanyCode=@cc AND (@branch=0 OR m.BranchId=@branch)";

        /// <summary>
        /// Returns the member row only when it lies in the caller's company and branch scope, and
        /// null otherwise.
        /// </summary>
        internal static dynamic FindMember(UserInfo u, int id)
        {
            return Db.First("SELECT m.* FROM Member m WHERE m.Id=@id AND " + Scope, new { id, cc = u.CompanyCode, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) });
        }

        /// <summary>
        /// 在事务中变动会员积分和累计消费，写积分明细，有消费时按累计消费升级，返回积分余额
        /// </summary>
        internal static int AddPoints(MySqlConnection conn, MySqlTransaction tran, string cc, int memberId, int points, decimal amount, string remark)
        {
            // points is negative when spending. amount adds to TotalAmount, which is what levels
            // are measured against.
            conn.Execute("UPDATE Member SET Points=Points+@points, TotalAmount=TotalAmount+@amount WHERE Id=@memberId", new { points, amount, memberId }, tran);
            // The balance is read back on the same transaction, so the history row records the
            // value after the change.
            int balance = conn.ExecuteScalar<int>("SELECT Points FROM Member WHERE Id=@memberId", new { memberId }, tran);
            // A zero point change writes no history row.
            if (points != 0)
                conn.Execute("INSERT INTO PointsHistory(CompanyCode, MemberId, Points, Balance, Remark) VALUES(@cc, @memberId, @points, @balance, @remark)",
                    new { cc, memberId, points, balance, remark }, tran);
            if (amount > 0)
                conn.Execute(@"UPDATE Member m SET LevelId=COALESCE((SELECT l.Id FROM MemberLevel l WHERE l.CompanyCode=m.CompanyCode AND l.MinAmount<=m.TotalAmount
                    AND l.MinAmount>COALESCE((SELECT c.MinAmount FROM MemberLevel c WHERE c.Id=m.LevelId), -1) ORDER BY l.MinAmount DESC LIMIT 1), m.LevelId)
                    WHERE m.Id=@memberId", new { memberId }, tran);
            return balance;
        }

        private static bool PhoneTaken(string cc, string phone, int id = 0)
        {
            // id excludes one member from the check, so an update does not clash with that
            // member's own phone. The default 0 checks every member.
            return Db.Scalar<int>("SELECT COUNT(*) FROM Member WHERE CompanyCode=@cc AND Phone=@phone AND Id<>@id", new { cc, phone, id }) > 0;
        }

        /// <summary>
        /// 新增会员，卡号在企业内唯一，业务员和机构取当前用户
        /// </summary>
        private static int AddMember(UserInfo u, string name, string phone, int sex, DateTime? birthday, int levelId)
        {
            string cardNo;
            // The card number is yyMMdd plus six random digits from 100000 to 999998, since Next's
            // upper bound is exclusive. It is regenerated until no member of the company has it.
            do cardNo = DateTime.Now.ToString("yyMMdd") + new Random(Guid.NewGuid().GetHashCode()).Next(100000, 999999);
            while (Db.Scalar<int>("SELECT COUNT(*) FROM Member WHERE CompanyCode=@CompanyCode AND CardNo=@cardNo", new { u.CompanyCode, cardNo }) > 0);
            // The creating user becomes SalerId, and their branch becomes the member's BranchId.
            return Db.Insert("INSERT INTO Member(CompanyCode,CardNo,Name,Phone,Sex,Birthday,LevelId,SalerId,BranchId) VALUES(@CompanyCode,@cardNo,@name,@phone,@sex,@birthday,@levelId,@Id,@BranchId)",
                new { u.CompanyCode, cardNo, name, phone, sex, birthday, levelId, u.Id, u.BranchId });
        }

        /// <summary>
        /// 添加积分规则（消费金额须大于0）
        /// </summary>
        public string MemberPointRuleInsert(string companyCode, JObject jobjPara)
        {
            decimal amount = jobjPara.GetValueExt("Amount", 0m, true, "消费金额不能为空");
            if (amount <= 0) return Result.Fail("消费金额必须大于0");
            // Returns the new rule's insert result. RuleName and Points are required along with
            // Amount.
            return Result.Ok(Db.Insert("INSERT INTO PointRule(CompanyCode,RuleName,Amount,Points) VALUES(@companyCode,@ruleName,@amount,@points)",
                new { companyCode, amount, ruleName = jobjPara.GetValueExt("RuleName", "", true, true, "规则名称不能为空"), points = jobjPara.GetValueExt("Points", 0, true, "积分不能为空") }));
        }

        /// <summary>
        /// 修改积分规则
        /// </summary>
        public string MemberPointRuleUpdate(string companyCode, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("Id", 0, true);
            decimal amount = jobjPara.GetValueExt("Amount", 0m, true, "消费金额不能为空");
            if (amount <= 0) return Result.Fail("消费金额必须大于0");
            // Both Id and company code must match, so a rule of another company is reported as not
            // found.
            int rows = Db.Execute("UPDATE PointRule SET RuleName=@ruleName,Amount=@amount,Points=@points WHERE Id=@id AND CompanyCode=@companyCode",
                new { companyCode, id, amount, ruleName = jobjPara.GetValueExt("RuleName", "", true, true, "规则名称不能为空"), points = jobjPara.GetValueExt("Points", 0, true, "积分不能为空") });
            return rows == 0 ? Result.Fail("积分规则不存在") : Result.Ok();
        }

        /// <summary>
        /// 删除积分规则
        /// </summary>
        public string MemberPointRuleDelete(string companyCode, JObject jobjPara)
        {
            int rows = Db.Execute("DELETE FROM PointRule WHERE Id=@id AND CompanyCode=@companyCode", new { companyCode, id = jobjPara.GetValueExt("Id", 0, true) });
            return rows == 0 ? Result.Fail("积分规则不存在") : Result.Ok();
        }

        /// <summary>
        /// 添加会员等级
        /// </summary>
        public string MemberLevelAdd(string companyCode, JObject jobjPara)
        {
            string levelName = jobjPara.GetValueExt("LevelName", "", true, true, "等级名称不能为空");
            // Level names are unique per company, checked by a separate query before the insert.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM MemberLevel WHERE CompanyCode=@companyCode AND LevelName=@levelName", new { companyCode, levelName }) > 0)
                return Result.Fail("等级名称已存在");
            int id = Db.Insert("INSERT INTO MemberLevel(CompanyCode,LevelName,MinAmount,Discount) VALUES(@companyCode,@levelName,@minAmount,@discount)",
                new { companyCode, levelName, minAmount = jobjPara.GetValueExt("MinAmount", 0m, false), discount = jobjPara.GetValueExt("Discount", 10m, false) });
            return Result.Ok(id);
        }

        /// <summary>
        /// 删除会员等级，仍有会员在该等级时不能删除
        /// </summary>
        public string MemberLevelDelete(string companyCode, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("Id", 0, true);
            // Deletion is refused while any member's LevelId still points at this level.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM Member WHERE CompanyCode=@companyCode AND LevelId=@id", new { companyCode, id }) > 0)
                return Result.Fail("该等级下还有会员，不能删除");
            int rows = Db.Execute("DELETE FROM MemberLevel WHERE Id=@id AND CompanyCode=@companyCode", new { companyCode, id });
            return rows == 0 ? Result.Fail("会员等级不存在") : Result.Ok();
        }

        /// <summary>
        /// 会员等级列表（按最低消费排序，含会员数）
        /// </summary>
        public string MemberLevelList(string companyCode, JObject jobjPara)
        {
            return Result.Ok(Db.Query(@"SELECT l.*, (SELECT COUNT(*) FROM Member m WHERE m.LevelId=l.Id AND m.CompanyCode=l.CompanyCode) AS MemberCount
                FROM MemberLevel l WHERE l.CompanyCode=@companyCode ORDER BY l.MinAmount, l.Id", new { companyCode }));
        }

        /// <summary>
        /// 修改会员等级
        /// </summary>
        public string MemberLevelUpdate(string companyCode, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("Id", 0, true);
            string levelName = jobjPara.GetValueExt("LevelName", "", true, true, "等级名称不能为空");
            // Id<>@id lets a level keep its own name.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM MemberLevel WHERE CompanyCode=@companyCode AND LevelName=@levelName AND Id<>@id", new { companyCode, levelName, id }) > 0)
                return Result.Fail("等级名称已存在");
            // Omitted MinAmount and Discount are reset to 0 and 10, not kept.
            int rows = Db.Execute("UPDATE MemberLevel SET LevelName=@levelName,MinAmount=@minAmount,Discount=@discount WHERE Id=@id AND CompanyCode=@companyCode",
                new { companyCode, id, levelName, minAmount = jobjPara.GetValueExt("MinAmount", 0m, false), discount = jobjPara.GetValueExt("Discount", 10m, false) });
            return rows == 0 ? Result.Fail("会员等级不存在") : Result.Ok();
        }

        /// <summary>
        /// 会员资料的一级分类
        /// </summary>
        public string AllRootCates(string companyCode)
        {
            return Result.Ok(Db.Query("SELECT Id, CateName FROM InfoCate WHERE CompanyCode=@companyCode AND ParentId=0 ORDER BY Id", new { companyCode }));
        }

        /// <summary>
        /// 保存会员中心设置（已设置的请用修改）
        /// </summary>
        public string MemberCenterSet(string companyCode, JObject jobjPara)
        {
            var settings = jobjPara.GetValueExt<JObject>("Settings", null, true, "设置不能为空");
            // Each company has at most one settings row: Set refuses once a row exists, and
            // MemberCenterUpdate changes it after that.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM MemberCenterSet WHERE CompanyCode=@companyCode", new { companyCode }) > 0)
                return Result.Fail("会员中心已设置，请使用修改");
            // Settings are stored as compact JSON text.
            Db.Execute("INSERT INTO MemberCenterSet(CompanyCode,Settings) VALUES(@companyCode,@settings)", new { companyCode, settings = settings.ToString(Formatting.None) });
            return Result.Ok();
        }

        /// <summary>
        /// 修改会员中心设置
        /// </summary>
        public string MemberCenterUpdate(string companyCode, JObject jobjPara)
        {
            var settings = jobjPara.GetValueExt<JObject>("Settings", null, true, "设置不能为空");
            int rows = Db.Execute("UPDATE MemberCenterSet SET Settings=@settings WHERE CompanyCode=@companyCode", new { companyCode, settings = settings.ToString(Formatting.None) });
            return rows == 0 ? Result.Fail("会员中心尚未设置") : Result.Ok();
        }

        /// <summary>
        /// 会员中心设置及积分规则
        /// </summary>
        public string MemberCenterView(string companyCode, JObject jobjPara)
        {
            string settings = Db.Scalar<string>("SELECT Settings FROM MemberCenterSet WHERE CompanyCode=@companyCode", new { companyCode });
            return Result.Ok(new
            {
                Settings = settings == null ? null : JToken.Parse(settings),
                PointRules = Db.Query("SELECT * FROM PointRule WHERE CompanyCode=@companyCode ORDER BY Amount, Id", new { companyCode })
            });
        }

        /// <summary>
        /// 会员总数、今日新增、本月新增、未用积分
        /// </summary>
        public string MemberIndexData(UserInfo u, JObject jobjPara)
        {
            // The month start is built as the first of the current month. Points is the sum of all
            // unused balances in scope, 0 when there are no members.
            return Result.Ok((object)Db.First(@"SELECT COUNT(*) AS Total, COUNT(CASE WHEN m.DateAdded>=CURDATE() THEN 1 END) AS NewToday,
                COUNT(CASE WHEN m.DateAdded>=DATE_FORMAT(CURDATE(),'%Y-%m-01') THEN 1 END) AS NewThisMonth, CAST(IFNULL(SUM(m.Points),0) AS SIGNED) AS Points
                FROM Member m WHERE " + Scope, new { cc = u.CompanyCode, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) }));
        }

        /// <summary>
        /// 近Days天（默认7）每天的新增会员、活跃会员（有消费）、回访会员（当天消费且之前消费过）
        /// </summary>
        public string MemberIndexChartData(UserInfo u, JObject jobjPara)
        {
            // Days defaults to 7. One query is run per day, all over a single open connection.
            int days = jobjPara.GetValueExt("Days", 7, false), branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u);
            var list = new List<object>();
            // The loop runs from today minus (days-1) through today, so days 7 gives seven days
            // ending today, and days of 0 or less gives an empty list.
            using (var conn = Db.Open())
                for (DateTime day = DateTime.Today.AddDays(1 - days); day <= DateTime.Today; day = day.AddDays(1))
                    list.Add(conn.QueryFirst(@"SELECT @date AS Date, (SELECT COUNT(*) FROM Member m WHERE " + Scope + @" AND DATE(m.DateAdded)=@day) AS NewMembers,
                        COUNT(DISTINCT o.MemberId) AS ActiveMembers, COUNT(DISTINCT CASE WHEN EXISTS(SELECT 1 FROM MemberOrder e WHERE e.MemberId=o.MemberId AND e.DateAdded<@day) THEN o.MemberId END) AS ReturningMembers
                        FROM MemberOrder o JOIN Member m ON m.Id=o.MemberId WHERE " + Scope + " AND DATE(o.DateAdded)=@day",
                        new { cc = u.CompanyCode, branch, day, date = day.ToString("yyyy-MM-dd") }));
            return Result.Ok(list);
        }

        private static string ListFrom(string cc, JObject p, out object param)
        {
            // Filters left out become 0, which turns them off. The keyword matches name, phone and
            // card number joined by CONCAT_WS with spaces.
            param = new { cc, keyword = "%" + p.GetValueExt("Keyword") + "%", levelId = p.GetValueExt("LevelId", 0, false), tagId = p.GetValueExt("TagId", 0, false), salerId = p.GetValueExt("SalerId", 0, false) };
            // Only the company is checked here, with no branch scope. The joins supply the level
            // and saler names for the list and the export.
            return @"FROM Member m LEFT JOIN MemberLevel l ON l.Id=m.LevelId LEFT JOIN SysUser s ON s.Id=m.SalerId
                WHERE m.CompanyCode=@cc AND CONCAT_WS(' ',m.Name,m.Phone,m.CardNo) LIKE @keyword AND (@levelId=0 OR m.LevelId=@levelId) AND (@salerId=0 OR m.SalerId=@salerId)
                AND (@tagId=0 OR EXISTS(SELECT 1 FROM MemberTag t WHERE t.MemberId=m.Id AND t.TagId=@tagId))";
        }

        /// <summary>
        /// 会员列表：Keyword（姓名/手机/卡号）、LevelId、TagId、SalerId
        /// </summary>
        public string MemberList(string companyCode, JObject jobjPara)
        {
            object param;
            // The same filters drive MemberExport through ListFrom.
            string from = ListFrom(companyCode, jobjPara, out param);
            return Result.Ok(Db.Page("m.*, l.LevelName, s.NickName AS SalerName", from, "m.Id DESC", param, jobjPara));
        }

        /// <summary>
        /// 新增会员，卡号自动生成，手机号在企业内唯一
        /// </summary>
        public string MemberAdd(UserInfo u, JObject jobjPara)
        {
            string name = jobjPara.GetValueExt("Name", "", true, true, "姓名不能为空");
            string phone = jobjPara.GetValueExt("Phone", "", true, true, "手机号不能为空");
            if (PhoneTaken(u.CompanyCode, phone)) return Result.Fail("手机号已是会员");
            return Result.Ok(AddMember(u, name, phone, jobjPara.GetValueExt("Sex", 0, false), jobjPara.GetValueExt<DateTime?>("Birthday", null, false), jobjPara.GetValueExt("LevelId", 0, false)));
        }

        /// <summary>
        /// 修改会员，记录修改内容和修改人
        /// </summary>
        public string MemberUpdate(UserInfo u, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("Id", 0, true);
            // The row is cast to a dictionary so columns can be read by name. FindMember also
            // enforces scope.
            var old = (IDictionary<string, object>)FindMember(u, id);
            if (old == null) return Result.Fail("会员不存在");
            var sets = new List<string>();
            var changes = new List<string>();
            var param = new DynamicParameters(new { id });
            // Only these fields can change, and any other keys in the request are ignored.
            foreach (string f in new[] { "Name", "NickName", "Phone", "Sex", "Birthday", "LevelId", "Info" })
            {
                // Absent keys are skipped, so a partial update leaves the other columns as they
                // are.
                if (jobjPara[f] == null) continue;
                object value = f == "Birthday" ? jobjPara.GetValueExt<DateTime?>(f, null, false) : f == "Sex" || f == "LevelId" ? (object)jobjPara.GetValueExt(f, 0, false) : jobjPara.GetValueExt(f);
                // Old and new values are compared as text, with dates as yyyy-MM-dd. Resending an
                // unchanged value therefore produces no update and no log line.
                string before = old[f] is DateTime b ? b.ToString("yyyy-MM-dd") : Convert.ToString(old[f]);
                string after = value is DateTime a ? a.ToString("yyyy-MM-dd") : Convert.ToString(value);
                if (before == after) continue;
                // Column names come only from the fixed list, and values go through parameters.
                sets.Add(f + "=@" + f);
                param.Add(f, value);
                changes.Add(f + "：" + before + " -> " + after);
            }
            if (sets.Count > 0)
                Db.Tran((conn, tran) => conn.Execute("UPDATE Member SET " + string.Join(",", sets) + " WHERE Id=@id", param, tran)
                    + conn.Execute("INSERT INTO MemberUpdateHistory(MemberId,UserId,Content) VALUES(@id,@userId,@content)", new { id, userId = u.Id, content = string.Join("；", changes) }, tran));
            return Result.Ok();
        }

        /// <summary>
        /// 会员详情：等级、标签、业务员、客服
        /// </summary>
        public string MemberInfo(UserInfo u, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("MemberId", 0, true);
            // Members outside the caller's branch scope are reported as not found.
            var member = Db.First(@"SELECT m.*, l.LevelName, s.NickName AS SalerName, k.NickName AS KFName FROM Member m LEFT JOIN MemberLevel l ON l.Id=m.LevelId
                LEFT JOIN SysUser s ON s.Id=m.SalerId LEFT JOIN SysUser k ON k.Id=m.KFId WHERE m.Id=@id AND " + Scope, new { id, cc = u.CompanyCode, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) });
            if (member == null) return Result.Fail("会员不存在");
            var data = (JObject)Db.ToJson(member);
            // Tags are attached as a JSON array, empty when the member has none.
            data["Tags"] = Db.ToJson(Db.Query("SELECT t.Id, t.TagName FROM MemberTag mt JOIN Tag t ON t.Id=mt.TagId WHERE mt.MemberId=@id ORDER BY t.Id", new { id }));
            return Result.Ok(data);
        }

        private static string History(UserInfo u, JObject p, string table, string orderBy, string where = "")
        {
            // Member is joined only to apply Scope, so another branch's member yields an empty
            // page. table and where come from the fixed values the wrappers pass.
            return Result.Ok(Db.Page("h.*", "FROM " + table + " h JOIN Member m ON m.Id=h.MemberId WHERE h.MemberId=@id AND " + Scope + where, orderBy,
                new { id = p.GetValueExt("MemberId", 0, true), cc = u.CompanyCode, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) }, p));
        }

        /// <summary>
        /// 会员消费记录
        /// </summary>
        public string MemberInfo_ConsumeHistory(UserInfo u, JObject jobjPara)
        {
            return History(u, jobjPara, "MemberOrder", "h.DateAdded DESC, h.Id DESC");
        }

        /// <summary>
        /// 会员积分明细
        /// </summary>
        public string MemberInfo_PointsDetail(UserInfo u, JObject jobjPara)
        {
            return History(u, jobjPara, "PointsHistory", "h.Id DESC");
        }

        /// <summary>
        /// 会员收藏的聊天记录
        /// </summary>
        public string MemberInfo_ChatHistory(UserInfo u, JObject jobjPara)
        {
            return History(u, jobjPara, "ImMsgRecord", "h.MsgTime DESC, h.Id DESC", " AND h.IsCollect=1");
        }

        /// <summary>
        /// 会员修改记录（范围取请求token的用户）
        /// </summary>
        public string MemberInfo_UpdateHistory(JObject jobjPara)
        {
            // The user is resolved from the request token rather than from a UserInfo argument.
            return History(TokenManage.GetUser(jobjPara.GetValueExt("token")), jobjPara, "MemberUpdateHistory", "h.Id DESC");
        }

        /// <summary>
        /// 全部标签及会员数
        /// </summary>
        public string MemberAllTags(string companyCode, JObject jobjPara)
        {
            return Result.Ok(Db.Query("SELECT t.Id, t.TagName, (SELECT COUNT(*) FROM MemberTag mt WHERE mt.TagId=t.Id) AS MemberCount FROM Tag t WHERE t.CompanyCode=@companyCode ORDER BY t.Id", new { companyCode }));
        }

        /// <summary>
        /// 标签列表（分页，Keyword）
        /// </summary>
        public string MemberTagList(UserInfo u, JObject jobjPara)
        {
            return Result.Ok(Db.Page("t.Id, t.TagName, (SELECT COUNT(*) FROM MemberTag mt WHERE mt.TagId=t.Id) AS MemberCount", "FROM Tag t WHERE t.CompanyCode=@cc AND t.TagName LIKE @keyword",
                "t.Id DESC", new { cc = u.CompanyCode, keyword = "%" + jobjPara.GetValueExt("Keyword") + "%" }, jobjPara));
        }

        /// <summary>
        /// 添加标签
        /// </summary>
        public string MemberTagAdd(string companyCode, JObject jobjPara)
        {
            string tagName = jobjPara.GetValueExt("TagName", "", true, true, "标签名称不能为空");
            if (Db.Scalar<int>("SELECT COUNT(*) FROM Tag WHERE CompanyCode=@companyCode AND TagName=@tagName", new { companyCode, tagName }) > 0)
                return Result.Fail("标签名称已存在");
            return Result.Ok(Db.Insert("INSERT INTO Tag(CompanyCode,TagName) VALUES(@companyCode,@tagName)", new { companyCode, tagName }));
        }

        /// <summary>
        /// 修改标签
        /// </summary>
        public string MemberTagUpdate(string companyCode, JObject jobjPara)
        {
            int rows = Db.Execute("UPDATE Tag SET TagName=@tagName WHERE Id=@id AND CompanyCode=@companyCode",
                new { companyCode, id = jobjPara.GetValueExt("Id", 0, true), tagName = jobjPara.GetValueExt("TagName", "", true, true, "标签名称不能为空") });
            return rows == 0 ? Result.Fail("标签不存在") : Result.Ok();
        }

        /// <summary>
        /// 删除标签及其会员关联（范围取请求token的用户）
        /// </summary>
        public string MemberTagDelete(JObject jobjPara)
        {
            // The company code comes from the token's user, so only that company's tags can be
            // deleted.
            var p = new { id = jobjPara.GetValueExt("Id", 0, true), cc = TokenManage.GetUser(jobjPara.GetValueExt("token")).CompanyCode };
            // The tag and its member links are removed in one transaction. If no tag row was
            // deleted, the links are left alone and the failure is returned; otherwise the number
            // of links removed is returned.
            return Db.Tran((conn, tran) => conn.Execute("DELETE FROM Tag WHERE Id=@id AND CompanyCode=@cc", p, tran) == 0 ? Result.Fail("标签不存在")
                : Result.Ok(conn.Execute("DELETE FROM MemberTag WHERE TagId=@id", p, tran)));
        }

        /// <summary>
        /// 带某标签的会员（分页）
        /// </summary>
        public string MemberTagUsers(UserInfo u, JObject jobjPara)
        {
            return Result.Ok(Db.Page("m.Id, m.CardNo, m.Name, m.Phone, m.Sex", "FROM MemberTag mt JOIN Member m ON m.Id=mt.MemberId WHERE mt.TagId=@tagId AND " + Scope, "m.Id DESC",
                new { tagId = jobjPara.GetValueExt("TagId", 0, true), cc = u.CompanyCode, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) }, jobjPara));
        }

        /// <summary>
        /// 给多个会员加上标签（已有的不重复）
        /// </summary>
        public string MemberSetTags(UserInfo u, JObject jobjPara)
        {
            // Joining on company code keeps each pair inside one company, and Scope limits the
            // members to the caller's branch. INSERT IGNORE skips rows that would break a unique
            // key, and the result is the number of rows inserted.
            return Result.Ok(Db.Execute("INSERT IGNORE INTO MemberTag(MemberId,TagId) SELECT m.Id, t.Id FROM Member m JOIN Tag t ON t.CompanyCode=m.CompanyCode WHERE m.Id IN @memberIds AND t.Id IN @tagIds AND " + Scope,
                new { memberIds = jobjPara.GetValueExt<int[]>("MemberIds", null, true), tagIds = jobjPara.GetValueExt<int[]>("TagIds", null, true), cc = u.CompanyCode, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) }));
        }

        /// <summary>
        /// 会员的标签改为TagIds
        /// </summary>
        public string MemberSetTagsById(UserInfo u, JObject jobjPara)
        {
            int id = jobjPara.GetValueExt("MemberId", 0, true);
            // A missing or empty list clears all the member's tags.
            int[] tagIds = jobjPara.GetValueExt("TagIds", new int[0], false);
            if (FindMember(u, id) == null) return Result.Fail("会员不存在");
            // Delete then insert in one transaction replaces the whole set. Tag Ids from other
            // companies are dropped by the CompanyCode filter.
            Db.Tran((conn, tran) => conn.Execute("DELETE FROM MemberTag WHERE MemberId=@id", new { id }, tran) + (tagIds.Length == 0 ? 0
                : conn.Execute("INSERT INTO MemberTag(MemberId,TagId) SELECT @id, Id FROM Tag WHERE CompanyCode=@cc AND Id IN @tagIds", new { id, tagIds, cc = u.CompanyCode }, tran)));
            return Result.Ok();
        }

        /// <summary>
        /// 导入会员：FilePath为UploadExcel返回的/excel/路径（xls或xlsx），第一行表头 姓名、手机、性别（男/女或1/2）、生日，与导出相同；已是会员的手机号跳过并计数
        /// </summary>
        public string MemberImport(UserInfo u, JObject jobjPara)
        {
            // Path.GetFileName keeps only the file name, so the file is always looked up in the
            // application's excel folder.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "excel", Path.GetFileName(jobjPara.GetValueExt("FilePath", "", true, true, "文件路径不能为空")));
            if (!File.Exists(file)) return Result.Fail("文件不存在");
            ISheet sheet;
            using (var fs = File.OpenRead(file))
                sheet = (file.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ? (IWorkbook)new HSSFWorkbook(fs) : new XSSFWorkbook(fs)).GetSheetAt(0);
            IRow head = sheet.GetRow(0);
            // Each header is mapped to its column index by trimmed text, with -1 when it is
            // absent, so column order in the file does not matter. E.g. headers 手机, 姓名 give cols
            // [1, 0, -1, -1].
            int[] cols = new[] { "姓名", "手机", "性别", "生日" }.Select(h => head?.Cells.FirstOrDefault(c => c.ToString().Trim() == h)?.ColumnIndex ?? -1).ToArray();
            int added = 0, skipped = 0, sex;
            // Row 0 is the header. LastRowNum is zero-based and inclusive.
            for (int r = 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                string phone = Cell(row, cols[1]), sexText = Cell(row, cols[2]);
                // Rows with no phone, including blank or missing rows, are skipped without being
                // counted.
                if (phone == "") continue;
                // Phones already held by a member are counted as skipped. A phone repeated within
                // the file is caught too, because earlier rows are already inserted.
                if (PhoneTaken(u.CompanyCode, phone)) { skipped++; continue; }
                DateTime birthday;
                // Sex maps 男 to 1 and 女 to 2, takes any other integer as written, and uses 0
                // otherwise. A birthday that cannot be parsed becomes null, and the level is
                // always 0.
                AddMember(u, Cell(row, cols[0]), phone, sexText == "男" ? 1 : sexText == "女" ? 2 : int.TryParse(sexText, out sex) ? sex : 0,
                    DateTime.TryParse(Cell(row, cols[3]), out birthday) ? birthday : (DateTime?)null, 0);
                added++;
            }
            return Result.Ok(new { Added = added, Skipped = skipped });
        }

        private static string Cell(IRow row, int i)
        {
            // A missing row or a missing column (-1) gives an empty string.
            ICell c = row == null || i < 0 ? null : row.GetCell(i);
            // Date-formatted numeric cells are written as yyyy-MM-dd so DateTime.TryParse can read
            // them. Other cells use their trimmed text.
            return c == null ? "" : c.CellType == CellType.Numeric && DateUtil.IsCellDateFormatted(c) ? c.DateCellValue.ToString("yyyy-MM-dd") : c.ToString().Trim();
        }

        /// <summary>
        /// 按会员列表的条件导出xlsx（表头与导入相同）
        /// </summary>
        public string MemberExport(string companyCode, JObject jobjPara)
        {
            object param;
            // Uses the list filters without paging, sorted by Id. SexText maps 1 and 2 back to the
            // words the import accepts.
            var rows = Db.Query("SELECT m.*, CASE m.Sex WHEN 1 THEN '男' WHEN 2 THEN '女' ELSE '' END AS SexText, l.LevelName, s.NickName AS SalerName "
                + ListFrom(companyCode, jobjPara, out param) + " ORDER BY m.Id", param);
            // Each pair is a column name followed by its header. The first four headers match the
            // ones the import looks for.
            return Result.Ok(FileHelper.Export("会员", rows, new[] { "Name", "姓名" }, new[] { "Phone", "手机" }, new[] { "SexText", "性别" }, new[] { "Birthday", "生日" },
                new[] { "CardNo", "卡号" }, new[] { "LevelName", "等级" }, new[] { "Points", "积分" }, new[] { "SalerName", "业务员" }, new[] { "DateAdded", "注册时间" }));
        }

        /// <summary>
        /// 本企业员工（按分支机构范围）
        /// </summary>
        public string GetSalerList(UserInfo u)
        {
            // @branch 0 lists every staff user in the company.
            return Result.Ok(Db.Query("SELECT Id, UserName, NickName, Phone, BranchId FROM SysUser WHERE CompanyCode=@cc AND (@branch=0 OR BranchId=@branch) ORDER BY Id", new { cc = u.CompanyCode, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) }));
        }

        /// <summary>
        /// 设置会员的跟踪客服
        /// </summary>
        public string MemberSetKF(UserInfo u, JObject jobjPara)
        {
            int kfId = jobjPara.GetValueExt("KFId", 0, true);
            // The KF must belong to the caller's company. The result is the number of members
            // updated, counting only those in scope.
            if (Db.Scalar<int>("SELECT COUNT(*) FROM SysUser WHERE Id=@kfId AND CompanyCode=@cc", new { kfId, cc = u.CompanyCode }) == 0) return Result.Fail("客服不是本企业员工");
            return Result.Ok(Db.Execute("UPDATE Member m SET m.KFId=@kfId WHERE m.Id IN @memberIds AND " + Scope,
                new { kfId, memberIds = jobjPara.GetValueExt<int[]>("MemberIds", null, true), cc = u.CompanyCode, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) }));
        }

        /// <summary>
        /// 礼品列表（分页）
        /// </summary>
        public string PresentList(string companyCode, JObject jobjPara)
        {
            return Result.Ok(Db.Page("*", "FROM Present WHERE CompanyCode=@companyCode", "Id DESC", new { companyCode }, jobjPara));
        }

        /// <summary>
        /// 积分兑换礼品：扣积分、扣库存、生成兑换单并推送ERP（推送失败兑换仍有效），返回剩余积分
        /// </summary>
        public string MemberPointExchange(UserInfo u, JObject jobjPara)
        {
            int memberId = jobjPara.GetValueExt("MemberId", 0, true), presentId = jobjPara.GetValueExt("PresentId", 0, true), quantity = jobjPara.GetValueExt("Quantity", 1, false);
            // orderId and balance are set inside the transaction lambda and read after it returns.
            int orderId = 0, balance = 0, branch = BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u);
            string cc = u.CompanyCode;
            string error = Db.Tran((conn, tran) =>
            {
                // FOR UPDATE locks the member and gift rows until the transaction ends, so
                // concurrent redemptions wait and then see the reduced balance and stock.
                var member = conn.QueryFirstOrDefault("SELECT m.Points FROM Member m WHERE m.Id=@memberId AND " + Scope + " FOR UPDATE", new { memberId, cc, branch }, tran);
                var present = conn.QueryFirstOrDefault("SELECT * FROM Present WHERE Id=@presentId AND CompanyCode=@cc FOR UPDATE", new { presentId, cc }, tran);
                // A non-null string returned from the lambda becomes the error message, and null
                // means success.
                if (member == null || present == null) return "会员或礼品不存在";
                // The points needed are the gift's points times the quantity, e.g. 200 × 3 = 600.
                int points = (int)present.Points * quantity;
                if ((int)member.Points < points) return "积分不足";
                if ((int)present.Stock < quantity) return "库存不足";
                // An amount of 0 leaves TotalAmount and the level unchanged. The history remark
                // names the gift and the quantity.
                balance = AddPoints(conn, tran, cc, memberId, -points, 0, "兑换" + (string)present.PresentName + "×" + quantity);
                conn.Execute("UPDATE Present SET Stock=Stock-@quantity WHERE Id=@presentId", new { quantity, presentId }, tran);
                // The insert and LAST_INSERT_ID run in one command on the same connection, which
                // returns the new order's Id.
                orderId = conn.ExecuteScalar<int>("INSERT INTO PresentOrder(CompanyCode,MemberId,PresentId,Quantity,Points,OrderCode,UserId) VALUES(@cc,@memberId,@presentId,@quantity,@points,@orderCode,@userId);SELECT LAST_INSERT_ID();",
                    new { cc, memberId, presentId, quantity, points, orderCode = FileHelper.NewCode("PO"), userId = u.Id }, tran);
                return null;
            });
            if (error != null) return Result.Fail(error);
            // The ERP push happens only after the transaction returns without an error, and the
            // remaining balance is returned regardless of the push.
            SyncFrom.PushErpOrder(orderId);
            return Result.Ok(balance);
        }
    }
}
