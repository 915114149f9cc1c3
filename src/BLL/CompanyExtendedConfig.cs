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
    }
}
