using System;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class ImMsgRecord
    {
        public string GetChatRecord(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetMembersBySalerId(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetSalers(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetSalersMemberCount(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string ImMsgRecord4H5(MemberInfo member)
        {
            throw new NotImplementedException();
        }

        public string ImMsgRecordInsert(ImMsgRecordInfo msg)
        {
            throw new NotImplementedException();
        }
    }
}
