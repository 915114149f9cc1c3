using System;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.Sync
{
    public static class SyncTo
    {
        public static string BindMemberFans(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public static string MemberInfoFromPSI(JObject jobjPara, int type)
        {
            throw new NotImplementedException();
        }

        public static string MemberOrderFromPSI(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public static string MemberOrderReturnFromPSI(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public static string PSIGetAppIndexData(UserInfo u)
        {
            throw new NotImplementedException();
        }

        public static string PSIGetMemberDiscountByCardNo(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public static string PSIGetMemberInfo(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public static string PSIGetMemberVouchersByCardNo(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public static void PaySuccess4RightsBag(string orderCode)
        {
            throw new NotImplementedException();
        }

        public static string WechatPayNotify(JObject jobjPara)
        {
            throw new NotImplementedException();
        }
    }
}
