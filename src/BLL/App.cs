using System;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class App
    {
        public string GetIMToken(UserInfo u)
        {
            throw new NotImplementedException();
        }

        public string GetWxUserInfo(string userId)
        {
            throw new NotImplementedException();
        }

        public string MemberDataKanban(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberOverview(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MemberSearch(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }
    }
}
