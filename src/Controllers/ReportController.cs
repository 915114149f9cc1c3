/*
 * Serves the member overview chart data and its export to callers authenticated by token. Both
 * actions resolve UserInfo from the token field of the body and reply with the 登录信息错误 status when
 * the token is unknown. Otherwise they pass the user and the whole body to a new BLL.Report and
 * return the JSON string it produces.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using CydeDex.Model;
using CydeDex.utility;
using Newtonsoft.Json.Linq;

namespace CydeDex.WebAPI.Controllers
{
    public class ReportController : ApiController
    {

        /// <summary>
        ///  会员概览饼图
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage ReportForMemberData([FromBody] JObject jobjPara)
        {

            UserInfo userInfo = TokenManage.GetUser(jobjPara.GetValueExt<string>("token", "", false, ""));
            if ( userInfo == null )
            {
                return utility.Commons.ShowMessage(utility.StatusEnum.登录信息错误, utility.StatusEnum.登录信息错误.GetEnumText()).toJson();
            }
            BLL.Report report = new BLL.Report();
            // BLL.Report receives the full UserInfo, so the chart data can be scoped by the
            // caller's account.
            string jsonStr = report.ReportForMemberData(userInfo, jobjPara);
            return jsonStr.toJson();

        }


        /// <summary>
        ///  会员概览导出
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage ReportForMemberExprot([FromBody] JObject jobjPara)
        {

            UserInfo userInfo = TokenManage.GetUser(jobjPara.GetValueExt<string>("token", "", false, ""));
            if ( userInfo == null )
            {
                return utility.Commons.ShowMessage(utility.StatusEnum.登录信息错误, utility.StatusEnum.登录信息错误.GetEnumText()).toJson();
            }
            BLL.Report report = new BLL.Report();
            // The export uses the same user and body as the chart but calls ReportForMemberExprot.
            string jsonStr = report.ReportForMemberExprot(userInfo, jobjPara);
            return jsonStr.toJson();

        }
    }
}
