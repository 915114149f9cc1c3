using System;
using Newtonsoft.Json.Linq;
using CydeDex.Model;
using CydeDex.utility;

namespace CydeDex.BLL
{
    public class MemberRights
    {
        /// <summary>
        /// 发放已支付的会员权益包：状态改为已支付，设置有效期，每个权益项按数量生成权益券；
        /// 柜台购买和微信支付成功共用
        /// </summary>
        public static bool IssueRightsBag(int memberRightsBagId)
        {
            throw new NotImplementedException();
        }

        public string CreateQRCode(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string CreateWechatPayCouponQRCode(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string ExchangeDetailList(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string ExchangeDetailListExport(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetAllServices(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string GetRetailOrderDetail(JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string MyRightsBag(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string PointsAdjust(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string PrintRightExchangeRecord(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightExchange(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightExchangePushAgainErpOrder(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightExchangeRecord(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightsBagAdd(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightsBagBuy(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightsBagDelete(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightsBagList(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightsBagUpdate(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string RightsBagView(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string UserRightsBagList(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string UserRightsBagListExcel(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }

        public string VoucherUseRecord(UserInfo u, JObject jobjPara)
        {
            throw new NotImplementedException();
        }
    }
}
