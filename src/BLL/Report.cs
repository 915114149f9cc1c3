using System;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class Report
    {
        public string ReportForMemberData(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string ReportForMemberExprot(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }
    }
}
