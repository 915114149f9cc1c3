using System;
using System.ComponentModel;

namespace CydeDex.utility
{
    /// <summary>
    /// 接口返回状态
    /// </summary>
    public enum StatusEnum
    {
        [Description("系统维护中，请稍后再试")]
        systemMaintenance = -1,
        [Description("操作失败")]
        Failed = 0,
        [Description("操作成功")]
        Success = 1,
        [Description("token无效，请重新登录")]
        TokenInvalid = 100,
        [Description("缺少token")]
        needToken = 101,
        [Description("用户登录已失效")]
        error_user_login_valid = 102,
        [Description("登录信息错误")]
        登录信息错误 = 103,
        [Description("参数不合法")]
        parameterIllegal = 104
    }

    public static class EnumExtension
    {
        /// <summary>
        /// 取枚举的Description文字
        /// </summary>
        public static string GetEnumText(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attr = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attr == null ? value.ToString() : attr.Description;
        }
    }
}
