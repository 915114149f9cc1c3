/*
 * Serves the staff-side app: IM credentials for an employee, member lookup by IM id or OpenId, a
 * daily member dashboard, a member overview and member search. Staff IM ids are "U" plus the user
 * id and member IM ids are "M" plus the member id, which is how ImMsgRecord tells the two sides
 * apart. The statistics and search queries filter by company and then append ImMsgRecord.Scope.
 * That text refers to @BranchId and @UserId, so each such call passes BranchId and UserId along
 * with cc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.Sync;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class App
    {
        /// <summary>
        /// 当前员工的融云token（IM id为"U"+Id）
        /// </summary>
        public string GetIMToken(UserInfo u)
        {
            string userId = "U" + u.Id;
            // The display name falls back to UserName when NickName is null or empty, and an empty
            // string is passed as the avatar.
            return Result.Ok(new { UserId = userId, Token = SyncFrom.GetImToken(userId, string.IsNullOrEmpty(u.NickName) ? u.UserName : u.NickName, "") });
        }

        /// <summary>
        /// 按IM id或OpenId取会员身份
        /// </summary>
        public string GetWxUserInfo(string userId)
        {
            // CONCAT('M',m.Id) lets the same parameter match a member IM id such as M42, while the
            // OR branch matches the member's OpenId column. The first row found is returned.
            var member = Db.First(@"SELECT m.Id, m.Name, m.NickName, m.HeadImg, m.Phone, m.LevelId, l.LevelName, m.Points FROM Member m
                LEFT JOIN MemberLevel l ON l.Id=m.LevelId WHERE CONCAT('M',m.Id)=@userId OR m.OpenId=@userId LIMIT 1", new { userId });
            return member == null ? Result.Fail("会员不存在") : Result.Ok(member);
        }

        /// <summary>
        /// 会员数据看板：每天的新会员、订单数、金额、发放和使用的积分
        /// </summary>
        public string MemberDataKanban(UserInfo u, JObject jobjPara)
        {
            // Both bounds are cut to midnight. With neither date given, end is today and start is
            // today minus 6, which is seven days inclusive.
            DateTime end = jobjPara.GetValueExt<DateTime?>("EndDate", null, false)?.Date ?? DateTime.Today;
            DateTime start = jobjPara.GetValueExt<DateTime?>("StartDate", null, false)?.Date ?? end.AddDays(-6);
            // {0} is filled in for each UNION branch with that table's timestamp column. The upper
            // bound is midnight after end, exclusive, so the whole end day counts.
            string where = "m.CompanyCode=@cc" + ImMsgRecord.Scope(u, "m.BranchId", "m.SalerId") + " AND {0}>=@start AND {0}<@end + INTERVAL 1 DAY";
            // Each UNION branch emits one row per event, with a 1 or the order amount in its own
            // column and zeros elsewhere, so grouping by day yields all five metrics in one pass.
            // For points, GREATEST splits the sign: a change of +30 adds 30 to PointsGiven, and a
            // change of -20 adds 20 to PointsUsed.
            var rows = Db.Query(@"SELECT D, CAST(SUM(N) AS SIGNED) AS NewMembers, CAST(SUM(O) AS SIGNED) AS Orders, SUM(A) AS Amount,
                CAST(SUM(G) AS SIGNED) AS PointsGiven, CAST(SUM(P) AS SIGNED) AS PointsUsed FROM (
                SELECT DATE(m.DateAdded) AS D, 1 AS N, 0 AS O, 0 AS A, 0 AS G, 0 AS P FROM Member m WHERE " + string.Format(where, "m.DateAdded") + @"
                UNION ALL SELECT DATE(o.DateAdded), 0, 1, o.Amount, 0, 0 FROM MemberOrder o JOIN Member m ON m.Id=o.MemberId WHERE " + string.Format(where, "o.DateAdded") + @"
                UNION ALL SELECT DATE(h.DateAdded), 0, 0, 0, GREATEST(h.Points,0), GREATEST(-h.Points,0) FROM PointsHistory h JOIN Member m ON m.Id=h.MemberId WHERE " + string.Format(where, "h.DateAdded") + @"
                ) t GROUP BY D", new { cc = u.CompanyCode, u.BranchId, UserId = u.Id, start, end })
                .ToDictionary(r => (DateTime)r.D, r => (IDictionary<string, object>)r);
            var list = new JArray();
            // Days without activity still get an entry filled with zeros, so the array has one
            // object per day from start to end inclusive. If StartDate is after EndDate, the array
            // is empty.
            for (var d = start; d <= end; d = d.AddDays(1))
            {
                var day = new JObject { ["Date"] = d.ToString("yyyy-MM-dd") };
                foreach (var key in new[] { "NewMembers", "Orders", "Amount", "PointsGiven", "PointsUsed" })
                    day[key] = rows.ContainsKey(d) ? JToken.FromObject(rows[d][key]) : 0;
                list.Add(day);
            }
            return Result.Ok(list);
        }

        /// <summary>
        /// 首页会员概览：总数、今日/本周/本月新增、本月消费人数
        /// </summary>
        public string MemberOverview(UserInfo u, JObject jobjPara)
        {
            // The week starts on Monday because WEEKDAY returns 0 for Monday, so subtracting it
            // from today gives this week's Monday. Subtracting DAY()-1 gives the first of the
            // month. MonthBuyers counts members in scope with at least one order since that first
            // day.
            return Result.Ok(Db.First(@"SELECT COUNT(*) AS Total, COUNT(IF(m.DateAdded>=CURDATE(),1,NULL)) AS TodayNew,
                COUNT(IF(m.DateAdded>=CURDATE() - INTERVAL WEEKDAY(CURDATE()) DAY,1,NULL)) AS WeekNew,
                COUNT(IF(m.DateAdded>=CURDATE() - INTERVAL DAY(CURDATE())-1 DAY,1,NULL)) AS MonthNew,
                COUNT(IF(EXISTS(SELECT 1 FROM MemberOrder o WHERE o.MemberId=m.Id AND o.DateAdded>=CURDATE() - INTERVAL DAY(CURDATE())-1 DAY),1,NULL)) AS MonthBuyers
                FROM Member m WHERE m.CompanyCode=@cc" + ImMsgRecord.Scope(u, "m.BranchId", "m.SalerId"), new { cc = u.CompanyCode, u.BranchId, UserId = u.Id }));
        }

        /// <summary>
        /// 按姓名、昵称、手机、卡号搜索会员（分页）
        /// </summary>
        public string MemberSearch(UserInfo u, JObject jobjPara)
        {
            // The keyword is required and wrapped in % for a contains match on name, nickname,
            // phone or card number. The results are newest first.
            string keyword = "%" + jobjPara.GetValueExt("Keyword", "", true, true, "请输入搜索关键字") + "%";
            return Result.Ok(Db.Page("m.Id, CONCAT('M',m.Id) AS ImId, m.CardNo, m.Name, m.NickName, m.Phone, m.HeadImg, l.LevelName, m.Points, m.SalerId",
                "FROM Member m LEFT JOIN MemberLevel l ON l.Id=m.LevelId WHERE m.CompanyCode=@cc" + ImMsgRecord.Scope(u, "m.BranchId", "m.SalerId")
                + " AND (m.Name LIKE @keyword OR m.NickName LIKE @keyword OR m.Phone LIKE @keyword OR m.CardNo LIKE @keyword)",
                "m.Id DESC", new { cc = u.CompanyCode, u.BranchId, UserId = u.Id, keyword }, jobjPara));
        }
    }
}
