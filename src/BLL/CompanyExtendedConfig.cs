/*
 * Decides whether a branch user sees only their own branch's data. BranchScope returns that
 * branch's Id only when both the user's IsBranch flag and the company's AccessControl flag equal
 * 1. Otherwise it returns 0, which callers treat as no branch filter.
 */
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    /// <summary>
    /// 企业扩展配置
    /// </summary>
    public class CompanyExtendedConfig
    {
        /// <summary>
        /// 是否按分支机构控制数据权限（1是）
        /// </summary>
        public int AccessControl(string companyCode)
        {
            return Db.Scalar<int>("SELECT AccessControl FROM Company WHERE CompanyCode=@companyCode", new { companyCode });
        }

        /// <summary>
        /// 数据范围：企业按分支机构控制时，分支机构用户只看本机构的Id，否则0（全部）
        /// </summary>
        public int BranchScope(UserInfo u)
        {
            return u.IsBranch == 1 && AccessControl(u.CompanyCode) == 1 ? u.BranchId : 0;
        }
    }
}
