/*
 * Plain data classes for backend users, members, instant-message callbacks and API logs, plus a
 * lookup of a backend user by login token. MemberInfo is the shape serialized into Redis sessions,
 * and UserInfo supplies the company, branch and token used for scoping and WeChat calls.
 */
using System;
using CydeDex.utility;

namespace CydeDex.Model
{
    /// <summary>
    /// 后台用户（SysUser）
    /// </summary>
    public class UserInfo
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string UserName { get; set; }
        public string NickName { get; set; }
        public string Phone { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// IsBranch and BranchId are stored as read from SysUser; the scoping code receives
        /// BranchId from this class.
        /// </summary>
        public int IsBranch { get; set; }
        public int BranchId { get; set; }
        /// <summary>
        /// 数据权限 0全部 1分支机构 2个人
        /// </summary>
        public int DataRight { get; set; }
    }

    /// <summary>
    /// 会员（Member）
    /// </summary>
    public class MemberInfo
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string CardNo { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Report treats Sex 1 and 2 as the two named values and anything else as unknown.
        /// </summary>
        public int Sex { get; set; }
        public DateTime? Birthday { get; set; }
        public string OpenId { get; set; }
        public string HeadImg { get; set; }
        public int LevelId { get; set; }
        /// <summary>
        /// CrowdWhere filters members by a range on Points.
        /// </summary>
        public int Points { get; set; }
        public decimal TotalAmount { get; set; }
        public int SalerId { get; set; }
        public int KFId { get; set; }
        public int BranchId { get; set; }
        public string Info { get; set; }
        public DateTime DateAdded { get; set; }
    }

    /// <summary>
    /// 融云消息回调
    /// </summary>
    public class ImMsgRecordInfo
    {
        public string fromUserId { get; set; }
        public string toUserId { get; set; }
        public string objectName { get; set; }
        public string content { get; set; }
        /// <summary>
        /// The fields keep the lower-case names of the callback payload so they can bind to it by
        /// name.
        /// </summary>
        public long msgTimestamp { get; set; }
    }

    /// <summary>
    /// 接口调用日志
    /// </summary>
    public class SysLogInfo
    {
        public DateTime DateAdded { get; set; }
        public string IP { get; set; }
        public string Para { get; set; }
        public string ApiUrl { get; set; }
        public string Result { get; set; }
        public int Type { get; set; }
        public string Token { get; set; }
    }

    public static class TokenManage
    {
        /// <summary>
        /// 根据token取后台用户，空或无效时返回null
        /// </summary>
        public static UserInfo GetUser(string token)
        {
            // An empty token returns null without querying the database.
            if (string.IsNullOrEmpty(token)) return null;
            return Db.First<UserInfo>("SELECT * FROM SysUser WHERE Token=@token", new { token });
        }
    }
}
