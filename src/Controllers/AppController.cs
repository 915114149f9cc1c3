/*
 * Exposes five POST endpoints for the app, and each one follows the same steps. It reads token
 * from the JSON body and resolves it through TokenManage.GetUser. When no user comes back, it
 * returns the Failed status with its enum text. Otherwise it creates a new BLL.App and wraps the
 * string that App returns as the HTTP response through toJson. Nothing is kept between requests,
 * because each call builds its own App instance.
 */
using Newtonsoft.Json.Linq;
using CydeDex.BLL;
using CydeDex.Model;
using CydeDex.Sync;
using CydeDex.utility;
using System.Web.Http;

namespace CydeDex.WebAPI.Controllers
{
    public class AppController : ApiController
    {
        /// <summary>
        /// 搜索会员信息
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage MemberSearch([FromBody] JObject jobjPara)
        {
            // A missing token falls back to the empty string, which is still passed to GetUser;
            // only a null user stops the request here.
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();

            // The resolved user and the whole request body go to the business layer together, so
            // any parameters other than the token are read from jobjPara there; this method itself
            // reads only the token.
            BLL.App app = new BLL.App();
            string s = app.MemberSearch(userInfo, jobjPara);
            return s.toJson();
        }
        /// <summary>
        /// 获取融云Token
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage GetIMToken([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();

            BLL.App app = new BLL.App();
            // Only the resolved user is passed on; nothing else in the request body is used by
            // this action.
            string s = app.GetIMToken(userInfo);
            return s.toJson();
        }
        /// <summary>
        /// 获取微信用户身份
        /// </summary>
        /// <param name="jobjPara">token,UserId</param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage GetWxUserInfo([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();
            // The WeChat identity that is fetched belongs to the UserId field from the body, not
            // to the token's user; the token only gates access, and a missing UserId falls back to
            // the empty string.
            var UserId = jobjPara.GetValueExt("UserId", "", false, true, "");

            BLL.App app = new BLL.App();
            string s = app.GetWxUserInfo(UserId);
            return s.toJson();
        }
        /// <summary>
        /// 首页会员概览接口
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage MemberOverview([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();

            BLL.App app = new BLL.App();
            string s = app.MemberOverview(userInfo, jobjPara);
            return s.toJson();
        }

        /// <summary>
        /// 会员数据看板接口
        /// </summary>
        /// <param name="jobjPara"></param>
        /// <returns></returns>
        [HttpPost]
        public System.Net.Http.HttpResponseMessage MemberDataKanban([FromBody] JObject jobjPara)
        {
            var token = jobjPara.GetValueExt("token", "", false);
            var userInfo = CydeDex.Model.TokenManage.GetUser(token);
            if (userInfo == null)
                return Commons.ShowMessage(StatusEnum.Failed, StatusEnum.Failed.GetEnumText()).toJson();

            BLL.App app = new BLL.App();
            // Same gate and hand-off as MemberOverview; the reply is whatever string
            // MemberDataKanban builds from the user and the body.
            string s = app.MemberDataKanban(userInfo, jobjPara);
            return s.toJson();
        }
    }
}
