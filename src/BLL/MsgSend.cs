using System;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class MsgSend
    {
        public string AddMpCard(string token, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string AddMpImage(string token, string filePath, string url)
        {
            throw new NotImplementedException();
        }

        public string AddMpMaterial(string token, string filePath, string url)
        {
            throw new NotImplementedException();
        }

        public JObject AddMpNews(string token, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string ArticleMaterialAdd(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberSearch(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberSearchResult(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MsgSendHistory(string companyCode, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string SearchCondition(UserInfo u)
        {
            throw new NotImplementedException();
        }

        public string SendMsgByOpenIds(string companyCode, string token, JObject jobjPara)
        {
            throw new NotImplementedException();
        }
    }
}
