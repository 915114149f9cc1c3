/*
 * Produces member overview figures, meaning counts of members per level and per sex. They come out
 * either as chart data split into Level and Sex lists or as an exported sheet, both built from the
 * single query in Rows.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class Report
    {
        private static List<dynamic> Rows(UserInfo u)
        {
            string where = " WHERE m.CompanyCode=@cc" + ImMsgRecord.Scope(u, "m.BranchId", "m.SalerId");
            // Level rows are tagged G = 1 and sex rows G = 2, then sorted by G and K, so all level
            // groups precede sex groups. A level with no matching MemberLevel row gets the
            // fallback name. Sex 1 and 2 are named, and any other value is counted as unknown.
            return Db.Query(@"SELECT * FROM (SELECT 1 AS G, '等级' AS Type, m.LevelId AS K, IFNULL(MAX(l.LevelName),'无等级') AS Name, COUNT(*) AS Value
                FROM Member m LEFT JOIN MemberLevel l ON l.Id=m.LevelId" + where + @" GROUP BY m.LevelId
                UNION ALL SELECT 2, '性别', m.Sex, CASE m.Sex WHEN 1 THEN '男' WHEN 2 THEN '女' ELSE '未知' END, COUNT(*) FROM Member m" + where + @" GROUP BY m.Sex) t ORDER BY G, K",
                new { cc = u.CompanyCode, u.BranchId, UserId = u.Id });
        }

        /// <summary>
        /// 会员概览饼图：按等级、按性别的会员数
        /// </summary>
        public string ReportForMemberData(UserInfo u, JObject jobjPara)
        {
            var rows = Rows(u);
            // Rows are split only by their G tag, so each list keeps the K order from the query.
            return Result.Ok(new { Level = rows.Where(r => r.G == 1), Sex = rows.Where(r => r.G == 2) });
        }

        /// <summary>
        /// 会员概览导出xlsx
        /// </summary>
        public string ReportForMemberExprot(UserInfo u, JObject jobjPara)
        {
            return Result.Ok(FileHelper.Export("会员概览", Rows(u), new[] { "Type", "类别" }, new[] { "Name", "名称" }, new[] { "Value", "人数" }));
        }
    }
}
