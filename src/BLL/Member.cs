using System;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class Member
    {
        public string AllRootCates(string companyCode)
        {
            throw new NotImplementedException();
        }

        public string GetSalerList(UserInfo u)
        {
            throw new NotImplementedException();
        }

        public string MemberAdd(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberAllTags(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberCenterSet(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberCenterUpdate(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberCenterView(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberExport(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberImport(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberIndexChartData(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberIndexData(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberInfo(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberInfo_ChatHistory(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberInfo_ConsumeHistory(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberInfo_PointsDetail(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberInfo_UpdateHistory(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 添加会员等级
        /// </summary>
        public string MemberLevelAdd(string companyCode, JObject jobjPara)
        {
            string levelName = jobjPara.GetValueExt("LevelName", "", true, true, "等级名称不能为空");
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
            if (Db.Scalar<int>("SELECT COUNT(*) FROM MemberLevel WHERE CompanyCode=@companyCode AND LevelName=@levelName AND Id<>@id", new { companyCode, levelName, id }) > 0)
                return Result.Fail("等级名称已存在");
            int rows = Db.Execute("UPDATE MemberLevel SET LevelName=@levelName,MinAmount=@minAmount,Discount=@discount WHERE Id=@id AND CompanyCode=@companyCode",
                new { companyCode, id, levelName, minAmount = jobjPara.GetValueExt("MinAmount", 0m, false), discount = jobjPara.GetValueExt("Discount", 10m, false) });
            return rows == 0 ? Result.Fail("会员等级不存在") : Result.Ok();
        }

        public string MemberList(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberPointExchange(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberPointRuleDelete(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberPointRuleInsert(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberPointRuleUpdate(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberSetKF(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberSetTags(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberSetTagsById(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberTagAdd(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberTagDelete(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberTagList(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberTagUpdate(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberTagUsers(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberUpdate(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string PresentList(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }
    }
}
