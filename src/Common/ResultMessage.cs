/*
 * Response envelope with a numeric ResponseID, a Message and a free-form Data payload; new
 * instances start at ResponseID 0, an empty Message and null Data.
 */
using System.Net.Http;
using System.Web;
using System.Web.Script.Serialization;
using CydeDex.utility;

namespace CydeDex.WebAPI.Common
{
    public class ResultMessage
    {
        /// <summary>
        /// 0 接口通信成功，业务有错误
        /// 1 接口通信成功 业务成功
        /// </summary>
        public ResultMessage()
        {
            ResponseID = 0;
            Message = "";
        }

        public int ResponseID { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }
}
