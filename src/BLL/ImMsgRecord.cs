/*
 * Stores IM messages between members and staff and reports on them per staff user. The Stats
 * template counts, for each staff user, the members assigned to them and the message records
 * bearing their id; its {0}, {1} and {2} slots take extra member, message and user conditions.
 * Scope turns a user's data-right level into a SQL condition, and App appends it as well.
 * ImMsgRecordInsert is the callback entry point: it works out the member, the staff user and the
 * company from the "M"/"U" ids before saving a message.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class ImMsgRecord
    {
        /// <summary>
        /// Wrapping the query in SELECT * FROM (...) t lets callers append WHERE and ORDER BY on
        /// the computed MemberCount and MsgCount aliases.
        /// </summary>
        private const string Stats = @"SELECT * FROM (SELECT u.Id, u.UserName, IFNULL(NULLIF(u.NickName,''),u.UserName) AS Name, u.BranchId,
            (SELECT COUNT(*) FROM Member m WHERE m.SalerId=u.Id AND m.CompanyCode=u.CompanyCode{0}) AS MemberCount,
            (SELECT COUNT(*) FROM ImMsgRecord r WHERE r.SalerId=u.Id AND r.CompanyCode=u.CompanyCode{1}) AS MsgCount
            FROM SysUser u WHERE u.CompanyCode=@cc{2}) t";

        /// <summary>
        /// 数据权限限定（0全部 1分支机构 2个人；分支账号且企业按分支控制时限定分支），参数@BranchId、@UserId
        /// </summary>
        internal static string Scope(UserInfo u, string branchCol, string userCol)
        {
            // Personal scope takes precedence over branch scope. For example, DataRight 0 with a
            // branch user in a company whose AccessControl is 1 still yields the branch condition.
            // The text starts with " AND " so it can follow an existing condition, an empty string
            // means no restriction, and callers must bind @BranchId and @UserId.
            if (u.DataRight == 2) return " AND " + userCol + "=@UserId";
            if (u.DataRight == 1 || BLLFactory<CompanyExtendedConfig>.Instance.BranchScope(u) > 0)
                return " AND " + branchCol + "=@BranchId";
            return "";
        }

        /// <summary>
        /// 会员聊天记录（分页）
        /// </summary>
        public string GetChatRecord(string companyCode, JObject jobjPara)
        {
            int memberId = jobjPara.GetValueExt("MemberId", 0, true);
            // Newest first, with Id breaking ties between messages that share a timestamp.
            return Result.Ok(Db.Page("r.*, u.NickName AS SalerName", "FROM ImMsgRecord r LEFT JOIN SysUser u ON u.Id=r.SalerId WHERE r.CompanyCode=@companyCode AND r.MemberId=@memberId",
                "r.MsgTime DESC, r.Id DESC", new { companyCode, memberId }, jobjPara));
        }

        /// <summary>
        /// 销售名下会员及其最后一条消息（分页）
        /// </summary>
        public string GetMembersBySalerId(string companyCode, JObject jobjPara)
        {
            int salerId = jobjPara.GetValueExt("SalerId", 0, true);
            // The correlated subquery joins only each member's latest message. Members with no
            // messages still appear, with null message columns, and MySQL sorts those nulls last
            // under DESC.
            return Result.Ok(Db.Page("m.Id, m.CardNo, m.Name, m.NickName, m.Phone, m.HeadImg, r.ObjectName, r.Content, r.MsgTime",
                "FROM Member m LEFT JOIN ImMsgRecord r ON r.Id=(SELECT Id FROM ImMsgRecord WHERE MemberId=m.Id ORDER BY MsgTime DESC, Id DESC LIMIT 1) WHERE m.CompanyCode=@companyCode AND m.SalerId=@salerId",
                "r.MsgTime DESC, m.Id DESC", new { companyCode, salerId }, jobjPara));
        }

        /// <summary>
        /// 各销售的会员数、时间段内的消息数
        /// </summary>
        public string GetSalers(string companyCode, JObject jobjPara)
        {
            // Each bound is optional: a null @start or @end turns that side off. The end bound is
            // exclusive at midnight after EndDate, so the whole end day counts.
            string range = " AND (@start IS NULL OR {0}>=@start) AND (@end IS NULL OR {0}<@end + INTERVAL 1 DAY)";
            // The date range filters member registration and message time separately. The user
            // slot gets no condition, so every staff user in the company is listed.
            return Result.Ok(Db.Query(string.Format(Stats, string.Format(range, "m.DateAdded"), string.Format(range, "r.MsgTime"), "") + " ORDER BY Id",
                new { cc = companyCode, start = jobjPara.GetValueExt<DateTime?>("StartDate", null, false), end = jobjPara.GetValueExt<DateTime?>("EndDate", null, false) }));
        }

        /// <summary>
        /// 数据权限内各销售的会员数和最近会话，无会员且无消息的销售不列出
        /// </summary>
        public string GetSalersMemberCount(UserInfo u, JObject jobjPara)
        {
            var param = new { cc = u.CompanyCode, u.BranchId, UserId = u.Id };
            // Filtering on MemberCount and MsgCount works because Stats is a derived table. The
            // user condition comes from the caller's scope.
            var list = (JArray)Db.ToJson(Db.Query(string.Format(Stats, "", "", Scope(u, "u.BranchId", "u.Id")) + " WHERE MemberCount>0 OR MsgCount>0 ORDER BY Id", param));
            // The highest Id for each saler and member pair is taken as that conversation's latest
            // message, across the whole company. The rows are then split per saler in memory.
            var chats = Db.Query(@"SELECT r.SalerId, r.MemberId, m.Name, m.NickName, m.HeadImg, r.ObjectName, r.Content, r.MsgTime FROM ImMsgRecord r
                JOIN Member m ON m.Id=r.MemberId WHERE r.Id IN (SELECT MAX(Id) FROM ImMsgRecord WHERE CompanyCode=@cc GROUP BY SalerId, MemberId) ORDER BY r.MsgTime DESC", param);
            foreach (JObject saler in list)
                saler["Chats"] = Db.ToJson(chats.Where(c => c.SalerId == (int)saler["Id"]).Take(10));
            return Result.Ok(list);
        }

        /// <summary>
        /// H5会员最近的消息
        /// </summary>
        public string ImMsgRecord4H5(MemberInfo member)
        {
            return Result.Ok(Db.Query("SELECT * FROM ImMsgRecord WHERE CompanyCode=@CompanyCode AND MemberId=@Id ORDER BY MsgTime DESC, Id DESC LIMIT 20",
                new { member.CompanyCode, member.Id }));
        }

        /// <summary>
        /// 融云消息回调：按M/U id找会员和员工，保存消息
        /// </summary>
        public string ImMsgRecordInsert(ImMsgRecordInfo msg)
        {
            string[] ids = { msg.fromUserId ?? "", msg.toUserId ?? "" };
            // For each prefix, the first of the from and to ids starting with it is taken and the
            // rest is parsed. A missing or non-numeric id gives 0, e.g. from M15 to U3 gives
            // member 15 and saler 3.
            Func<string, int> idOf = prefix => ids.Where(i => i.StartsWith(prefix)).Select(i => int.TryParse(i.Substring(1), out int n) ? n : 0).FirstOrDefault();
            int memberId = idOf("M"), salerId = idOf("U");
            // The company comes from the member row, or from the staff user when no member
            // matches.
            string companyCode = Db.Scalar<string>("SELECT CompanyCode FROM Member WHERE Id=@memberId", new { memberId })
                ?? Db.Scalar<string>("SELECT CompanyCode FROM SysUser WHERE Id=@salerId", new { salerId });
            int id = Db.Insert(@"INSERT INTO ImMsgRecord(CompanyCode,MemberId,SalerId,FromUserId,ToUserId,ObjectName,Content,MsgTime)
                VALUES(@companyCode,@memberId,@salerId,@fromUserId,@toUserId,@objectName,@content,@msgTime)",
                new { companyCode, memberId, salerId, msg.fromUserId, msg.toUserId, msg.objectName, msg.content, msgTime = DateTimeOffset.FromUnixTimeMilliseconds(msg.msgTimestamp).LocalDateTime });
            return Result.Ok(id);
        }
    }
}
